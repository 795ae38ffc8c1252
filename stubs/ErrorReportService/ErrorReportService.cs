// Stand-in for the error-report service, which cannot be had here. It listens on 127.0.0.1 at the
// port it is given, takes POST /error-report/v1/upload with the multipart field "file", stores that
// file in the folder it is given and answers 200; a request without that field gets 400, any other
// request 404. Start: mono ErrorReportService.exe <port> <folder>
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace ErrorReportService
{
    public class ErrorReportService
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly string folder;

        public ErrorReportService(int port, string folder)
        {
            this.folder = folder;
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        }

        public static void Main(string[] args)
        {
            var service = new ErrorReportService(int.Parse(args[0]), args[1]);
            service.Start();
            Console.WriteLine($"Error-report service stand-in on http://127.0.0.1:{args[0]}/error-report/v1/upload, storing in {args[1]}");
            System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
        }

        public void Start()
        {
            Directory.CreateDirectory(folder);
            listener.Start();
            listener.BeginGetContext(OnRequest, null);
        }

        public void Stop()
        {
            listener.Close();
        }

        private void OnRequest(IAsyncResult result)
        {
            HttpListenerContext context;
            try
            {
                context = listener.EndGetContext(result);
                listener.BeginGetContext(OnRequest, null);
            }
            catch (ObjectDisposedException)
            {
                return;
            }
            catch (HttpListenerException)
            {
                return;
            }
            using (var response = context.Response)
            {
                var request = context.Request;
                if (request.HttpMethod != "POST" || request.Url.AbsolutePath != "/error-report/v1/upload")
                {
                    response.StatusCode = 404;
                    return;
                }
                var fileName = StoreFileField(request);
                response.StatusCode = fileName == null ? 400 : 200;
                var text = Encoding.UTF8.GetBytes(fileName == null ? "no multipart field \"file\"" : "stored " + fileName);
                response.OutputStream.Write(text, 0, text.Length);
            }
        }

        /// <summary>
        /// Finds the part named "file" in a multipart/form-data body and stores its bytes under
        /// the part's file name; gives that name, or null when there is no such part. The body is
        /// read as Latin-1, which maps every byte to one character and back.
        /// </summary>
        private string StoreFileField(HttpListenerRequest request)
        {
            var boundary = Regex.Match(request.ContentType ?? "", "boundary=\"?([^\";]+)").Groups[1].Value;
            if (boundary == "")
            {
                return null;
            }
            var latin1 = Encoding.GetEncoding("ISO-8859-1");
            string body;
            using (var reader = new StreamReader(request.InputStream, latin1))
            {
                body = reader.ReadToEnd();
            }
            foreach (var part in body.Split(new[] { "--" + boundary }, StringSplitOptions.None))
            {
                var headerEnd = part.IndexOf("\r\n\r\n", StringComparison.Ordinal);
                if (headerEnd < 0)
                {
                    continue;
                }
                var headers = part.Substring(0, headerEnd);
                if (!Regex.IsMatch(headers, "Content-Disposition:[^\r\n]*;\\s*name=\"?file\"?(;|\\s|$)", RegexOptions.IgnoreCase))
                {
                    continue;
                }
                var fileName = Path.GetFileName(Regex.Match(headers, "filename=\"?([^\";\r\n]+)").Groups[1].Value);
                if (fileName == "")
                {
                    fileName = "upload-" + DateTime.UtcNow.Ticks;
                }
                // The content ends before the CRLF that precedes the next boundary.
                var content = part.Substring(headerEnd + 4, part.Length - headerEnd - 6);
                File.WriteAllBytes(Path.Combine(folder, fileName), latin1.GetBytes(content));
                return fileName;
            }
            return null;
        }
    }
}
