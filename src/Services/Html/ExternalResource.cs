/*
 * Holds a downloaded resource referenced by an href-bearing HTML node, along with its bytes and
 * metadata. Once filled, it can be inlined into that node as a data URI. When the node is a text
 * node, its UTF-8 decoded contents are scanned for further references. Each one is queued as a
 * nested resource that points back to this one.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using Microsoft.Extensions.Logging;
using DalvaNo.HtmlArk.Core;

namespace DalvaNo.HtmlArk.Services.Html
{
    [DebuggerDisplay("Uri = {Uri}")]
    internal sealed class ExternalResource : IExternalResource
    {
        private readonly IHrefNodeWrapper _hrefNode;

        public string CharSet { get; set; } = string.Empty;

        public byte[] Contents { get; set; } = Array.Empty<byte>();

        public string ContentType { get; set; } = string.Empty;

        public string FileName { get; set; } = string.Empty;

        public ExternalResource(IHrefNodeWrapper htmlNode)
        {
            _hrefNode = htmlNode;
        }

        public IHtmlNodeWrapper HtmlNode => _hrefNode;

        public Uri Uri => _hrefNode.ParsedSourceUri;

        public void CollectNestedResources(ILogger logger, HtmlArchiverSettings settings, Queue<IResource> resources)
        {
            // Only text nodes can hold nested references, so any other node type returns without
            // queueing anything.
            if (!(HtmlNode is ITextNodeWrapper textNodeWrapper))
            {
                return;
            }
            // Contents are decoded as UTF-8 whatever CharSet says, so other encodings may yield
            // garbled URIs.
            var nestedResourceUris = textNodeWrapper.CollectNestedResourceUris(logger, settings, Encoding.UTF8.GetString(Contents));
            foreach (var nestedResourceUri in nestedResourceUris)
            {
                resources.Enqueue(new NestedExternalResource(this, nestedResourceUri));
            }
        }

        public void EmbedContents()
        {
            // Contents, ContentType and CharSet should be filled before this call, or an empty
            // data URI is embedded.
            var dataUri = UriHelper.BuildDataUri(Contents, ContentType, CharSet);
            HtmlNode.EmbedContents(dataUri);
        }
    }
}
