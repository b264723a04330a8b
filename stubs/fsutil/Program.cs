/*
 * Stand-in for Windows' fsutil.exe, its "behavior" command only. The file system settings live
 * where Windows keeps them, as DWORD values of HKLM\SYSTEM\CurrentControlSet\Control\FileSystem.
 *   fsutil behavior query <name>          prints "<name> = <value>"
 *   fsutil behavior set <name> <value>    stores the value
 * Anything else prints the usage and exits with 1.
 */
using System;
using Microsoft.Win32;

namespace Fsutil
{
	internal static class Program
	{
		private const string FileSystemKey = @"SYSTEM\CurrentControlSet\Control\FileSystem";

		private static int Main(string[] args)
		{
			if (args.Length == 3 && Is(args[0], "behavior") && Is(args[1], "query"))
			{
				using (var key = Registry.LocalMachine.OpenSubKey(FileSystemKey))
				{
					var value = key?.GetValue(args[2]);
					if (value != null)
					{
						Console.WriteLine($"{args[2]} = {value}");
						return 0;
					}
				}

				Console.WriteLine($"{args[2]} is not set.");
				return 1;
			}

			if (args.Length == 4 && Is(args[0], "behavior") && Is(args[1], "set") && uint.TryParse(args[3], out var number))
			{
				using (var key = Registry.LocalMachine.CreateSubKey(FileSystemKey))
				{
					key.SetValue(args[2], unchecked((int)number), RegistryValueKind.DWord);
				}

				return 0;
			}

			Console.WriteLine("Usage: fsutil behavior query <name>");
			Console.WriteLine("       fsutil behavior set <name> <value>");
			return 1;
		}

		private static bool Is(string argument, string word) => string.Equals(argument, word, StringComparison.OrdinalIgnoreCase);
	}
}
