using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Xunit;
using Zennorio.ErrorReport;

namespace TalroVia.Tests
{
    /// <summary>
    /// Error reports as TalroViaErrorReport saves and sends them, to listeners on 127.0.0.1 that
    /// ZENNORIO_ERROR_REPORT_URL points at.
    /// </summary>
    public class ErrorReportTests : IDisposable
    {
        private readonly string reports;

        public ErrorReportTests()
        {
            reports = TalroViaErrorReport.ErrorReportsDirPath;
            // The folder is emptied because leftover reports from earlier tests would change the
            // file counts, the quota pruning and what the resend picks up.
            if (Directory.Exists(reports))
            {
                Directory.Delete(reports, true);
            }
            Directory.CreateDirectory(reports);
        }

        public void Dispose()
        {
            // Each listener sets this variable; clearing it keeps one test's address from carrying
            // over to the next.
            Environment.SetEnvironmentVariable("ZENNORIO_ERROR_REPORT_URL", null);
        }

        private static int FreePort()
        {
            // Port 0 makes the system choose a free port, which is read back and released for the
            // caller to bind.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Answers the uploads in turn with the given status codes (200 once they run out), each
        /// once `gate` is set, and records the uploaded file names.
        /// </summary>
        private sealed class ScriptedService : IDisposable
        {
            private readonly HttpListener listener = new HttpListener();
            public readonly List<string> Uploads = new List<string>();
            /// <summary>
            /// The gate starts open, so replies go out at once; Reset holds every reply until Set.
            /// </summary>
            public readonly ManualResetEventSlim Gate = new ManualResetEventSlim(true);

            public ScriptedService(params int[] statuses)
            {
                var port = FreePort();
                listener.Prefixes.Add($"http://127.0.0.1:{port}/");
                listener.Start();
                Environment.SetEnvironmentVariable("ZENNORIO_ERROR_REPORT_URL", $"http://127.0.0.1:{port}/error-report/v1/upload");
                Task.Run(() =>
                {
                    // The loop has no exit of its own; closing the listener makes GetContext
                    // throw, which ends the task.
                    for (var i = 0; ; i++)
                    {
                        var context = listener.GetContext();
                        var body = new StreamReader(context.Request.InputStream).ReadToEnd();
                        lock (Uploads)
                        {
                            // Takes the text after the first filename= up to a semicolon or CR and
                            // strips quotes, e.g. filename="a.zip" followed by CRLF gives a.zip.
                            Uploads.Add(body.Split(new[] { "filename=" }, StringSplitOptions.None)[1].Split(';', '\r')[0].Trim('"'));
                        }
                        // The upload is recorded before the wait, so a test can see it arrive
                        // while its answer is still held.
                        Gate.Wait();
                        // With statuses 200 and 503, the first request gets 200, the second 503,
                        // and every later one 200.
                        context.Response.StatusCode = i < statuses.Length ? statuses[i] : 200;
                        context.Response.Close();
                    }
                });
            }

            public void Dispose()
            {
                // The gate is opened before closing, so a reply held by the gate is released and
                // the loop is not left blocked on Wait.
                Gate.Set();
                listener.Close();
            }
        }

        private string[] SeedReports(int count)
        {
            // The names differ only in the day, 10 upward (12 reports give days 10 to 21), so name
            // order is age order, oldest first.
            var names = Enumerable.Range(0, count).Select(i => Path.Combine(reports, $"2026-01-{i + 10}_ErrorReport.zip")).ToArray();
            foreach (var name in names)
            {
                File.WriteAllText(name, "report");
            }
            return names;
        }

        private static bool IsSending()
        {
            // If the field is renamed, GetField returns null and the next line throws.
            var guard = typeof(ErrorReportDirectory).GetField("isSendingOneOrMoreFiles", BindingFlags.NonPublic | BindingFlags.Static);
            return (bool)guard.GetValue(null);
        }

        [Fact]
        public async Task SendStoresTheZipAtTheServiceAndDeletesIt()
        {
            var port = FreePort();
            var received = Ui.TempFolder("received");
            var service = new ErrorReportService.ErrorReportService(port, received);
            service.Start();
            Environment.SetEnvironmentVariable("ZENNORIO_ERROR_REPORT_URL", $"http://127.0.0.1:{port}/error-report/v1/upload");
            try
            {
                var result = await TalroViaErrorReport.FromException("System.TimeoutException: no frame", true).TrySaveAndSendAsync(CancellationToken.None);

                Assert.True(result.Success);
                // A sent report is expected to be deleted locally; the only copy is the one at the
                // service.
                Assert.False(File.Exists(result.FilePath));
                // The service stores the upload under the part's file name, so the local name
                // finds it.
                var stored = Path.Combine(received, Path.GetFileName(result.FilePath));
                using (var zip = ZipFile.OpenRead(stored))
                using (var info = new StreamReader(zip.GetEntry("info.txt").Open()))
                {
                    var text = info.ReadToEnd();
                    Assert.Contains("Name: TalroVia", text);
                    Assert.Contains("Version: 1.0.0", text);
                    Assert.Contains("System.TimeoutException: no frame", text);
                }
            }
            finally
            {
                service.Stop();
            }
        }

        [Fact]
        public async Task RefusedUploadKeepsTheFileAndReportsTheError()
        {
            using (new ScriptedService(500))
            {
                var report = new ErrorReport { ExpectedFileName = "2026-12-14_ErrorReport.zip" };
                report.AddTextFile("info.txt", "text");

                var (sent, error) = await ErrorReportDirectory.TrySaveAndSendAsync(report, reports);

                Assert.False(sent);
                // The 500 surfaces as the WebException from the HTTP call, and the saved file is
                // kept for a later resend.
                Assert.IsType<WebException>(error);
                Assert.True(File.Exists(Path.Combine(reports, "2026-12-14_ErrorReport.zip")));
            }
        }

        [Fact]
        public void SavingKeepsTheNineNewestReportsPlusTheNewOne()
        {
            // Twelve seeded plus the new one: the three oldest go, leaving days 13 to 21 and the
            // new report, whose name the assertions expect to sort after every seeded one.
            var old = SeedReports(12);
            var report = TalroViaErrorReport.FromException("boom", false);

            Assert.True(report.TrySave());

            var left = Directory.GetFiles(reports).OrderBy(f => f, StringComparer.OrdinalIgnoreCase).ToArray();
            Assert.Equal(old.Skip(3), left.Take(9));
            Assert.Equal(10, left.Length);
        }

        [Fact]
        public void ResendSendsThreeOldestAndStopsAtTheFirstFailure()
        {
            // The first run uploads the oldest (200, deleted), then the second (503), which stops
            // it; the second run sends the next three, leaving only the newest.
            var old = SeedReports(5);
            using (var service = new ScriptedService(200, 503))
            {
                TalroViaErrorReport.BeginSendUnsentReports();
                Ui.PumpUntil(() => service.Uploads.Count == 2 && !IsSending(), "the resend");
                // A short extra pump gives any further upload time to arrive before the uploads
                // are compared.
                Ui.Pump(200);
                Assert.Equal(old.Take(2).Select(Path.GetFileName), service.Uploads);
                Assert.Equal(old.Skip(1), Directory.GetFiles(reports).OrderBy(f => f));
            }
            using (var service = new ScriptedService())
            {
                TalroViaErrorReport.BeginSendUnsentReports();
                Ui.PumpUntil(() => service.Uploads.Count == 3 && !IsSending(), "the resend");
                Assert.Equal(old.Skip(1).Take(3).Select(Path.GetFileName), service.Uploads);
                // Only the newest file is left: the run stops after three uploads even though a
                // file remains.
                Assert.Equal(old.Skip(4), Directory.GetFiles(reports));
            }
        }

        [Fact]
        public async Task SendDuringTheResendReturnsFalseAndLeavesTheGuard()
        {
            SeedReports(1);
            using (var service = new ScriptedService())
            {
                // Holding the answer keeps the resend mid-upload, so the guard is still set when
                // the second send starts.
                service.Gate.Reset();
                TalroViaErrorReport.BeginSendUnsentReports();
                Ui.PumpUntil(() => service.Uploads.Count == 1, "the resend's upload");

                var result = await TalroViaErrorReport.FromException("boom", true).TrySaveAndSendAsync(CancellationToken.None);

                // The send is refused while the resend runs, yet its report is already saved and
                // the guard still belongs to the resend.
                Assert.False(result.Success);
                Assert.True(File.Exists(result.FilePath));
                Assert.True(IsSending());
                // Releasing the answer lets the resend finish, so the guard is clear before the
                // next test.
                service.Gate.Set();
                Ui.PumpUntil(() => !IsSending(), "the resend's end");
            }
        }

        [Fact]
        public void SafeAddSuffixesTakenKeysAndPrintShowsDataAndInnerExceptions()
        {
            var inner = new IOException("port gone");
            var ex = new InvalidOperationException("read failed", inner);
            // Each SafeAdd keeps its value under a new key: a taken key gets _2, _3 and so on, and
            // a null key becomes <null>.
            ex.Data.SafeAdd("id", "a");
            ex.Data.SafeAdd("id", "b");
            ex.Data.SafeAdd("id", "c");
            ex.Data.SafeAdd(null, "d");

            Assert.Equal(new object[] { "id", "id_2", "id_3", "<null>" }, ex.Data.Keys.Cast<object>().ToArray());
            var text = ErrorReport.Print(ex);
            // Print ends each line with AppendLine, so splitting on Environment.NewLine yields its
            // lines.
            var lines = text.Split(new[] { Environment.NewLine }, StringSplitOptions.None);
            Assert.Equal("System.InvalidOperationException: read failed", lines[0]);
            Assert.Contains("  id_3: c", lines);
            Assert.Contains("System.IO.IOException: port gone", lines);
            // The inner exception's header must come before its message.
            Assert.True(text.IndexOf("Inner exception:") < text.IndexOf("port gone"));
        }
    }
}
