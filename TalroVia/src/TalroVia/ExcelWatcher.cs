/*
 * Holds one process-wide connection to a running Excel instance and serializes every use of it on
 * syncLock. TryConnectToApp attaches, and keeps the connection only if interop responds and the
 * active workbook has a worksheet. IsConnected rechecks the same two conditions, and TryWriteToApp
 * writes through the connection. Any failed check tears the connection down with ReleaseInterop.
 */
using System;

namespace TalroVia
{
    internal static class ExcelWatcher
    {
        private static readonly object syncLock = new object();
        private static Zennorio.ExcelInterop.ExcelInterop.Application currentApp = null;

        /// <summary>
        /// Disposes the wrapper, then forces a garbage collection so that unreferenced wrappers are
        /// finalized. Each step logs its own failure, so the second step still runs. The other
        /// methods call this from inside their locks, which works because Monitor locks are
        /// reentrant.
        /// </summary>
        internal static void ReleaseInterop()
        {
            lock (syncLock)
            {
                try
                {
                    currentApp?.Dispose();
                    currentApp = null;
                }
                catch(Exception e)
                {
                    Zennorio.Log.FLog.Error("Failed to release Excel interop!", e);
                }

                try
                {
                    Zennorio.ExcelInterop.ExcelInterop.CollectUnreferencedComObjects();
                }
                catch(Exception e)
                {
                    Zennorio.Log.FLog.Error("GC collection failed!", e);
                }
            }
        }
        
        internal static bool TryConnectToApp()
        {
            lock (syncLock)
            {
                try
                {
                    if (!Zennorio.ExcelInterop.ExcelInterop.IsExcelInstalled()) return false;
                    if (!Zennorio.ExcelInterop.ExcelInterop.IsExcelRunning()) return false;

                    // Throws when no Excel object is registered as running; the catch below logs
                    // the error and falls through to the release.
                    currentApp = Zennorio.ExcelInterop.ExcelInterop.Application.GetRunningApplication();
                    if (currentApp?.IsInteropWorking != true) { ReleaseInterop(); return false; }
                    if (currentApp?.HasWorksheet == true) return true;
                }
                catch (Exception ex)
                {
                    Zennorio.Log.FLog.Error("Failed to connect to Excel via COM!", ex);
                }

                ReleaseInterop();
                return false;
            }
        }

        internal static bool IsConnected()
        {
            lock (syncLock)
            {
                try
                {
                    if (currentApp?.IsInteropWorking == true && currentApp?.HasWorksheet == true)
                        return true;
                }
                catch (Exception ex)
                {
                    Zennorio.Log.FLog.Error("Excel connection check failed!", ex);
                }

                // Reached on a failed check or an exception. After the release, TryWriteToApp
                // returns false until TryConnectToApp succeeds again.
                ReleaseInterop();
                return false;
            }
        }

        internal static bool TryWriteToApp(object value, int postWriteRowOffset, int postWriteColOffset, bool canOverwrite)
        {
            lock (syncLock)
            {
                try
                {
                    if (currentApp?.IsInteropWorking != true || currentApp?.HasWorksheet != true)
                        return false;

                    return currentApp.WriteActiveCell(value, postWriteRowOffset, postWriteColOffset, canOverwrite);
                }
                catch (Exception ex)
                {
                    Zennorio.Log.FLog.Error("Failed to write to Excel cell!", ex);
                    return false;
                }
            }
        }
    }
}
