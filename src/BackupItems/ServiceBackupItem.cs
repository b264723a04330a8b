using System;
using System.ServiceProcess;

namespace Controller.BackupItems
{
	/// <summary>
	/// A service's start mode (one of <see cref="Model.ServiceItem.StartMode"/>) and status.
	/// </summary>
	[Serializable]
	public class ServiceBackupItem : IBackupItem
	{
		public string StartMode { get; set; }
		public ServiceControllerStatus Status { get; set; }
	}
}
