using System;

namespace DalvaNo.HtmlArk.Core
{
    /// <summary>
    /// Helpers for building URIs.
    /// </summary>
    internal static class UriHelper
    {
        /// <summary>
        /// Builds a base64 data URI from given contents, content type and charset. The charset is
        /// left out when it is blank.
        /// </summary>
        public static string BuildDataUri(this byte[] contents, string contentType, string charSet)
        {
            var charSetParameter = string.IsNullOrWhiteSpace(charSet) ? string.Empty : $";charset={charSet}";
            return $"data:{contentType}{charSetParameter};base64,{Convert.ToBase64String(contents)}";
        }
    }
}
