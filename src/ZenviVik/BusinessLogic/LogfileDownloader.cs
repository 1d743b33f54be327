/*
 * Serves a log file from the "log" folder beside the assembly as a password-protected zip
 * download, or a 404 when the file does not exist.
 */
using Ionic.Zip;
using Nancy;
using Nancy.Responses;
using ZenviVik.Helpers;
using System.IO;

namespace ZenviVik.BusinessLogic
{
    public static class LogfileDownloader
    {
        /// <summary>
        /// A negative seq, which is the default, selects "ZenviVik.log", while seq 3 selects
        /// "ZenviVik.3.log". The download takes the same name with a .zip extension, for example
        /// "ZenviVik.3.zip".
        /// </summary>
        public static Response Zipped(int seq = int.MinValue)
        {
            string filename = seq < 0 ? string.Join(".", "ZenviVik", "log") : string.Join(".", "ZenviVik", seq, "log");
            var logPath = System.IO.Path.Combine(AssemblyUtility.GetAssemblyDirectory(), "log", filename);

            if (!File.Exists(logPath))
            {
                return new NotFoundResponse();
            }

            var stream = CreateZipStreamWithPassword(logPath, "<log-zip-password>");
            return new StreamResponse(() => stream, "application/zip")
                .AsAttachment(Path.ChangeExtension(filename, "zip"));
        }

        /// <summary>
        /// Builds the whole archive in memory. Only the ZipFile is disposed, so the returned stream
        /// stays usable, and its position is reset so the response reads it from the start.
        /// </summary>
        private static Stream CreateZipStreamWithPassword(string path, string password)
        {
            var msZip = new MemoryStream();
            using (ZipFile zipFile = new ZipFile { Password = password })
            {
                zipFile.AddFile(path, "");
                zipFile.Save(msZip);
                msZip.Position = 0;
                return msZip;
            }
        }
    }
}
