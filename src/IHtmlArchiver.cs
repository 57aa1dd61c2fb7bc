using System;
using System.Threading;
using System.Threading.Tasks;

namespace DalvaNo.HtmlArk
{
    /// <summary>
    /// Packs a web page into one HTML file, with its resources embedded as data URIs.
    /// </summary>
    public interface IHtmlArchiver
    {
        /// <summary>
        /// Reads the page at given address and embeds its images, scripts, style sheets and the
        /// images and fonts that their CSS names.
        /// </summary>
        /// <param name="pageUri">A "file", "http" or "https" URI of the page.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        /// <returns>The archived page as one HTML string.</returns>
        Task<string> ArchiveAsync(Uri pageUri, CancellationToken cancellationToken = default);
    }
}
