using System;
using Microsoft.Win32;

namespace Controller.BackupItems
{
	/// <summary>
	/// A registry value as it was, or that it was missing.
	/// </summary>
	[Serializable]
	public class RegistryBackupItem : IBackupItem
	{
		/// <summary>
		/// The hive's name, such as HKEY_LOCAL_MACHINE.
		/// </summary>
		public string Hive { get; set; }

		public string Path { get; set; }
		public string ValueName { get; set; }
		public RegistryValueKind Kind { get; set; }

		/// <summary>
		/// The value as an invariant string; null when the value was missing.
		/// </summary>
		public string Value { get; set; }
	}
}
