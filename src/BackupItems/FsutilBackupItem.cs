using System;

namespace Controller.BackupItems
{
	/// <summary>
	/// A file system setting of fsutil as it was.
	/// </summary>
	[Serializable]
	public class FsutilBackupItem : IBackupItem
	{
		public string Value { get; set; }
	}
}
