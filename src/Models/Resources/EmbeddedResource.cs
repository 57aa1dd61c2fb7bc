/*
 * Holds the inline text of a link or style wrapper as UTF-8 bytes, so nested url() references can
 * be queued and the rewritten text put back into the node. The constructor accepts only wrappers
 * that implement ITextNodeWrapper. The NestedExternalResource objects it queues later patch its
 * Contents and call its EmbedContents.
 */
using System;
using System.Collections.Generic;
using System.Text;
using DalvaNo.HtmlArk.Models.HtmlNodes;

namespace DalvaNo.HtmlArk.Models.Resources
{
    internal sealed class EmbeddedResource : IResource
    {
        public EmbeddedResource(HtmlNodeWrapper htmlNode)
        {
            if (!(htmlNode is ITextNodeWrapper textNode))
            {
                throw new ArgumentException("Embedded resources need TEXT node wrappers", nameof(htmlNode));
            }

            HtmlNode = htmlNode;
            // The text is copied at construction, so later changes to the node are not seen.
            Contents = Encoding.UTF8.GetBytes(textNode.Contents);
            ContentType = textNode.ContentType;
        }

        public HtmlNodeWrapper HtmlNode { get; }

        public string CharSet { get; set; } = string.Empty;

        public byte[] Contents { get; set; } = Array.Empty<byte>();

        public string ContentType { get; set; } = string.Empty;

        public void CollectNestedResources(Queue<IResource> resources)
        {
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
        /// Writes the decoded text back as is, not as a data URI.
        /// </summary>
        public void EmbedContents() => HtmlNode.EmbedContents(Encoding.UTF8.GetString(Contents));
    }
}
