/*
 * Keeps error report files in one directory and uploads them. TrySave first trims the directory to
 * fewer than ten files, then writes the report under its expected name. TrySaveAndSendAsync
 * follows a successful save with one upload, and BeginSendUnsentReports works through leftover
 * files in the background. The static isSendingOneOrMoreFiles flag, guarded by isSendingLock, lets
 * only one sending path run at a time, and a path that finds it set gives up rather than waiting.
 * A file is deleted after its upload succeeds, so the files still present are the ones not yet
 * sent.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Zennorio.ErrorReport
{
    public static class ErrorReportDirectory
    {
        /// <summary>
        /// Returns true when the file does not exist afterwards, including when it was never there.
        /// Any exception from attribute removal or deletion gives false instead of propagating.
        /// </summary>
        public static bool TryDeleteFile(string filePath)
        {
            try
            {
                if (!File.Exists(filePath))
                {
                    return true;
                }

                // Clearing the read-only bit first lets File.Delete remove a file it would
                // otherwise refuse.
                RemoveReadOnlyAttribute(filePath);
                File.Delete(filePath);
                return true;
            }
            catch
            {
                return false;
            }
        }

        private static void RemoveReadOnlyAttribute(string filePath)
        {
            try
            {
                if (!File.Exists(filePath))
                {
                    return;
                }

                var attributes = File.GetAttributes(filePath);
                if ((attributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
                {
                    File.SetAttributes(filePath, attributes & ~FileAttributes.ReadOnly);
                }
            }
            catch
            {
                // Best effort only; actual delete operation will handle failures.
            }
        }

        /// <summary>
        /// Creates the directory if needed, then deletes files until fewer than ten remain, so the
        /// report saved next brings the count to at most ten.
        /// </summary>
        private static void EnforceDirectoryQuota(string directoryPath)
        {
            Directory.CreateDirectory(directoryPath);

            var filePaths = Directory
                .GetFiles(directoryPath, "*", SearchOption.TopDirectoryOnly)
                .ToList();
            // Files are ordered by name, ordinal and case-insensitive, and removed from the front
            // of that order. With 12 files the first 3 go, leaving 9.
            filePaths.Sort(StringComparer.OrdinalIgnoreCase);

            while (filePaths.Count >= 10)
            {
                var oldestFile = filePaths[0];
                // The entry leaves the list whether or not the delete succeeds, so the loop always
                // ends.
                filePaths.RemoveAt(0);

                TryDeleteFile(oldestFile);
            }
        }

        /// <summary>
        /// Never throws. On failure filePath is null and exception holds the cause, or is null when
        /// the report or the directory path was missing.
        /// </summary>
        public static bool TrySave(ErrorReport errorReport, string directoryPath, out string filePath, out Exception exception)
        {
            filePath = null;
            exception = null;

            try
            {
                // A missing report or directory returns false with exception still null, which
                // lets callers tell these cases from an I/O failure.
                if (errorReport == null)
                {
                    return false;
                }

                if (string.IsNullOrWhiteSpace(directoryPath))
                {
                    return false;
                }

                EnforceDirectoryQuota(directoryPath);
                filePath = Path.Combine(directoryPath, errorReport.ExpectedFileName);
                errorReport.SaveToFile(filePath);
                return true;
            }
            catch (Exception ex)
            {
                exception = ex;
                // Removes a partly written file. If the failure came before filePath was assigned,
                // it is still null and there is nothing to delete.
                TryDeleteFile(filePath);
                filePath = null;
                return false;
            }
        }

        public static Task<Tuple<bool, Exception>> TrySaveAndSendAsync(ErrorReport errorReport, string directoryPath)
        {
            return TrySaveAndSendAsync(errorReport, directoryPath, CancellationToken.None);
        }

        /// <summary>
        /// Runs on the thread pool. Resolves to (false, exception) when saving fails, otherwise to
        /// the result of one upload of the saved file. That upload gives (false, null) if another
        /// send already holds the flag.
        /// </summary>
        public static Task<Tuple<bool, Exception>> TrySaveAndSendAsync(ErrorReport errorReport, string directoryPath, CancellationToken cancellationToken, IProgress<int> progress = null)
        {
            return Task.Run(async () =>
            {
                if (!TrySave(errorReport, directoryPath, out var filePath, out var exception))
                {
                    return Tuple.Create(false, exception);
                }

                return await TrySendAsync(filePath, cancellationToken, progress, false);
            });
        }

        private static readonly object isSendingLock = new object();
        private static bool isSendingOneOrMoreFiles = false;

        /// <summary>
        /// Resolves to true only when the upload succeeded and the file was then deleted. With
        /// allowConcurrentSending false it claims the shared flag itself. The background sender
        /// passes true because it already holds the flag.
        /// </summary>
        private static async Task<Tuple<bool, Exception>> TrySendAsync(string filePath, CancellationToken token, IProgress<int> progress, bool allowConcurrentSending)
        {
            var setFlag = false;
            try
            {
                if (!allowConcurrentSending)
                {
                    lock (isSendingLock)
                    {
                        if (isSendingOneOrMoreFiles)
                        {
                            return Tuple.Create(false, (Exception)null);
                        }

                        isSendingOneOrMoreFiles = true;
                        setFlag = true;
                    }
                }

                await ErrorReportSender.SendAsync(filePath, token, null, progress);
                var result = TryDeleteFile(filePath);
                return Tuple.Create(result, (Exception)null);
            }
            catch (Exception exception)
            {
                // A TaskCanceledException while the caller's token is cancelled counts as a
                // requested stop and is reported with a null exception. Other cancellations, such
                // as an HttpClient timeout, keep their exception.
                var cancelled = exception is TaskCanceledException && token.IsCancellationRequested;
                return Tuple.Create(false, cancelled ? null : exception);
            }
            finally
            {
                // Resets the flag only on the path that set it, so an early return caused by a
                // busy flag leaves the other sender's flag alone.
                if (setFlag)
                {
                    lock (isSendingLock)
                    {
                        isSendingOneOrMoreFiles = false;
                    }
                }
            }
        }

        /// <summary>
        /// Returns at once, and the work runs in a task nobody awaits. Does nothing if the
        /// directory is missing or a send is already in progress.
        /// </summary>
        public static void BeginSendUnsentReports(string directoryPath)
        {
            try
            {
                if (!Directory.Exists(directoryPath))
                {
                    return;
                }

                // Never wait until the task is finished. This is on purpose
                Task.Run(async () =>
                {
                    lock (isSendingLock)
                    {
                        if (isSendingOneOrMoreFiles)
                        {
                            // Do nothing if we are running this function concurrently
                            return;
                        }

                        isSendingOneOrMoreFiles = true;
                    }

                    try
                    {
                        var filePaths = Directory
                            .GetFiles(directoryPath, "*", SearchOption.TopDirectoryOnly);

                        // Uses the same name order as EnforceDirectoryQuota, so uploads start with
                        // the files that quota would delete first.
                        Array.Sort(filePaths, StringComparer.OrdinalIgnoreCase);

                        // At most three files are tried per call. With seven waiting, only the
                        // first three in name order are tried.
                        int sendCount = Math.Min(3, filePaths.Length);
                        for (int i = 0; i < sendCount; i++)
                        {
                            var filePath = filePaths[i];
                            var (result, _) = await TrySendAsync(filePath, CancellationToken.None, null, true);
                            if (!result)
                            {
                                // Stops at the first file that fails to send or delete, leaving
                                // the rest for a later call.
                                return;
                            }
                        }
                    }
                    catch
                    {
                        // We must not crash under any circumstances
                    }
                    finally
                    {
                        // Releases the flag on every exit from the try, including the early return
                        // after a failed file and swallowed exceptions, so later sends are not
                        // blocked.
                        lock (isSendingLock)
                        {
                            isSendingOneOrMoreFiles = false;
                        }
                    }
                });
            }
            catch
            {
                // We must not crash under any circumstances
            }
        }
    }
}
