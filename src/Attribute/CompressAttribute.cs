/*
 * Compresses an action's response body with gzip or deflate, chosen from the request's
 * Accept-Encoding header, by wrapping the response filter before the action runs.
 */
using System.IO.Compression;
using System.Web.Mvc;

namespace TrackIt.Application.Web.Framework.Mvc.Attribute
{
    public class CompressAttribute : ActionFilterAttribute
    {
        public override void OnActionExecuting(ActionExecutingContext filterContext)
        {
            var request = filterContext.HttpContext.Request;
            var response = filterContext.HttpContext.Response;
            var responseFilter = response.Filter;
            var acceptEncoding = request.Headers["Accept-Encoding"];

            if (!string.IsNullOrEmpty(acceptEncoding) && responseFilter != null)
            {
                // Uppercasing makes the match case-insensitive. Gzip wins whenever both names
                // appear, and quality values in the header are not read.
                acceptEncoding = acceptEncoding.ToUpperInvariant();
                if (acceptEncoding.Contains("GZIP"))
                {
                    response.AppendHeader("Content-encoding", "gzip");
                    // The compressor wraps the existing filter, so output is compressed first and
                    // then passes through that filter.
                    response.Filter = new GZipStream(responseFilter, CompressionMode.Compress);
                    return;
                }
                
                if (acceptEncoding.Contains("DEFLATE"))
                {
                    response.AppendHeader("Content-encoding", "deflate");
                    response.Filter = new DeflateStream(responseFilter, CompressionMode.Compress);
                }
            }
        }
    }
}
