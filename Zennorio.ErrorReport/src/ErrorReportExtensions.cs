/*
 * Adds a string entry to a non-generic dictionary such as Exception.Data without ever throwing. A
 * null dictionary is ignored, and a null key is stored as "<null>".
 */
using System;
using System.Collections;

namespace Zennorio.ErrorReport
{
    public static class ErrorReportExtensions
    {
        public static void SafeAdd(this IDictionary exceptionData, string key, string value)
        {
            if (exceptionData == null)
            {
                return;
            }

            if (key == null)
            {
                key = "<null>";
            }

            try
            {
                var exceptionKey = key;
                var index = 2;
                while (exceptionData.Contains(exceptionKey))
                {
                    // A key that is already taken gets a numeric suffix starting at 2. With "Path"
                    // and "Path_2" present, the value goes under "Path_3".
                    exceptionKey = FormattableString.Invariant($"{key}_{index++}");
                }

                exceptionData.Add(exceptionKey, value);
            }
            catch
            {
                // We don't want an error here to crash the whole application
            }
        }
    }
}
