/*
 * Uploads one error report file as a multipart form post. The address comes from the
 * ZENNORIO_ERROR_REPORT_URL environment variable, or a built-in default when that is unset. When a
 * progress sink is given, the file content is wrapped in ProgressableStreamContent, which copies
 * it to the request stream in chunks and reports the running byte count. ToProgress turns that
 * count into a percentage.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Unidecode.NET;

namespace Zennorio.ErrorReport
{
    public static class ErrorReportSender
    {
        /// <summary>
        /// Wraps another HttpContent and copies its headers. After each chunk it reads, it reports
        /// the bytes sent so far and the total length.
        /// </summary>
        private class ProgressableStreamContent : HttpContent
        {
            private const int DefaultBufferSize = 20480; // 20KB

            private readonly HttpContent content;
            private readonly Action<long, long> progress;
            private readonly int bufferSize;

            public ProgressableStreamContent(HttpContent content, Action<long, long> progress) : this(content, DefaultBufferSize, progress) { }

            public ProgressableStreamContent(HttpContent content, int bufferSize, Action<long, long> progress)
            {
                // The buffer size must be positive, and neither the inner content nor the callback
                // may be null.
                if (bufferSize <= 0) { throw new ArgumentOutOfRangeException("bufferSize"); }

                this.content = content ?? throw new ArgumentNullException("content");
                this.bufferSize = bufferSize;
                this.progress = progress ?? throw new ArgumentNullException("progress");

                foreach (var h in content.Headers)
                {
                    Headers.Add(h.Key, h.Value);
                }
            }

            protected override Task SerializeToStreamAsync(Stream stream, TransportContext context)
            {
                return Task.Run(async () =>
                {
                    var buffer = new byte[bufferSize];
                    // The total is the inner content's Content-Length, or 0 when that header is
                    // unset.
                    TryComputeLength(out var size);
                    var bytesUploaded = 0L;

                    using (var contentStream = await content.ReadAsStreamAsync())
                    {
                        while (true)
                        {
                            var length = contentStream.Read(buffer, 0, buffer.Length);
                            if (length <= 0)
                            {
                                break;
                            }

                            bytesUploaded += length;
                            // Progress is reported after a chunk is read and before it is written
                            // to the request stream.
                            progress(bytesUploaded, size);

                            stream.Write(buffer, 0, length);
                            stream.Flush();
                        }
                    }

                    stream.Flush();
                });
            }

            protected override bool TryComputeLength(out long length)
            {
                length = content.Headers.ContentLength
                    .GetValueOrDefault();
                return true;
            }

            protected override void Dispose(bool disposing)
            {
                if (disposing)
                {
                    // Owns the inner content and disposes it along with itself.
                    content.Dispose();
                }
                base.Dispose(disposing);
            }
        }

        /// <summary>
        /// Throws FileNotFoundException when the source file is missing. Throws WebException when
        /// the service answers with any status other than 200, even another success code, and the
        /// message carries the response body.
        /// </summary>
        public static async Task SendAsync(string sourceFilePath, CancellationToken cancellationToken, string fileName = null, IProgress<int> progress = null)
        {
            if (!File.Exists(sourceFilePath))
            {
                throw new FileNotFoundException();
            }

            if (string.IsNullOrEmpty(fileName))
            {
                // Without an explicit name, the uploaded name is the source file's name,
                // transliterated to ASCII by Unidecode and trimmed.
                fileName = Path.GetFileName(sourceFilePath)?.Unidecode()?.Trim();
            }

            using (var fileStream = new FileStream(sourceFilePath, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (var client = new HttpClient())
            using (var form = new MultipartFormDataContent())
            {
                // HttpClient cancels a request that takes longer than one minute.
                client.Timeout = TimeSpan.FromMinutes(1);
                HttpContent content = new StreamContent(fileStream);
                if (progress != null)
                {
                    content = new ProgressableStreamContent(content, (sent, total) =>
                    {
                        progress.Report(ToProgress(sent, total));
                    });
                }

                // The file is sent in the form field named file.
                form.Add(content, "file", fileName);

                using (var response = await client.PostAsync(Environment.GetEnvironmentVariable("ZENNORIO_ERROR_REPORT_URL") ?? "https://reports.example/error-report/v1/upload", form, cancellationToken))
                {
                    if (response.StatusCode != HttpStatusCode.OK)
                    {
                        var text = await response.Content.ReadAsStringAsync();
                        throw new WebException($"Error report service did not respond with OK: \"{text}\" ({nameof(HttpStatusCode)}.{response.StatusCode})");
                    }
                }
            }
        }

        private static int ToProgress(long sent, long total)
        {
            // Gives sent as a percentage of total, rounded and clamped to 0–100. For example,
            // 10240 of 40960 bytes gives 25.
            var progress = (int)Math.Round((double)(sent * 100) / total);
            return Math.Max(0, Math.Min(100, progress));
        }
    }
}
