/*
 * Defines the shared contract: contents are bytes described by a charset and content type, nested
 * resources are pushed onto a queue the caller supplies, and EmbedContents writes the result into
 * the node.
 */
using System;
using System.Collections.Generic;
using DalvaNo.HtmlArk.Models.HtmlNodes;

namespace DalvaNo.HtmlArk.Models.Resources
{
    internal interface IExternalResource : IResource
    {
        Uri Uri { get; }

        string FileName { get; set; }
    }

    internal interface IResource
    {
        HtmlNodeWrapper HtmlNode { get; }

        string CharSet { get; set; }

        byte[] Contents { get; set; }

        string ContentType { get; set; }

        void CollectNestedResources(Queue<IResource> resources);

        void EmbedContents();
    }
}
