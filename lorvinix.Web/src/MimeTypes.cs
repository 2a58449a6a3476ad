/*
 * Maps a file name to the Content-Type sent with a download, choosing by extension alone; the file
 * contents are never read.
 */
using System.IO;

namespace lorvinix.Web
{
    public static class MimeTypes
    {
        public static string GetFileMimeType(string fileName)
        {
            // Path.GetExtension keeps the leading dot; the case is normalized, so ".JPG" or ".Jpg"
            // match too.
            switch (Path.GetExtension(fileName)?.ToLowerInvariant())
            {
                case ".jpeg":
                case ".jpg": return "image/jpeg";
                case ".gif": return "image/gif";
                case ".tiff": return "image/tiff";
                case ".txt": return "text/plain";
                case ".xml": return "text/xml";
                case ".pdf": return "application/pdf";
                case ".rtf": return "application/rtf";
                case ".zip": return "application/zip";
                // Any other extension, a name with no extension, and a null name all fall back to
                // the generic binary type.
                default: return "application/octet-stream";
            }
        }
    }
}
