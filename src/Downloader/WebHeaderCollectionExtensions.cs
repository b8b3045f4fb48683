/*
 * Extension helpers that read download response headers: the declared length, or -1 when the
 * header is absent, and a parsed Content-Disposition, or null when it is missing.
 */
using System.Net;
using System.Net.Mime;

namespace launcherUpdate.Downloader
{
    static class WebHeaderCollectionExtensions
    {
        public static long GetContentLength(this WebHeaderCollection responseHeaders)
        {
            long result = -1;
            if (responseHeaders != null
                && !string.IsNullOrEmpty(responseHeaders["Content-Length"]))
            {
                // A value that fails to parse leaves result at 0, not -1, because TryParse resets
                // its out argument on failure.
                long.TryParse(responseHeaders["Content-Length"], out result);
            }
            return result;
        }
        public static ContentDisposition GetContentDisposition(this WebHeaderCollection responseHeaders)
        {
            if (responseHeaders != null && !string.IsNullOrEmpty(responseHeaders["Content-Disposition"]))
            {
                return new ContentDisposition(responseHeaders["Content-Disposition"]);
            }
            return null;
        }
    }
}
