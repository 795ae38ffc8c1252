using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Zennorio.ErrorReport
{
    /// <summary>
    /// One error report: a zip file of named text files, saved and sent through
    /// ErrorReportDirectory so that its quota, upload and delete rules apply.
    /// </summary>
    public class ErrorReport
    {
        private readonly List<KeyValuePair<string, string>> textFiles = new List<KeyValuePair<string, string>>();

        /// <summary>
        /// The name the report file gets inside its folder; TrySave and TrySaveAndSendAsync set it
        /// from the path they are given.
        /// </summary>
        public string ExpectedFileName { get; set; }

        public void AddTextFile(string name, string text)
        {
            textFiles.Add(new KeyValuePair<string, string>(name, text));
        }

        /// <summary>
        /// Writes the zip, one UTF-8 entry per text file, replacing any file already there.
        /// </summary>
        public void SaveToFile(string filePath)
        {
            using (var archive = new ZipArchive(File.Create(filePath), ZipArchiveMode.Create))
            {
                foreach (var textFile in textFiles)
                {
                    using (var writer = new StreamWriter(archive.CreateEntry(textFile.Key).Open(), new UTF8Encoding(false)))
                    {
                        writer.Write(textFile.Value);
                    }
                }
            }
        }

        public bool TrySave(string filePath)
        {
            ExpectedFileName = Path.GetFileName(filePath);
            return ErrorReportDirectory.TrySave(this, Path.GetDirectoryName(filePath), out _, out _);
        }

        public async Task<bool> TrySaveAndSendAsync(string filePath, CancellationToken cancellationToken, IProgress<int> progress = null)
        {
            ExpectedFileName = Path.GetFileName(filePath);
            var result = await ErrorReportDirectory.TrySaveAndSendAsync(this, Path.GetDirectoryName(filePath), cancellationToken, progress);
            return result.Item1;
        }

        /// <summary>
        /// The UTC time comes first, so name order is age order; for example
        /// 2026-12-14_09-30-15-042_ErrorReport_TalroVia_1.0.0_Desktop.zip.
        /// </summary>
        public static string ToFileName(string kind, string appName, Version version, string platform)
        {
            var time = DateTime.UtcNow.ToString("yyyy-MM-dd_HH-mm-ss-fff", CultureInfo.InvariantCulture);
            return string.Join("_", time, kind, appName, version, platform) + ".zip";
        }

        /// <summary>
        /// Type, message, Data entries and stack trace of the exception, then of each inner
        /// exception in turn.
        /// </summary>
        public static string Print(Exception exception)
        {
            var text = new StringBuilder();
            for (var ex = exception; ex != null; ex = ex.InnerException)
            {
                if (ex != exception)
                {
                    text.AppendLine("Inner exception:");
                }
                text.AppendLine($"{ex.GetType().FullName}: {ex.Message}");
                foreach (DictionaryEntry entry in ex.Data)
                {
                    text.AppendLine($"  {entry.Key}: {entry.Value}");
                }
                text.AppendLine(ex.StackTrace);
            }
            return text.ToString();
        }

        public static void BeginSendUnsentReports(string directoryPath)
        {
            ErrorReportDirectory.BeginSendUnsentReports(directoryPath);
        }

        public static bool TryDeleteFile(string filePath)
        {
            return ErrorReportDirectory.TryDeleteFile(filePath);
        }
    }
}
