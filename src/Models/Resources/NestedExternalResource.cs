/*
 * Represents a url() reference found inside the CSS text of a parent resource. Its Uri is resolved
 * against the parent's parsed address, while the raw reference is kept so that EmbedContents can
 * find that exact text in the parent's contents, replace it with a data URI and embed the parent
 * again.
 */
using System;
using System.Collections.Generic;
using System.Text;
using DalvaNo.HtmlArk.Core;
using DalvaNo.HtmlArk.Models.HtmlNodes;

namespace DalvaNo.HtmlArk.Models.Resources
{
    internal sealed class NestedExternalResource : IExternalResource
    {
        private readonly Uri _rawSourceUri;

        public NestedExternalResource(IResource parentResource, Uri uri)
        {
            ParentResource = parentResource;
            _rawSourceUri = uri;

            var isParentUriMissing = ParentResource.HtmlNode.ParsedSourceUri == null;
            Uri = uri.IsAbsoluteUri ? uri
                : isParentUriMissing ? RemoveQueryStringAndHash(uri) : new Uri(ParentResource.HtmlNode.ParsedSourceUri, uri);
        }

        public HtmlNodeWrapper HtmlNode => ParentResource.HtmlNode;

        public IResource ParentResource { get; }

        public Uri Uri { get; }

        public string CharSet { get; set; } = string.Empty;

        public byte[] Contents { get; set; } = Array.Empty<byte>();

        public string ContentType { get; set; } = string.Empty;

        public string FileName { get; set; } = string.Empty;

        /// <summary>
        /// Nested resources are not scanned further, so references inside fetched nested CSS are
        /// not followed.
        /// </summary>
        public void CollectNestedResources(Queue<IResource> resources)
        {
        }

        public void EmbedContents()
        {
            var newSrc = Contents.BuildDataUri(ContentType, CharSet);
            string parentResourceContents = Encoding.UTF8.GetString(ParentResource.Contents);
            // Replace changes every occurrence of the original reference text in the parent.
            parentResourceContents = parentResourceContents.Replace(_rawSourceUri.OriginalString, newSrc);
            ParentResource.Contents = Encoding.UTF8.GetBytes(parentResourceContents);
            // The parent is embedded again after each replacement, so the node always holds the
            // latest patched text.
            ParentResource.EmbedContents();
        }

        public override string ToString() => Uri.ToString();

        private static Uri RemoveQueryStringAndHash(Uri uri)
        {
            // Everything before the first "?" or "#" is kept as the path.
            var uriCleanTokens = uri.OriginalString.Split('?', '#');
            return new Uri(uriCleanTokens[0], UriKind.Relative);
        }
    }
}
