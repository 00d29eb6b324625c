/*
 * Writes an image to the response, either from an in-memory byte array or from a file on disk,
 * with caching disabled. It can also look up a file's content type in the Windows registry.
 */
using System.Web;
using System.Web.Mvc;
using System.IO;
using Microsoft.Win32;

namespace TrackIt.Application.Web.Framework.Mvc
{
	public class ImageResult : ActionResult 
    {
		public string ContentType { get; set; }
		public byte[] ImageBytes { get; set; }
		public string SourceFilename { get; set; }

		public ImageResult(string sourceFilename, string contentType)
        {
            SourceFilename = sourceFilename;
            ContentType = contentType;
		}

		public ImageResult(byte[] sourceStream, string contentType) 
        {
            ImageBytes = sourceStream;			
			ContentType = contentType;
		}

		public override void ExecuteResult(ControllerContext context) 
        {
			var response = context.HttpContext.Response;
			// Clearing drops anything already buffered, so only the image is sent.
			response.Clear();
			response.Cache.SetCacheability(HttpCacheability.NoCache);
			response.ContentType = ContentType;
			
            // Bytes take precedence, and the file path is used only when ImageBytes is null.
            if (ImageBytes != null)
            {
                var stream = new MemoryStream(ImageBytes);
                stream.WriteTo(response.OutputStream);
                stream.Dispose();
            }
            else
            {
                response.TransmitFile(SourceFilename);
            }
		}

		public static string MimeType(string Filename) 
        {
			string mime = "application/octet-stream";
			string ext = Path.GetExtension(Filename).ToLower();
			// The extension's key under HKEY_CLASSES_ROOT supplies a Content Type value. A missing
			// key or value leaves application/octet-stream.
			using (RegistryKey rk = Registry.ClassesRoot.OpenSubKey(ext))
			{
				if (rk != null && rk.GetValue("Content Type") != null)
					mime = rk.GetValue("Content Type").ToString();
			}

            return mime;
		}
	}
}
