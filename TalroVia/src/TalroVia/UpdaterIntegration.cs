/*
 * Adapts the updater's integration interface to this program: warnings and errors go to FLog, and
 * the reported language is always en-US.
 */
using System;
using System.Globalization;
using System.Windows.Forms;
using Newtonsoft.Json;
using Zennorio.Updater2;
using Zennorio.Translation3;

namespace TalroVia
{
    class UpdaterIntegration : IUpdaterIntegration
    {
        public void LogWarning(string message, Exception exception)
        {
            Zennorio.Log.FLog.Warn(message, exception);
        }

        public void LogError(string message, Exception exception)
        {
            Zennorio.Log.FLog.Error(message, exception);
        }

        public CultureInfo CurrentLanguage => CultureInfo.GetCultureInfo("en-US");
    }
}
