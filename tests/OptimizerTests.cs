/*
 * Checks the optimizer items that Control builds from a prepared registry and service list, with a
 * backup file for each test. It covers which items are built, what Optimize writes and records,
 * and what Restore puts back and drops. It also checks how Backup replaces records, how start
 * modes are named from the service key, and how the advice-only flag and a registry item's
 * fallback behave.
 */
using System.Collections.Generic;
using System.Linq;
using System.ServiceProcess;
using Controller.BackupItems;
using Controller.Model;
using Controller.Model.Enums;
using Microsoft.Win32;
using Xunit;
using static Controller.Tests.TestMachine;

namespace Controller.Tests
{
	public class OptimizerTests
	{
		private const string KernelSwappingKey = "1240245672";
		private const string KernelSwappingValue = "1240245603";
		/// <summary>
		/// The record name has the shape of RegKey.BackupName: hive name, key and value joined by
		/// backslashes.
		/// </summary>
		private const string KernelSwappingRecord = @"HKEY_LOCAL_MACHINE\1240245672\1240245603";
		private const string BootDefragKey = "1240245921";
		private const string BootDefragValue = "1240245874";
		private const string AhciKey = "1240244983";
		private const string AhciValue = "1240244934";
		private const string Prefetch = "1240244725";

		/// <summary>
		/// xUnit runs each test on a new instance, so every test gets its own backup file.
		/// </summary>
		private readonly string backupFile = NewFile("backup.zip");

		/// <summary>
		/// A machine whose registry allows the service items, kernel swapping, boot defrag (its key may
		/// be missing), TRIM and the AHCI advice; all of them not optimized.
		/// </summary>
		private Control Initialized()
		{
			Use(InstalledService("WSearch"), InstalledService("defragsvc"), InstalledService("SysMain"), InstalledService(Prefetch));
			// Start values are 2 automatic, 3 manual and 4 disabled. The later start-mode names
			// come from WSearch's DelayedAutostart value and defragsvc's TriggerInfo subkey.
			Set(Services + "WSearch", "Start", 2);
			Set(Services + "WSearch", "DelayedAutostart", 1);
			Set(Services + "defragsvc", "Start", 4);
			Set(Services + @"defragsvc\TriggerInfo\0", "Type", 1);
			Set(Services + "SysMain", "Start", 4);
			Set(Services + Prefetch, "Start", 2);
			Set(FileSystem, "DisableDeleteNotify", 1);
			Set(KernelSwappingKey, KernelSwappingValue, 1240244922);
			Set(AhciKey, AhciValue, 1240244922);
			// Statuses are set explicitly because ServiceController keeps them in static memory
			// for the whole process. On first listing it marks only automatic services as Running.
			Service("WSearch").Start();
			Service("defragsvc").Stop();
			Service("SysMain").Stop();
			Service(Prefetch).Start();

			var control = new Control();
			// Unlike the drive tests, this Initialize call builds Items and keeps its records in
			// backupFile.
			control.Initialize(new ListLog(), true, backupFile);
			return control;
		}

		private static OptimizerItem Item(Control control, OptimizerItemType type) => control.Items.Single(n => n.Type == type);

		/// <summary>
		/// Reads through a fresh BackupEngine so each check sees what is in the file.
		/// </summary>
		private T Record<T>(string name) where T : IBackupItem => (T)new BackupEngine(null, backupFile).GetBackupItem(name);

		[Fact]
		public void Initialize_WithSettings_BuildsTheItemsTheRegistryAllowsAndTurnsSysMainOn()
		{
			var control = Initialized();

			Assert.Equal(new List<OptimizerItemType>
			{
				OptimizerItemType.Indexing, OptimizerItemType.DriveOptimization, OptimizerItemType.KernelSwapping,
				OptimizerItemType.Prefetch, OptimizerItemType.BootDefrag, OptimizerItemType.TrimFunction, OptimizerItemType.AhciSetting
			}, control.Items.Select(n => n.Type).ToList());
			// SysMain was disabled and stopped, and Initialize leaves it automatic and running.
			Assert.Equal(2, Get(Services + "SysMain", "Start"));
			Assert.Equal(ServiceControllerStatus.Running, Service("SysMain").Status);
			// Seven items, none optimized, and no record exists before anything is optimized.
			Assert.Equal((7, 0, false), (control.NumItems, control.NumOptimized, control.BackupExists));
		}

		[Fact]
		public void Optimize_WritesTheOptimizedStatesAndRecordsTheOldOnes()
		{
			var control = Initialized();
			var changes = 0;
			control.ItemChanged += (state, propertyName) => changes++;

			control.Optimize(true);

			Assert.Equal(1240244746, Get(KernelSwappingKey, KernelSwappingValue));
			Assert.Equal("1240245857", Get(BootDefragKey, BootDefragValue));
			Assert.Equal((3, ServiceControllerStatus.Running), (Get(Services + "defragsvc", "Start"), Service("defragsvc").Status));
			Assert.Equal((4, ServiceControllerStatus.Stopped), (Get(Services + Prefetch, "Start"), Service(Prefetch).Status));
			// WSearch keeps Start 2 after Optimize.
			Assert.Equal(2, Get(Services + "WSearch", "Start"));
			Assert.True(Item(control, OptimizerItemType.TrimFunction).IsOptimized);
			// Five items read as optimized afterwards, and ItemChanged was raised once through
			// Control.
			Assert.Equal((5, 1), (control.NumOptimized, changes));

			// Records hold the states from before Optimize: the registry value as an invariant
			// string, defragsvc as Disabled and Stopped, Prefetch as Auto, and the fsutil setting
			// 1.
			Assert.Equal("1240244922", Record<RegistryBackupItem>(KernelSwappingRecord).Value);
			Assert.Equal(("Disabled", ServiceControllerStatus.Stopped),
				(Record<ServiceBackupItem>("defragsvc").StartMode, Record<ServiceBackupItem>("defragsvc").Status));
			Assert.Equal("Auto", Record<ServiceBackupItem>(Prefetch).StartMode);
			Assert.Equal("1", Record<FsutilBackupItem>("DisableDeleteNotify").Value);
		}

		[Fact]
		public void Restore_PutsTheRecordedStatesBackAndDropsTheRecords()
		{
			var control = Initialized();
			control.Optimize(false);

			Assert.True(control.Restore(false));

			Assert.Equal(1240244922, Get(KernelSwappingKey, KernelSwappingValue));
			// Boot defrag's value was missing before Optimize, so its record holds null and
			// RegKey.Restore deletes the value again.
			Assert.Null(Get(BootDefragKey, BootDefragValue));
			Assert.Equal((4, ServiceControllerStatus.Stopped), (Get(Services + "defragsvc", "Start"), Service("defragsvc").Status));
			Assert.Equal((2, ServiceControllerStatus.Running), (Get(Services + Prefetch, "Start"), Service(Prefetch).Status));
			// Restoring the Prefetch service to Auto leaves no DelayedAutostart value behind.
			Assert.Null(Get(Services + Prefetch, "DelayedAutostart"));
			Assert.False(Item(control, OptimizerItemType.TrimFunction).IsOptimized);
			// Each record is deleted once written back, so BackupExists turns false.
			Assert.Equal((0, false), (control.NumOptimized, control.BackupExists));
			Assert.Null(Record<ServiceBackupItem>("defragsvc"));
		}

		[Fact]
		public void Backup_RecordsTheCurrentStatesInPlaceOfTheOldRecords()
		{
			var control = Initialized();
			control.Backup();
			Set(KernelSwappingKey, KernelSwappingValue, 1240244746);

			// Backup deletes each record before adding it, so the second call records the changed
			// value 1240244746.
			control.Backup();

			Assert.Equal("1240244746", Record<RegistryBackupItem>(KernelSwappingRecord).Value);
			// A missing value is still recorded, with Value null.
			Assert.Null(Record<RegistryBackupItem>($@"HKEY_LOCAL_MACHINE\{BootDefragKey}\{BootDefragValue}").Value);
			Assert.Equal(("AutoDelayed", ServiceControllerStatus.Running),
				(Record<ServiceBackupItem>("WSearch").StartMode, Record<ServiceBackupItem>("WSearch").Status));
			Assert.Equal("1", Record<FsutilBackupItem>("DisableDeleteNotify").Value);
			// Backup only records and leaves WSearch's Start at 2.
			Assert.Equal(2, Get(Services + "WSearch", "Start"));
		}

		[Fact]
		public void ServiceStartModes_ReadTheDelayAndTheTriggersOfTheServiceKey()
		{
			var control = Initialized();
			// With Start 3 and the TriggerInfo subkey, defragsvc is named ManualTriggered, and the
			// drive optimization item counts as optimized.
			Set(Services + "defragsvc", "Start", 3);

			control.Backup();

			Assert.Equal("AutoDelayed", Record<ServiceBackupItem>("WSearch").StartMode);
			Assert.Equal("ManualTriggered", Record<ServiceBackupItem>("defragsvc").StartMode);
			Assert.True(Item(control, OptimizerItemType.DriveOptimization).IsOptimized);
		}

		[Fact]
		public void Optimize_Again_KeepsTheFirstRecord()
		{
			var item = Item(Initialized(), OptimizerItemType.KernelSwapping);

			item.Optimize(false);
			// The second Optimize finds a record and does not back up again, so the record keeps
			// the value from before the first call.
			item.Optimize(false);

			Assert.Equal("1240244922", Record<RegistryBackupItem>(KernelSwappingRecord).Value);
		}

		[Fact]
		public void AdviceOnlyItem_IsNeverBackedUpOptimizedOrRestored()
		{
			var control = Initialized();
			var ahci = Item(control, OptimizerItemType.AhciSetting);

			// Neither Control's Optimize nor the item's own calls change the AHCI value or create
			// a record, and Restore returns false at once.
			control.Optimize(false);
			ahci.Backup();
			ahci.Optimize(false);

			Assert.True(ahci.AdviceOnly);
			Assert.Equal(1240244922, Get(AhciKey, AhciValue));
			Assert.False(ahci.BackupExists);
			Assert.False(ahci.Restore(false));
		}

		[Fact]
		public void RegistryItem_RunsItsFallbackOnlyWhenAValueCannotBeWritten()
		{
			Use();
			Set("1240245163", "1240245118", 1240244746);
			var fallbacks = 0;
			// valueMayBeMissing is true and keyMayBeMissing is false, so RegKey.Optimize needs the
			// key to exist but not the value.
			var key = new RegKey(Registry.LocalMachine, "1240245163", "1240245118", RegistryValueKind.DWord, "1240244922",
				new List<object> { "1240244746" }, new List<object> { "1240244922" }, true, false, true, null);
			var item = new RegistryItem(OptimizerItemType.Hibernate, "Hibernate", key, new BackupEngine(null, backupFile), null,
				() => fallbacks++, null);

			item.Optimize(false);
			// The write succeeds, so the fallback has not run.
			Assert.Equal((true, 0), (item.IsOptimized, fallbacks));

			// With the key gone, RegKey.Optimize opens nothing and returns false, and the fallback
			// runs once.
			Registry.LocalMachine.DeleteSubKeyTree("1240245163");
			item.Optimize(false);
			Assert.Equal(1, fallbacks);
		}
	}
}
