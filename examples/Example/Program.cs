/*
 * The library's start: it does a UI's part. It logs to the console, initializes the model with its
 * optimizer items and a backup file, and prints the drives and the items. Given optimize, restore or
 * backup, it runs that job and prints the items and the counts again.
 *   Example.exe [optimize | restore | backup] [backup file]
 * The backup file is backup.zip in the user's folder unless it is given.
 */
using System;
using System.Collections.Generic;
using System.IO;
using AbLog.Commons.Interfaces;
using Controller;
using Controller.SmartData;

namespace Example
{
	internal static class Program
	{
		private static int Main(string[] args)
		{
			// When there is no argument, job is null; the drives and items are printed once, and
			// the switch's default returns 0.
			var job = args.Length > 0 ? args[0] : null;
			// The comparison is case-sensitive, so "Optimize" counts as unknown, gets the usage
			// line and exit code 1.
			if (job != null && job != "optimize" && job != "restore" && job != "backup")
			{
				Console.WriteLine("Usage: Example.exe [optimize | restore | backup] [backup file]");
				return 1;
			}

			// A second argument is used as the backup path exactly as given; otherwise the path is
			// built in the user's Personal special folder.
			var backupFile = args.Length > 1
				? args[1]
				: Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "backup.zip");

			var control = new Control();
			// The handlers are attached before Initialize, so any event raised while it runs is
			// printed too.
			control.DrivesUpdated += () => Console.WriteLine("Event: drives updated");
			control.InitializationFinished += () => Console.WriteLine("Event: initialization finished");
			// A null propertyName is printed as "all".
			control.ItemChanged += (state, propertyName) => Console.WriteLine($"Event: items changed ({state}, {propertyName ?? "all"})");

			control.Initialize(new ConsoleLog(), true, backupFile);

			Console.WriteLine();
			Console.WriteLine($"Drives (an SSD exists: {control.ExistsSSD}):");
			foreach (var drive in control.Drives)
			{
				Console.WriteLine($"{drive.Name}: interface {drive.InterfaceType}, size {drive.Size}, SSD {drive.IsSSD}, life {drive.Life}");
				// A null SmartAttributes list prints no SMART lines.
				foreach (var attribute in drive.SmartAttributes ?? new List<SmartAttribute>())
				{
					Console.WriteLine($"  SMART {attribute}");
				}

				// Drive creates LogicalDisks itself, so only its count is checked here.
				Console.WriteLine(drive.LogicalDisks.Count == 0 ? "  Logical disks: none" : "  Logical disks:");
				foreach (var logicalDisk in drive.LogicalDisks)
				{
					Console.WriteLine($"    {logicalDisk}");
				}
			}

			PrintItems(control, backupFile);

			switch (job)
			{
				case "optimize":
					control.Optimize(true);
					break;
				case "restore":
					Console.WriteLine($"Restored: {control.Restore(true)}");
					break;
				case "backup":
					control.Backup();
					break;
				default:
					// When there is no job, the second listing is skipped.
					return 0;
			}

			Console.WriteLine($"After {job}:");
			PrintItems(control, backupFile);
			return 0;
		}

		private static void PrintItems(Control control, string backupFile)
		{
			Console.WriteLine();
			Console.WriteLine($"Items (backup file {backupFile}):");
			// Negative alignments left-align each column to the width of its header; -20, for
			// example, pads a name to 20 characters, and longer values are not cut.
			Console.WriteLine($"  {"name",-20} {"type",-18} {"available",-9} {"optimized",-9} {"backup",-6} advice only");
			foreach (var item in control.Items)
			{
				Console.WriteLine($"  {item.NameKey,-20} {item.Type,-18} {item.Available,-9} {item.IsOptimized,-9} {item.BackupExists,-6} {item.AdviceOnly}");
			}

			Console.WriteLine($"Items: {control.NumItems}, optimized: {control.NumOptimized}, a backup exists: {control.BackupExists}");
			Console.WriteLine();
		}

		private sealed class ConsoleLog : IAbLog
		{
			public void Debug(string message, Exception ex = null) => Write("DEBUG", message, ex);
			public void Info(string message, Exception ex = null) => Write("INFO", message, ex);
			public void Warn(string message, Exception ex = null) => Write("WARN", message, ex);
			public void Error(string message, Exception ex = null) => Write("ERROR", message, ex);
			/// <summary>
			/// The exception's type name serves as the message.
			/// </summary>
			public void Error(Exception ex) => Write("ERROR", ex.GetType().Name, ex);
			public void Fatal(string message, Exception ex = null) => Write("FATAL", message, ex);

			/// <summary>
			/// Trailing whitespace is trimmed from the message, and an exception adds only its
			/// Message in parentheses, not its stack trace.
			/// </summary>
			private static void Write(string level, string message, Exception ex) =>
				Console.WriteLine($"[{level}] {message.TrimEnd()}{(ex == null ? string.Empty : $" ({ex.Message})")}");
		}
	}
}
