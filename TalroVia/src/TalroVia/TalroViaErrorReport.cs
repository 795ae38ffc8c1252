/*
 * Builds a diagnostic report for the desktop app on top of the ErrorReport base: app identity,
 * environment details and an optional exception text go into an info.txt entry, and FromException
 * also adds a deviceid.txt entry read from WMI. The two factory methods create the instance, fill
 * the app fields first, then build the info text that reads those fields. Any failure while
 * building yields null rather than an exception. TrySave and TrySaveAndSendAsync place the report
 * in an errorReports folder under the app data directory. SaveAndSendResult carries the send
 * outcome and the path, so the caller can delete the file later.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Management;
using System.Runtime.Versioning;
using System.Security;
using System.Security.Cryptography;
using System.Security.Permissions;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Zennorio.ErrorReport;

namespace TalroVia
{
	public class TalroViaErrorReport : ErrorReport
	{
		/// <summary>
		/// Private, so instances come only from FromInfoOnly and FromException.
		/// </summary>
		private TalroViaErrorReport()
		{
		}

		public bool HasException { get; private set; }

		/// <summary>
		/// AddInfoTxt writes the "Fatal error" line only when this has a value.
		/// </summary>
		public bool? IsFatalError { get; private set; }

		public string AppName { get; private set; }

		public string PlatformName { get; private set; }

		public Version AppVersion { get; private set; }

		public string CurrentProjectName { get; private set; }

		public CultureInfo AppLanguage { get; private set; }

		public string Info { get; private set; }

		public string DeviceId { get; private set; }

		/// <summary>
		/// Takes no null check: null or whitespace text just leaves out the Exception section. No
		/// device id is attached, and any failure during setup returns null.
		/// </summary>
		public static TalroViaErrorReport FromInfoOnly(string exception)
		{
			TalroViaErrorReport result;
			try
			{
				TalroViaErrorReport talroViaErrorReport = new TalroViaErrorReport()
				{
					HasException = true,
					IsFatalError = false
				};
				// Must run before AddInfoTxt, which reads AppName, AppVersion and PlatformName.
				talroViaErrorReport.LoadAppInfo();
				talroViaErrorReport.AddInfoTxt(exception);
				result = talroViaErrorReport;
			}
			catch
			{
				result = null;
			}
			return result;
		}

		public static TalroViaErrorReport FromException(string exception, bool isFatalError)
		{
			TalroViaErrorReport result;
			// Checked outside the try block, so the ArgumentNullException reaches the caller
			// instead of being turned into a null result.
			if (exception == null)
			{
				throw new ArgumentNullException("exception");
			}
			try
			{
				TalroViaErrorReport talroViaErrorReport = new TalroViaErrorReport()
				{
					HasException = true,
					IsFatalError = isFatalError
				};
				talroViaErrorReport.LoadAppInfo();
				talroViaErrorReport.AddInfoTxt(exception);
				talroViaErrorReport.AddDeviceId();
				result = talroViaErrorReport;
			}
			catch
			{
				result = null;
			}
			return result;
		}

		public static string ErrorReportsDirPath
		{
			get
			{
				string appDataDirPath = MainForm.GetAppDataDirPath();
				// A null or empty app data path makes TrySave return false and TrySaveAndSendAsync
				// report failure with a null FilePath.
				if (string.IsNullOrEmpty(appDataDirPath))
				{
					return null;
				}
				return Path.Combine(appDataDirPath, "errorReports");
			}
		}

		public static string GetDeviceId()
		{
			string systemUUID;
			// Any WMI or query failure is swallowed and reported as a null id.
			try
			{
				systemUUID = TalroViaErrorReport.GetSystemUUID()?.Trim();
			}
			catch
			{
				systemUUID = null;
			}
			return systemUUID;
		}

		/// <summary>
		/// Collects every non-null UUID, disposing each WMI object, and sorts them so the joined
		/// value does not depend on enumeration order; for example, "B" and "A" give "A,B". Returns
		/// null when no UUID was found.
		/// </summary>
		private static string GetSystemUUID()
		{
			List<string> uuids = new List<string>();
			using (ManagementObjectSearcher managementObjectSearcher = new ManagementObjectSearcher("SELECT UUID FROM Win32_ComputerSystemProduct"))
			{
				using (ManagementObjectCollection managementObjects = managementObjectSearcher.Get())
				{
					foreach (ManagementBaseObject managementObject in managementObjects)
					{
						try
						{
							string uuid = managementObject["UUID"] as string;
							if (uuid == null)
							{
								continue;
							}
							uuids.Add(uuid);
						}
						finally
						{
							if (managementObject != null)
							{
								((IDisposable)managementObject).Dispose();
							}
						}
					}
				}
			}
			uuids.Sort();
			if (uuids == null || uuids.Count <= 0)
			{
				return null;
			}
			return string.Join(",", uuids.ToArray());
		}

		private void LoadAppInfo()
		{
			this.AppName = "TalroVia";
			this.PlatformName = "Desktop";
			this.AppVersion = MainForm.GetVersion();
			this.CurrentProjectName = string.Empty;
		}

		private void AddDeviceId()
		{
			try
			{
				this.DeviceId = TalroViaErrorReport.GetDeviceId();
				// A whitespace-only id is treated as absent, so no deviceid.txt is added. Errors
				// are swallowed so the report stays usable without an id.
				if (string.IsNullOrWhiteSpace(this.DeviceId))
				{
					this.DeviceId = null;
				}
				else
				{
					base.AddTextFile("deviceid.txt", this.DeviceId);
				}
			}
			catch
			{
			}
		}

		private void AddInfoTxt(string exception)
		{
			// Cleared first so that any failure below leaves Info null, which ToString then
			// returns.
			this.Info = null;
			try
			{
				StringBuilder info = new StringBuilder();
				info.AppendLine("Application:");
				info.Append("  Name: ");
				info.AppendLine(this.AppName);
				info.Append("  Version: ");
				// A null AppVersion would throw here; the catch leaves Info null and adds no
				// info.txt.
				info.AppendLine(this.AppVersion.ToString());
                info.Append("  Platform: ");
                info.AppendLine(this.PlatformName);
				info.Append("  Command line: ");
				info.AppendLine(Environment.CommandLine);
				info.Append("  Current directory: ");
				info.AppendLine(Environment.CurrentDirectory);
                info.Append("  Language: ");
                info.AppendLine(this.AppLanguage != null ? this.AppLanguage.ToString() : null);
				info.Append("  Current project: ");
				info.AppendLine(this.CurrentProjectName);
				info.AppendLine();
				Thread thread = Thread.CurrentThread;
				info.AppendLine("Other:");
				if (this.IsFatalError.HasValue)
				{
					info.Append("  Fatal error: ");
					info.AppendLine(this.IsFatalError.Value.ToString());
				}
				info.Append("  UtcNow: ");
				// For a UTC DateTime the K specifier writes "Z" as the offset marker.
				info.AppendLine(DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssK"));
				info.Append("  OS: ");
				info.AppendLine(Environment.OSVersion.VersionString);
				info.Append("  WorkingSet: ");
				// Invariant N0 groups the byte count with commas, e.g. 123456789 becomes
				// "123,456,789".
				info.AppendLine(Environment.WorkingSet.ToString("N0", CultureInfo.InvariantCulture));
				info.Append("  CurrentThread.CurrentCulture: ");
				info.AppendLine(thread.CurrentCulture.ToString());
				info.Append("  CurrentThread.CurrentUICulture: ");
				info.AppendLine(thread.CurrentUICulture.ToString());
				info.Append("  Region: ");
				info.AppendLine(RegionInfo.CurrentRegion.EnglishName);
				info.Append("  Time zone: ");
				info.AppendLine(TimeZoneInfo.Local.DisplayName);
				if (!string.IsNullOrWhiteSpace(exception))
				{
					info.AppendLine();
					info.AppendLine("Exception:");
					// Append rather than AppendLine, so the exception text ends the content
					// without an added newline.
					info.Append(exception);
				}
				this.Info = info.ToString();
				base.AddTextFile("info.txt", this.Info);
			}
			catch
			{
			    this.Info = null;
			}
		}

		public bool TrySave()
		{
			string errorReportsDirPath = TalroViaErrorReport.ErrorReportsDirPath;
			if (string.IsNullOrEmpty(errorReportsDirPath))
			{
				return false;
			}
			// The name prefix is "ErrorReport" when HasException is set and "Logs" otherwise.
			string fileName = ErrorReport.ToFileName((this.HasException ? "ErrorReport" : "Logs"), this.AppName, this.AppVersion, this.PlatformName);
			string filePath = Path.Combine(errorReportsDirPath, fileName);
			return base.TrySave(filePath);
		}

		public async Task<TalroViaErrorReport.SaveAndSendResult> TrySaveAndSendAsync(CancellationToken cancellationToken, IProgress<int> progress = null)
		{
			TalroViaErrorReport.SaveAndSendResult saveAndSendResult;
			string errorReportsDirPath = TalroViaErrorReport.ErrorReportsDirPath;
			if (string.IsNullOrEmpty(errorReportsDirPath))
			{
				saveAndSendResult = new TalroViaErrorReport.SaveAndSendResult(false, null);
			}
			else
			{
				string fileName = ErrorReport.ToFileName((this.HasException ? "ErrorReport" : "Logs"), this.AppName, this.AppVersion, this.PlatformName);
				string filePath = Path.Combine(errorReportsDirPath, fileName);
				// The path is returned whenever the directory resolves, whether or not sending
				// succeeded, so the caller can still remove the file.
				bool sent = await base.TrySaveAndSendAsync(filePath, cancellationToken, progress);
				saveAndSendResult = new TalroViaErrorReport.SaveAndSendResult(sent, filePath);
			}
			return saveAndSendResult;
		}

		public static void BeginSendUnsentReports()
		{
			// Passes the directory path unchanged, even when it is null.
			ErrorReport.BeginSendUnsentReports(TalroViaErrorReport.ErrorReportsDirPath);
		}

		public override string ToString()
		{
			return this.Info;
		}

		/// <summary>
		/// Result of TrySaveAndSendAsync: Success mirrors the base send result, and FilePath is
		/// null only when no directory could be resolved.
		/// </summary>
		public struct SaveAndSendResult
		{
			public bool Success { get; }

			public string FilePath { get; }

			internal SaveAndSendResult(bool success, string filePath)
			{
				this.Success = success;
				this.FilePath = filePath;
			}

			public void DeleteFile()
			{
				// Uses the stored FilePath, which is null when the directory could not be
				// resolved.
				ErrorReport.TryDeleteFile(this.FilePath);
			}
		}
	}
}
