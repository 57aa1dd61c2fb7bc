/*
 * Turns a page into one HTML string with its resources embedded. ArchiveAsync fetches and parses
 * the page, wraps image, link, script and style elements, and queues each collectable one as an
 * embedded or external resource. The queue is then drained: external resources are fetched through
 * TryFetchAsync and FetchAsync, and every resource may append nested resources to the same queue
 * before embedding its own contents, so the loop ends only when nothing is left. Fetch failures of
 * the caught kinds are logged and that resource is skipped; the serialized document is returned.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using AngleSharp;
using AngleSharp.Dom;
using AngleSharp.Html.Dom;
using DalvaNo.HtmlArk.Models.HtmlNodes;
using DalvaNo.HtmlArk.Models.Resources;
using HeyRed.Mime;
using Microsoft.Extensions.Logging;

namespace DalvaNo.HtmlArk
{
    /// <summary>
    /// Archives a page by embedding its resources as data URIs.
    /// </summary>
    internal sealed class HtmlArchiver : IHtmlArchiver
    {
        private readonly HttpClient _httpClient = new HttpClient();
        private readonly ILogger<HtmlArchiver> _logger;

        public HtmlArchiver(ILogger<HtmlArchiver> logger)
        {
            _logger = logger;
        }

        public async Task<string> ArchiveAsync(Uri pageUri, CancellationToken cancellationToken = default)
        {
            // The page's own fetch is not guarded, so a missing file or failed request throws out
            // of ArchiveAsync, and its type and charset are ignored.
            var (pageContents, _, _) = await FetchAsync(pageUri, cancellationToken);

            // The address is given as a string, so that AngleSharp resolves relative sources
            // against it and wrapped nodes report absolute URIs.
            var context = BrowsingContext.New(Configuration.Default);
            using var document = await context.OpenAsync(
                response => response.Content(new MemoryStream(pageContents), true).Address(pageUri.AbsoluteUri), cancellationToken);

            var resources = new Queue<IResource>();
            // Elements without a wrapper map to null and are dropped before CanBeCollected is
            // asked.
            foreach (var htmlNode in document.All.Select(WrapHtmlNode).Where(n => n != null && n.CanBeCollected(_logger)))
            {
                if (!(htmlNode is IHrefNodeWrapper))
                {
                    // Style elements are not parsed: their relative URLs stay relative.
                    resources.Enqueue(new EmbeddedResource(htmlNode));
                }
                else if (htmlNode.TryParseRawSourceUri(_logger))
                {
                    resources.Enqueue(new ExternalResource(htmlNode));
                }
                else
                {
                    // Such a node is never queued, so its source stays as written.
                    _logger.LogWarning("Skipping node with source '{RawSourceUri}', because it is not a valid URI", htmlNode.RawSourceUri);
                }
            }

            // Nested resources are enqueued after their parent, which is then embedded again as
            // each one lands.
            while (resources.Count > 0)
            {
                var resource = resources.Dequeue();
                // Only external resources are fetched; a failed fetch skips both nested collection
                // and embedding, which leaves the node's source unchanged.
                if (resource is IExternalResource externalResource && !await TryFetchAsync(externalResource, pageUri, cancellationToken))
                {
                    continue;
                }

                resource.CollectNestedResources(resources);
                resource.EmbedContents();
            }

            return document.ToHtml();
        }

        private static HtmlNodeWrapper WrapHtmlNode(IElement element) => element switch
        {
            IHtmlImageElement imageNode => new ImageNodeWrapper(imageNode),
            IHtmlLinkElement linkNode => new LinkNodeWrapper(linkNode),
            IHtmlScriptElement scriptNode => new ScriptNodeWrapper(scriptNode),
            IHtmlStyleElement styleNode => new StyleNodeWrapper(styleNode),
            _ => null,
        };

        private async Task<bool> TryFetchAsync(IExternalResource resource, Uri pageUri, CancellationToken cancellationToken)
        {
            var uri = resource.Uri.IsAbsoluteUri ? resource.Uri : new Uri(pageUri, resource.Uri);
            try
            {
                var (contents, contentType, charSet) = await FetchAsync(uri, cancellationToken);
                resource.Contents = contents;
                // The last path segment, e.g. "logo.png", is the name used for the type lookup
                // below.
                resource.FileName = uri.Segments.Last();
                // File reads give no type, so it is guessed from the extension (logo.png gives
                // image/png); a served media type always wins.
                resource.ContentType = contentType ?? MimeTypesMap.GetMimeType(resource.FileName);
                // A missing charset becomes empty, which BuildDataUri leaves out of the data URI.
                resource.CharSet = charSet ?? string.Empty;
                return true;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is HttpRequestException || ex is NotSupportedException)
            {
                // Only the four exception kinds above are caught; any other, such as cancellation,
                // propagates out of ArchiveAsync.
                _logger.LogWarning("Skipping resource '{ResourceUri}', because it could not be fetched: {Reason}", uri, ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Reads a "file" URI from disk and any other URI over HTTP, returning the bytes with the
        /// response's media type and charset, if any.
        /// </summary>
        private async Task<(byte[] Contents, string ContentType, string CharSet)> FetchAsync(Uri uri, CancellationToken cancellationToken)
        {
            if (uri.IsFile)
            {
                return (await File.ReadAllBytesAsync(uri.LocalPath, cancellationToken), null, null);
            }

            using var response = await _httpClient.GetAsync(uri, cancellationToken);
            // A non-success status throws HttpRequestException, which TryFetchAsync turns into a
            // skipped resource.
            response.EnsureSuccessStatusCode();
            var contentType = response.Content.Headers.ContentType;
            // Both values come from the Content-Type header, e.g. "text/css; charset=utf-8" gives
            // "text/css" and "utf-8"; both are null without one.
            return (await response.Content.ReadAsByteArrayAsync(cancellationToken), contentType?.MediaType, contentType?.CharSet);
        }
    }
}
