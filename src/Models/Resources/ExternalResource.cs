/*
 * Represents content fetched from the address of an image, link or script wrapper. Its Uri comes
 * from the wrapper's ParsedSourceUri, so TryParseRawSourceUri must have succeeded first. Contents,
 * ContentType and CharSet are filled in from outside.
 */
using System;
using System.Collections.Generic;
using System.Text;
using DalvaNo.HtmlArk.Core;
using DalvaNo.HtmlArk.Models.HtmlNodes;

namespace DalvaNo.HtmlArk.Models.Resources
{
    internal sealed class ExternalResource : IExternalResource
    {
        public ExternalResource(HtmlNodeWrapper htmlNode)
        {
            if (!(htmlNode is IHrefNodeWrapper))
            {
                throw new ArgumentException("External resources need HREF node wrappers", nameof(htmlNode));
            }

            HtmlNode = htmlNode;
        }

        public Uri Uri => HtmlNode.ParsedSourceUri;

        public HtmlNodeWrapper HtmlNode { get; }

        public string CharSet { get; set; } = string.Empty;

        public byte[] Contents { get; set; } = Array.Empty<byte>();

        public string ContentType { get; set; } = string.Empty;

        public string FileName { get; set; } = string.Empty;

        public void CollectNestedResources(Queue<IResource> resources)
        {
            // Only a link wrapper passes this check, so its fetched text is scanned for nested
            // references; image and script contents are never scanned.
            if (HtmlNode is ITextNodeWrapper textNode)
            {
                var nestedResourceUris = textNode.CollectNestedResourceUris(Encoding.UTF8.GetString(Contents));
                foreach (var nestedResourceUri in nestedResourceUris)
                {
                    resources.Enqueue(new NestedExternalResource(this, nestedResourceUri));
                }
            }
        }

        /// <summary>
        /// Encodes the fetched bytes as a data URI using the current content type and charset.
        /// </summary>
        public void EmbedContents() => HtmlNode.EmbedContents(Contents.BuildDataUri(ContentType, CharSet));

        public override string ToString() => Uri.ToString();
    }
}
