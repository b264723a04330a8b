using System;
using System.Collections.Generic;

namespace Controller.BackupItems
{
	/// <summary>
	/// The records of a backup file.
	/// </summary>
	[Serializable]
	public class BackupContainer
	{
		public List<IBackupItem> Items { get; set; } = new List<IBackupItem>();
	}
}
