/*
 * Optimizes TRIM through fsutil. Every state read runs a query command and parses the
 * DisableDeleteNotify number from its output, so each call of Available or IsOptimized starts a
 * process. A backup records the queried number, OptimizeCore sets it to 0 and RestoreCore sets the
 * recorded number again. A failed run throws, and the base class logs it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text.RegularExpressions;
using AbLog.Commons.Interfaces;
using Controller.BackupItems;
using Controller.Model.Enums;

namespace Controller.Model
{
	/// <summary>
	/// TRIM, which fsutil turns on with the file system setting DisableDeleteNotify 0.
	/// </summary>
	public class FsutilItem : OptimizerItem
	{
		private const string Setting = "DisableDeleteNotify";

		public FsutilItem(OptimizerItemType type, string nameKey, BackupEngine backupEngine, IAbLog log, string descriptionKey)
			: base(type, nameKey, descriptionKey, backupEngine, log)
		{
		}

		/// <summary>
		/// A failed or unreadable query gives null, and then the item is not available.
		/// </summary>
		public override bool Available => Query() != null;

		/// <summary>
		/// Only "0" counts as optimized; "1" or null does not.
		/// </summary>
		public override bool IsOptimized => Query() == "0";

		protected override IEnumerable<string> RecordNames => new[] { Setting };

		protected override IEnumerable<IBackupItem> CreateRecords() => new[] { new FsutilBackupItem { Name = Setting, Value = Query() } };

		protected override void OptimizeCore() => Run($"set {Setting} 0");

		protected override void RestoreCore(IBackupItem record) => Run($"set {Setting} {((FsutilBackupItem)record).Value}");

		/// <returns>The setting's value, or null when fsutil does not tell it.</returns>
		private string Query()
		{
			try
			{
				// The pattern takes the digits after "DisableDeleteNotify =", ignoring case and
				// spacing; a nonzero exit code has already thrown in Run, which is logged here and
				// gives null.
				var match = Regex.Match(Run($"query {Setting}"), Setting + @"\s*=\s*(\d+)", RegexOptions.IgnoreCase);
				return match.Success ? match.Groups[1].Value : null;
			}
			catch (Exception e)
			{
				Log?.Error(e);
				return null;
			}
		}

		/// <summary>
		/// Runs an fsutil behavior command; throws when it fails.
		/// </summary>
		private static string Run(string arguments)
		{
			using (var process = new Process
			{
				StartInfo =
				{
					FileName = Strings.Fsutil_Caption,
					Arguments = Strings.Fsutil_CommandName + arguments,
					UseShellExecute = false,
					CreateNoWindow = true,
					RedirectStandardOutput = true
				}
			})
			{
				process.Start();
				// The output is read to the end before WaitForExit, so a full output pipe cannot
				// stall fsutil.
				var output = process.StandardOutput.ReadToEnd();
				process.WaitForExit();
				if (process.ExitCode != 0)
				{
					throw new InvalidOperationException($"fsutil {process.StartInfo.Arguments}: {output.Trim()}");
				}

				return output;
			}
		}
	}
}
