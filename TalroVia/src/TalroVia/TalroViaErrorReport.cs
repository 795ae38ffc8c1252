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
	/// <summary>
	/// Collects application, system and error text as report files and saves them under
	/// ErrorReportsDirPath so they can be sent now or later.
	/// </summary>
	public class TalroViaErrorReport : ErrorReport
	{
		private TalroViaErrorReport()
		{
		}

		public bool HasException { get; private set; }

		public bool? IsFatalError { get; private set; }

		public string AppName { get; private set; }

		public string PlatformName { get; private set; }

		public Version AppVersion { get; private set; }

		public string CurrentProjectName { get; private set; }

		public CultureInfo AppLanguage { get; private set; }

		public string Info { get; private set; }

		public string DeviceId { get; private set; }

		/// <summary>
		/// Marks the report non-fatal and adds no device id. Building failures return null instead
		/// of throwing.
		/// </summary>
		public static TalroViaErrorReport FromInfoOnly(string exception)
		{
			TalroViaErrorReport result;
			try
			{
				TalroViaErrorReport talroViaErrorReport = new TalroViaErrorReport()
				{
					HasException = true,
					IsFatalError = new bool?(false)
				};
				// Must run before AddInfoTxt, which reads AppName, AppVersion and PlatformName.
				talroViaErrorReport.LoadAppInfo();
				talroViaErrorReport.AddInfoTxt(exception);
				result = talroViaErrorReport;
			}
			catch (Exception exception1)
			{
				result = null;
			}
			return result;
		}

		/// <summary>
		/// Null text throws, but any later failure returns null rather than throwing.
		/// </summary>
		public static TalroViaErrorReport FromException(string exception, bool isFatalError)
		{
			TalroViaErrorReport result;
			if (exception == null)
			{
				throw new ArgumentNullException("exception");
			}
			try
			{
				TalroViaErrorReport talroViaErrorReport = new TalroViaErrorReport()
				{
					HasException = true,
					IsFatalError = new bool?(isFatalError)
				};
				talroViaErrorReport.LoadAppInfo();
				talroViaErrorReport.AddInfoTxt(exception);
				talroViaErrorReport.AddDeviceId();
				result = talroViaErrorReport;
			}
			catch (Exception exception1)
			{
				result = null;
			}
			return result;
		}

		/// <summary>
		/// Null when the app data folder is unknown; saving and sending then report failure.
		/// </summary>
		public static string ErrorReportsDirPath
		{
			get
			{
				string appDataDirPath = MainForm.GetAppDataDirPath();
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
			try
			{
				string str = TalroViaErrorReport.GetSystemUUID();
				systemUUID = (str != null ? str.Trim() : null);
			}
			catch (Exception exception)
			{
				systemUUID = null;
			}
			return systemUUID;
		}

		private static string GetSystemUUID()
		{
			List<string> strs = new List<string>();
			using (ManagementObjectSearcher managementObjectSearcher = new ManagementObjectSearcher("SELECT UUID FROM Win32_ComputerSystemProduct"))
			{
				using (ManagementObjectCollection mangementObjectCollections = managementObjectSearcher.Get())
				{
					foreach (ManagementBaseObject mangementObjectCollection in mangementObjectCollections)
					{
						try
						{
							string item = mangementObjectCollection["UUID"] as string;
							if (item == null)
							{
								continue;
							}
							strs.Add(item);
						}
						finally
						{
							// Each WMI object is disposed as soon as it is read.
							if (mangementObjectCollection != null)
							{
								((IDisposable)mangementObjectCollection).Dispose();
							}
						}
					}
				}
			}
			// Sorting makes the joined id independent of WMI enumeration order, e.g. "B" and "A"
			// always give "A,B". No UUIDs gives null.
			strs.Sort();
			if (strs == null || strs.Count <= 0)
			{
				return null;
			}
			return string.Join(",", strs.ToArray());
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
				// A blank id counts as absent, so no deviceid.txt is added.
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
			// Info stays null unless the whole text is built and added, so ToString can return
			// null.
			this.Info = null;
			try
			{
				StringBuilder tmp__1 = new StringBuilder();
				tmp__1.AppendLine("Application:");
				tmp__1.Append("  Name: ");
				tmp__1.AppendLine(this.AppName);
				tmp__1.Append("  Version: ");
				tmp__1.AppendLine(this.AppVersion.ToString());
                tmp__1.Append("  Platform: ");
                tmp__1.AppendLine(this.PlatformName);
				tmp__1.Append("  Command line: ");
				tmp__1.AppendLine(Environment.CommandLine);
				tmp__1.Append("  Current directory: ");
				tmp__1.AppendLine(Environment.CurrentDirectory);
                tmp__1.Append("  Language: ");
                tmp__1.AppendLine(this.AppLanguage != null ? this.AppLanguage.ToString() : null);
				tmp__1.Append("  Current project: ");
				tmp__1.AppendLine(this.CurrentProjectName);
				tmp__1.AppendLine();
				Thread thread = Thread.CurrentThread;
				tmp__1.AppendLine("Other:");
				if (this.IsFatalError.HasValue)
				{
					tmp__1.Append("  Fatal error: ");
					tmp__1.AppendLine(this.IsFatalError.Value.ToString());
				}
				tmp__1.Append("  UtcNow: ");
				// The "K" specifier writes a trailing Z for the UTC time.
				tmp__1.AppendLine(DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssK"));
				tmp__1.Append("  OS: ");
				tmp__1.AppendLine(Environment.OSVersion.VersionString);
				tmp__1.Append("  WorkingSet: ");
				// Invariant "N0" gives comma grouping regardless of user culture, e.g. 123456789
				// becomes "123,456,789".
				tmp__1.AppendLine(Environment.WorkingSet.ToString("N0", CultureInfo.InvariantCulture));
				tmp__1.Append("  CurrentThread.CurrentCulture: ");
				tmp__1.AppendLine(thread.CurrentCulture.ToString());
				tmp__1.Append("  CurrentThread.CurrentUICulture: ");
				tmp__1.AppendLine(thread.CurrentUICulture.ToString());
				tmp__1.Append("  Region: ");
				tmp__1.AppendLine(RegionInfo.CurrentRegion.EnglishName);
				tmp__1.Append("  Time zone: ");
				tmp__1.AppendLine(TimeZoneInfo.Local.DisplayName);
				// Blank exception text leaves out the Exception section entirely.
				if (!string.IsNullOrWhiteSpace(exception))
				{
					tmp__1.AppendLine();
					tmp__1.AppendLine("Exception:");
					tmp__1.Append(exception);
				}
				this.Info = tmp__1.ToString();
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
			// Uses the same name rule as TrySaveAndSendAsync, so both write to the same file for a
			// given report.
			string str = ErrorReport.ToFileName((this.HasException ? "ErrorReport" : "Logs"), this.AppName, this.AppVersion, this.PlatformName);
			string str1 = Path.Combine(errorReportsDirPath, str);
			return base.TrySave(str1);
		}

		public async Task<TalroViaErrorReport.SaveAndSendResult> TrySaveAndSendAsync(CancellationToken cancellationToken, IProgress<int> progress = null)
		{
			TalroViaErrorReport.SaveAndSendResult saveAndSendResult;
			string errorReportsDirPath = TalroViaErrorReport.ErrorReportsDirPath;
			if (string.IsNullOrEmpty(errorReportsDirPath))
			{
				// FilePath is null here, so DeleteFile receives null.
				saveAndSendResult = new TalroViaErrorReport.SaveAndSendResult(false, null);
			}
			else
			{
				string str = ErrorReport.ToFileName((this.HasException ? "ErrorReport" : "Logs"), this.AppName, this.AppVersion, this.PlatformName);
				string str1 = Path.Combine(errorReportsDirPath, str);
				bool flag = await base.TrySaveAndSendAsync(str1, cancellationToken, progress);
				// The path is returned even when sending fails, letting the caller delete the file
				// or leave it for BeginSendUnsentReports.
				saveAndSendResult = new TalroViaErrorReport.SaveAndSendResult(flag, str1);
			}
			return saveAndSendResult;
		}

		/// <summary>
		/// Sends reports left in the errorReports folder by earlier failed attempts.
		/// </summary>
		public static void BeginSendUnsentReports()
		{
			ErrorReport.BeginSendUnsentReports(TalroViaErrorReport.ErrorReportsDirPath);
		}

		public override string ToString()
		{
			return this.Info;
		}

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
				ErrorReport.TryDeleteFile(this.FilePath);
			}
		}
	}
}
