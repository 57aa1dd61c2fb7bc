/*
 * Represents a resource referenced from inside another resource's contents, such as a URL in a
 * stylesheet. Its URI is resolved against the parent's source URI. Embedding rewrites the parent's
 * text by replacing the raw reference with a data URI, then re-embeds the parent into its HTML
 * node.
 */
using System;
using System.Diagnostics;
using System.Text;
using DalvaNo.HtmlArk.Core;

namespace DalvaNo.HtmlArk.Services.Html
{
    [DebuggerDisplay("Uri = {Uri}")]
    internal sealed class NestedExternalResource : IExternalResource
    {
        private static readonly char[] s_removeQueryStringAndHashSplitChars = { '?', '#' };
        /// <summary>
        /// Keeps the reference exactly as written in the parent text, since embedding searches for
        /// that string.
        /// </summary>
        private readonly Uri _rawSourceUri;

        public string CharSet { get; set; } = string.Empty;

        public byte[] Contents { get; set; } = Array.Empty<byte>();

        public string ContentType { get; set; } = string.Empty;

        public string FileName { get; set; } = string.Empty;

        public NestedExternalResource(IResource parentResource, Uri uri)
        {
            ParentResource = parentResource;
            _rawSourceUri = uri;
            if (uri.IsAbsoluteUri)
            {
                Uri = uri;
            }
            else 
            {
                var hrefNode = ParentResource.HtmlNode as IHrefNodeWrapper;
                if (hrefNode?.ParsedSourceUri == null)
                {
                    // With no parent URI to resolve against, "img/a.png?v=2#x" becomes the
                    // relative URI "img/a.png".
                    Uri = RemoveQueryStringAndHash(uri);
                }
                else
                {
                    Uri = new Uri(hrefNode.ParsedSourceUri, uri);
                }
            }
        }

        public IHtmlNodeWrapper HtmlNode => ParentResource.HtmlNode;

        public IResource ParentResource { get; }

        public Uri Uri { get; }

        /// <summary>
        /// Nesting stops at one level, so no further references are collected here.
        /// </summary>
        public void CollectNestedResources(Microsoft.Extensions.Logging.ILogger logger, HtmlArchiverSettings settings, System.Collections.Generic.Queue<IResource> resources)
        {
        }

        public void EmbedContents()
        {
            var dataUri = UriHelper.BuildDataUri(Contents, ContentType, CharSet);
            var parentContents = Encoding.UTF8.GetString(ParentResource.Contents);
            // Replace substitutes every occurrence of the raw string, including any identical text
            // that is not a reference.
            parentContents = parentContents.Replace(_rawSourceUri.OriginalString, dataUri);
            ParentResource.Contents = Encoding.UTF8.GetBytes(parentContents);
            // The parent is re-embedded after each nested resource, so its node reflects all
            // substitutions made so far.
            ParentResource.EmbedContents();
        }

        private static Uri RemoveQueryStringAndHash(Uri uri)
            => new Uri(uri.OriginalString.Split(s_removeQueryStringAndHashSplitChars)[0], UriKind.Relative);
    }
}
