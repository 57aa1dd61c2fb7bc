/*
 * Wraps the image, link, script and style elements of a parsed AngleSharp document so that one
 * pipeline can decide whether each element is worth collecting, parse its source address and later
 * write new contents back into it. Each concrete wrapper reads its raw source string once, in its
 * constructor. TryParseRawSourceUri is the only place that sets ParsedSourceUri, so it must run
 * before that property is read. Link and style wrappers also expose their text and content type
 * through ITextNodeWrapper, and they pass CSS text to the shared CollectNestedCssResourceUris,
 * which returns the url() references found in style and font-face rules.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AngleSharp;
using AngleSharp.Css.Dom;
using AngleSharp.Css.Parser;
using AngleSharp.Css.Values;
using AngleSharp.Html.Dom;
using Microsoft.Extensions.Logging;

namespace DalvaNo.HtmlArk.Models.HtmlNodes
{
    /// <summary>
    /// Simple wrapper around HTML nodes.
    /// </summary>
    internal abstract class HtmlNodeWrapper<TNode> : HtmlNodeWrapper
        where TNode : IHtmlElement
    {
        /// <summary>
        /// <see cref="HtmlNodeWrapper{TNode}"/> constructor. 
        /// </summary>
        /// <param name="wrappedHtmlNode">Wrapped HTML node.</param>
        protected HtmlNodeWrapper(TNode wrappedHtmlNode)
        {
            WrappedHtmlNode = wrappedHtmlNode;
        }

        /// <summary>
        /// Wrapped HTML node.
        /// </summary>
        protected TNode WrappedHtmlNode { get; }
    }

    /// <summary>
    /// Simple wrapper around HTML nodes.
    /// </summary>
    internal abstract class HtmlNodeWrapper
    {
        /// <summary>
        /// Raw source URI.
        /// </summary>
        public abstract string RawSourceUri { get; }

        /// <summary>
        /// Parsed source URI.
        /// </summary>
        public Uri ParsedSourceUri { get; private set; }

        /// <summary>
        /// Tries to parse raw source URI.
        /// </summary>
        /// <returns>True if the parsed, false otherwise.</returns>
        public bool TryParseRawSourceUri(ILogger logger)
        {
            if (Uri.TryCreate(RawSourceUri, UriKind.Absolute, out var absoluteUri))
            {
                logger.LogTrace("Source URI is valid and it is an absolute URI: {ParsedSourceUri}", absoluteUri);
                ParsedSourceUri = absoluteUri;
                return true;
            }

            if (Uri.TryCreate(RawSourceUri, UriKind.Relative, out var relativeUri))
            {
                logger.LogTrace("Source URI is valid and it is a relative URI: {ParsedSourceUri}", relativeUri);
                ParsedSourceUri = relativeUri;
                return true;
            }

            // When neither parse succeeds, ParsedSourceUri keeps its earlier value, which is null
            // unless an earlier call set it.
            return false;
        }

        /// <summary>
        /// Tells whether the current node can be collected. For example, an image without Src
        /// attribute is not worth collecting, since it will be anyway a broken image in the final
        /// page.
        /// </summary>
        /// <returns>True if it can be collected, false otherwise.</returns>
        public abstract bool CanBeCollected(ILogger logger);

        /// <summary>
        /// Embeds given contents into current node.
        /// </summary>
        /// <param name="contents">Contents which must be embedded.</param>
        public abstract void EmbedContents(string contents);

        /// <summary>
        /// Returns each distinct URL found in style rule declarations and in font-face src values,
        /// including those inside grouping rules such as media or supports blocks. Only
        /// list-valued properties are inspected.
        /// </summary>
        protected static HashSet<Uri> CollectNestedCssResourceUris(string resourceContents)
        {
            // Parse current resource as a CSS style sheet and find all nested resources.
            var cssStyleSheet = new CssParser().ParseStyleSheet(resourceContents);
            // The list is built once because both queries below enumerate it. Grouping rules are
            // replaced by their children, so "@media screen { a { background: url(x.png) } }"
            // yields only the inner style rule.
            var cssRules = FlattenRules(cssStyleSheet.Rules).ToList();

            // Unroll nested resources as URIs.
            var uris = from styleRule in cssRules
                       let rule = styleRule as ICssStyleRule
                       where rule != null
                       from prop in rule.Style
                       where prop.RawValue is CssListValue<ICssValue>
                       from val in (CssListValue<ICssValue>)prop.RawValue
                       let url = val.AsUrl()
                       where url != null
                       select new Uri(url, UriKind.RelativeOrAbsolute);

            // Unroll font face URIs as well.
            var fontUris = from fontFaceRule in cssRules
                           let rule = fontFaceRule as ICssFontFaceRule
                           where rule != null
                           from prop in rule
                           where prop.Name == "src"
                           where prop.RawValue is CssListValue<ICssValue>
                           from val in (CssListValue<ICssValue>)prop.RawValue
                           let vals = val as CssTupleValue<ICssValue>
                           where vals != null
                           from value in vals
                           let url = value.AsUrl()
                           where url != null
                           select new Uri(url, UriKind.RelativeOrAbsolute);

            // The union and the set both remove duplicates by Uri equality, so a URL used in two
            // rules appears once. Relative strings stay relative Uri objects for the caller to
            // resolve.
            return new HashSet<Uri>(uris.Union(fontUris));

            // Recurses through nested grouping rules to any depth, keeping only the leaf rules in
            // document order.
            static IEnumerable<ICssRule> FlattenRules(IEnumerable<ICssRule> rules)
                => rules.SelectMany(rule => rule is ICssGroupingRule groupingRule ? FlattenRules(groupingRule.Rules) : new[] { rule });
        }
    }

    /// <summary>
    /// Marks wrappers whose content is fetched from an address; ExternalResource rejects any
    /// wrapper that lacks this interface.
    /// </summary>
    internal interface IHrefNodeWrapper
    {
        string RawSourceUri { get; }

        Uri ParsedSourceUri { get; }
    }

    internal sealed class ImageNodeWrapper : HtmlNodeWrapper<IHtmlImageElement>, IHrefNodeWrapper
    {
        /// <summary>
        /// The source is read once here, so RawSourceUri keeps the original address even after
        /// EmbedContents overwrites Source.
        /// </summary>
        public ImageNodeWrapper(IHtmlImageElement wrappedImageNode)
          : base(wrappedImageNode) => RawSourceUri = WrappedHtmlNode.Source;

        public override string RawSourceUri { get; }

        public override bool CanBeCollected(ILogger logger)
        {
            // Blank sources and sources that already start with "data:" (in any letter case) are
            // skipped, because there is nothing to fetch for them.
            if (string.IsNullOrWhiteSpace(RawSourceUri))
            {
                logger.LogWarning("Skipping image node '{ImageNodeHtml}', because its 'src' attribute is missing, empty or blank", WrappedHtmlNode.ToHtml());
                return false;
            }

            if (RawSourceUri.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
            {
                logger.LogWarning("Skipping image node '{ImageNodeHtml}', because its 'src' attribute already contains a data URI", WrappedHtmlNode.ToHtml());
                return false;
            }

            return true;
        }

        /// <summary>
        /// Replaces the image source with whatever string it is given, which ExternalResource
        /// builds as a data URI.
        /// </summary>
        public override void EmbedContents(string contents) => WrappedHtmlNode.Source = contents;
    }

    internal sealed class LinkNodeWrapper : HtmlNodeWrapper<IHtmlLinkElement>, IHrefNodeWrapper, ITextNodeWrapper
    {
        public LinkNodeWrapper(IHtmlLinkElement wrappedLinkNode)
          : base(wrappedLinkNode) => RawSourceUri = WrappedHtmlNode.Href;

        public string Contents => WrappedHtmlNode.Href;

        /// <summary>
        /// An absent or blank type attribute falls back to "text/css". For example, type="" gives
        /// "text/css".
        /// </summary>
        public string ContentType => !string.IsNullOrWhiteSpace(WrappedHtmlNode.Type) ? WrappedHtmlNode.Type : "text/css";

        public override string RawSourceUri { get; }

        public override bool CanBeCollected(ILogger logger)
        {
            if (string.IsNullOrWhiteSpace(RawSourceUri))
            {
                logger.LogWarning("Skipping link node '{LinkNodeHtml}', because its 'href' attribute is missing, empty or blank", WrappedHtmlNode.ToHtml());
                return false;
            }

            if (RawSourceUri.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
            {
                logger.LogWarning("Skipping link node '{LinkNodeHtml}', because its 'href' attribute already contains a data URI", WrappedHtmlNode.ToHtml());
                return false;
            }

            return true;
        }

        /// <summary>
        /// Only a relation equal to "stylesheet", compared exactly and with case sensitivity, is
        /// parsed as CSS; any other relation returns an empty set.
        /// </summary>
        public HashSet<Uri> CollectNestedResourceUris(string resourceContents)
            => WrappedHtmlNode.Relation == "stylesheet" ? CollectNestedCssResourceUris(resourceContents) : new HashSet<Uri>();

        public override void EmbedContents(string contents)
        {
            // The integrity value is cleared because the embedded contents can differ from the
            // bytes its hash covered, for example after nested URLs are rewritten.
            WrappedHtmlNode.Href = contents;
            WrappedHtmlNode.Integrity = string.Empty;
        }
    }

    internal sealed class ScriptNodeWrapper : HtmlNodeWrapper<IHtmlScriptElement>, IHrefNodeWrapper
    {
        public ScriptNodeWrapper(IHtmlScriptElement wrappedScriptNode)
          : base(wrappedScriptNode) => RawSourceUri = WrappedHtmlNode.Source;

        public override string RawSourceUri { get; }

        public override bool CanBeCollected(ILogger logger)
        {
            if (string.IsNullOrWhiteSpace(RawSourceUri))
            {
                logger.LogWarning("Skipping script node '{ScriptNodeHtml}', because its 'src' attribute is missing, empty or blank", WrappedHtmlNode.ToHtml());
                return false;
            }

            if (RawSourceUri.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
            {
                logger.LogWarning("Skipping script node '{ScriptNodeHtml}', because its 'src' attribute already contains a data URI", WrappedHtmlNode.ToHtml());
                return false;
            }

            return true;
        }

        public override void EmbedContents(string contents)
        {
            // As with links, the integrity value is cleared so that the rewritten inline source is
            // not checked against the original hash.
            WrappedHtmlNode.Source = contents;
            WrappedHtmlNode.Integrity = string.Empty;
        }
    }

    internal sealed class StyleNodeWrapper : HtmlNodeWrapper<IHtmlStyleElement>, ITextNodeWrapper
    {
        /// <summary>
        /// Style blocks carry their CSS inline, so their raw source is the fixed string "/" rather
        /// than an attribute value.
        /// </summary>
        public StyleNodeWrapper(IHtmlStyleElement wrappedStyleNode)
          : base(wrappedStyleNode) => RawSourceUri = "/";

        public string Contents => WrappedHtmlNode.InnerHtml;

        public string ContentType => !string.IsNullOrWhiteSpace(WrappedHtmlNode.Type) ? WrappedHtmlNode.Type : "text/css";

        public override string RawSourceUri { get; }

        /// <summary>
        /// Every style block is collected, including an empty one.
        /// </summary>
        public override bool CanBeCollected(ILogger logger) => true;

        public HashSet<Uri> CollectNestedResourceUris(string resourceContents) => CollectNestedCssResourceUris(resourceContents);

        /// <summary>
        /// Writes plain CSS text into the element body, not a data URI.
        /// </summary>
        public override void EmbedContents(string contents) => WrappedHtmlNode.InnerHtml = contents;
    }

    /// <summary>
    /// Wrappers whose text can be read and scanned for nested resource references.
    /// </summary>
    internal interface ITextNodeWrapper
    {
        string Contents { get; }

        string ContentType { get; }

        HashSet<Uri> CollectNestedResourceUris(string resourceContents);
    }
}
