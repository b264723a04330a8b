/*
 * Optimizes a Windows service by its start mode and its status. The start mode is read from the
 * service's registry key, where the Start value together with DelayedAutostart or a TriggerInfo
 * subkey tells five modes apart. A missing key or an unknown Start value makes the item
 * unavailable. OptimizeCore writes the first optimized mode and then brings the service to the
 * optimized status. A backup records the mode and the status, so RestoreCore can write both back
 * in the same order.
 */
using System.Collections.Generic;
using System.ServiceProcess;
using AbLog.Commons.Interfaces;
using Controller.BackupItems;
using Controller.Helpers;
using Controller.Model.Enums;
using Microsoft.Win32;

namespace Controller.Model
{
	/// <summary>
	/// A Windows service whose start mode and status are optimized.
	/// </summary>
	public class ServiceItem : OptimizerItem
	{
		/// <summary>
		/// Start modes as they are read from the service's key.
		/// </summary>
		public static class StartMode
		{
			public const string Auto = "Auto";
			public const string AutoDelayed = "AutoDelayed";
			public const string Manual = "Manual";
			public const string ManualTriggered = "ManualTriggered";
			public const string Disabled = "Disabled";
		}

		private readonly ServiceController service;
		private readonly List<string> optimizedStartModes;
		private readonly ServiceControllerStatus optimizedStatus;

		/// <param name="optimizedStartModes">The start modes that count as optimized; Optimize writes the first.</param>
		/// <param name="optimizedStatus">The status that Optimize brings the service to.</param>
		public ServiceItem(OptimizerItemType type, ServiceController service, List<string> optimizedStartModes,
			ServiceControllerStatus optimizedStatus, BackupEngine backupEngine, IAbLog log)
			: base(type, service.ServiceName, null, backupEngine, log)
		{
			this.service = service;
			this.optimizedStartModes = optimizedStartModes;
			this.optimizedStatus = optimizedStatus;
		}

		public override bool Available => ReadStartMode() != null;

		public override bool IsOptimized => optimizedStartModes.Contains(ReadStartMode());

		protected override IEnumerable<string> RecordNames => new[] { service.ServiceName };

		protected override IEnumerable<IBackupItem> CreateRecords() =>
			new[] { new ServiceBackupItem { Name = service.ServiceName, StartMode = ReadStartMode(), Status = service.Status } };

		protected override void OptimizeCore()
		{
			// Only the first listed mode is written. For example, with Manual and Disabled listed,
			// Manual is written, although a service that is already Disabled also counts as
			// optimized.
			WriteStartMode(optimizedStartModes[0]);
			ReachStatus(optimizedStatus);
		}

		protected override void RestoreCore(IBackupItem record)
		{
			var serviceRecord = (ServiceBackupItem)record;
			WriteStartMode(serviceRecord.StartMode);
			ReachStatus(serviceRecord.Status);
		}

		private string ReadStartMode()
		{
			using (var key = ServiceHelper.OpenServiceKey(service))
			{
				// The cases match only a boxed int, that is, a DWORD value; a missing key or
				// value, or any other number or kind, falls to default and gives null.
				switch (key?.GetValue("Start"))
				{
					case 2:
						// A DelayedAutostart of 1 marks delayed start; if it is missing or holds
						// another value, the mode is Auto.
						return Equals(key.GetValue("DelayedAutostart"), 1) ? StartMode.AutoDelayed : StartMode.Auto;
					case 3:
						// Only the presence of the TriggerInfo subkey separates ManualTriggered
						// from Manual.
						using (var triggers = key.OpenSubKey("TriggerInfo"))
						{
							return triggers != null ? StartMode.ManualTriggered : StartMode.Manual;
						}
					case 4:
						return StartMode.Disabled;
					default:
						return null;
				}
			}
		}

		/// <summary>
		/// Manual and ManualTriggered write the same Start value: the triggers stay as they are.
		/// </summary>
		private void WriteStartMode(string startMode)
		{
			// Auto and AutoDelayed map to Automatic, Disabled maps to Disabled, and any other
			// mode, ManualTriggered included, maps to Manual.
			var automatic = startMode == StartMode.Auto || startMode == StartMode.AutoDelayed;
			ServiceHelper.ChangeStartMode(service, automatic ? ServiceStartMode.Automatic
				: startMode == StartMode.Disabled ? ServiceStartMode.Disabled : ServiceStartMode.Manual);

			// The Start value is written first; then the delayed flag is set for AutoDelayed or
			// removed for Auto, and every other mode leaves it as it is.
			using (var key = ServiceHelper.OpenServiceKey(service, true))
			{
				if (startMode == StartMode.AutoDelayed)
				{
					key.SetValue("DelayedAutostart", 1, RegistryValueKind.DWord);
				}
				else if (startMode == StartMode.Auto)
				{
					key.DeleteValue("DelayedAutostart", false);
				}
			}
		}

		private void ReachStatus(ServiceControllerStatus status)
		{
			if (service.Status == status)
			{
				return;
			}

			// Only Running and Stopped are acted on; any other target status, such as Paused, is
			// left alone.
			if (status == ServiceControllerStatus.Running)
			{
				service.Start();
			}
			else if (status == ServiceControllerStatus.Stopped)
			{
				service.Stop();
			}
		}
	}
}
