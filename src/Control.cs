/*
 * Builds and runs a list of tunable system items. Initialize stores the log and collects drives
 * through SmartData. When asked to, it re-enables a disabled service found under
 * Strings.Srv_SysMain, then CreateItems builds service, fsutil and registry items that all share
 * one BackupEngine. Every item except the AHCI advice goes through AddItemIfAvailable, which drops
 * unavailable items, subscribes to their change events and, when requested, queues them for
 * Optimize. Optimize and Restore set deferedItemChanges while they loop, so per-item events are
 * swallowed and one combined ItemChanged can be raised afterwards; Items and backupEngine exist
 * only after Initialize ran with initializeSettings true.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceProcess;
using System.Threading;
using AlbeLix.Helper;
using AbLog.Commons.Interfaces;
using Controller.BackupItems;
using Controller.Helpers;
using Controller.Model;
using Controller.Model.Enums;
using Controller.SmartData;
using Microsoft.Win32;
using Diagnostics = System.Diagnostics;

namespace Controller
{
	public class Control
	{
		/// <summary>
		/// Static, so each Initialize call replaces the log for every Control instance; every use
		/// here goes through ?. so a null log only silences output.
		/// </summary>
		public static IAbLog Log { get; private set; }
		/// <summary>
		/// True only while Initialize runs, from before drive collection until just before
		/// InitializationFinished is raised.
		/// </summary>
		public static bool LogInitialValues { get; private set; }

		/// <summary>
		/// Subset of Items that Optimize visits, filled by AddItemIfAvailable when toOptimize is
		/// true; for example the indexing service item lands in Items but not here.
		/// </summary>
		private readonly List<OptimizerItem> optimizeItems = new List<OptimizerItem>();
		/// <summary>
		/// While true, ItemChanged_SaveOrThrow drops change events coming from items, so a batch
		/// run does not raise one event per item.
		/// </summary>
		private bool deferedItemChanges;
		private BackupEngine backupEngine;
		/// <summary>
		/// Created in Initialize, so Stop and UpdateDrives need Initialize to have run first;
		/// cancelling it aborts drive collection.
		/// </summary>
		private CancellationTokenSource cancellationTokenSource;

		public event InitializationFinished InitializationFinished;
		public event DrivesUpdated DrivesUpdated;
		public event ItemChangedEvent ItemChanged;

		/// <summary>
		/// False when Drives is still null, which happens if drive collection failed or was
		/// cancelled before any successful run.
		/// </summary>
		public bool ExistsSSD => Drives != null && Drives.Any(n => n.IsSSD);
		/// <summary>
		/// Only available items count, so a backup of an item that is no longer available does not
		/// make this true.
		/// </summary>
		public bool BackupExists => Items != null && Items.Any(n => n.Available && n.BackupExists);
		public int NumItems => Items?.Count ?? 0;
		public int NumOptimized => Items?.Count(n => n.IsOptimized) ?? 0;

		public List<OptimizerItem> Items { get; private set; }
		public List<LogicalDisk> LogicalDisks { get; private set; }
		public List<Drive> Drives { get; private set; }

		/// <summary>
		/// Initializes the model.
		/// </summary>
		public void Initialize(IAbLog log, bool initializeSettings = false, string pathToBackupFile = null)
		{
			// A fresh source per Initialize keeps an earlier Stop from cancelling this run's drive
			// collection.
			cancellationTokenSource = new CancellationTokenSource();

			Log = log;
			LogInitialValues = true;

			Log?.Info(Strings.Status_DetermineFilesystems);
			// UpdateDrives catches its own failures and leaves Drives unchanged, so Drives can
			// still be null here, hence the ?? 0 check below.
			UpdateDrives();

			if ((Drives?.Count ?? 0) is 0)
			{
				Log?.Warn(Strings.Log_NoDriveFound);
			}
			else
			{
				Log?.Info(string.Format(Strings.Log_XDrivesFound, Drives.Count));
			}

			if (initializeSettings)
			{
				Log?.Info(Strings.Log_AnalyzeOptimizableItems);
				// One snapshot of the installed services is reused by CreateItems, so the lookup
				// below and item creation see the same list.
				var services = new List<ServiceController>(ServiceController.GetServices());

				try
				{
					var serviceSysMain = services.Find(n => n.ServiceName.Equals(Strings.Srv_SysMain));

					// The service is switched to automatic only if it exists and is disabled, and
					// started only if not already running; any failure is logged and item creation
					// still goes ahead.
					if (serviceSysMain != null &&
						ServiceStartController.IsServiceDisabled(serviceSysMain, log))
					{
						ServiceHelper.ChangeStartMode(serviceSysMain, ServiceStartMode.Automatic);
						if (serviceSysMain.Status is not ServiceControllerStatus.Running)
						{
							serviceSysMain.Start();
						}
					}
				}
				catch (Exception e)
				{
					Log?.Error(Strings.Log_SysMain_StartFailed, e);
				}

				CreateItems(pathToBackupFile, services);
			}

			// Reset before raising the event so handlers already see false.
			LogInitialValues = false;
			InitializationFinished?.Invoke();
		}

		public void Stop()
		{
			cancellationTokenSource.Cancel();
		}

		/// <summary>
		/// Creates all known items that can and should be optimized.
		/// </summary>
		private void CreateItems(string pathToBackupFile, IEnumerable<ServiceController> services)
		{
			// Items is replaced by a new empty list on every call.
			Items = [];

			// Must exist before any item is built, because each item constructor below receives
			// this shared engine.
			backupEngine = new BackupEngine(Log, pathToBackupFile);

			// Returns the prefetch container holding the service item, or null if that service was
			// missing or failed; AddRegistryItems completes it and adds it.
			var optimizerItem = AddServiceItems(services);

			AddRegistryItems(ref optimizerItem);

			var trimItem = new FsutilItem(OptimizerItemType.TrimFunction, ResourceStrings.LoadString(1240244482), backupEngine, Log, null);
			AddItemIfAvailable(trimItem, true);

			// AHCI setting is only shown as an advice
			string ahciServicePath = null;
			// Windows 8 and later use one key path and Vista up to 8 another; older versions leave
			// the path null and get no AHCI item.
			if (AlbeLix.Helper.WindowsVersionHelper.Version >= WindowsVersion.Windows8)
			{
				ahciServicePath = ResourceStrings.LoadString(1240244983);
			}
			else if (AlbeLix.Helper.WindowsVersionHelper.Version >= WindowsVersion.WindowsVista)
			{
				ahciServicePath = ResourceStrings.LoadString(1240244906);
			}

			if (ahciServicePath != null)
			{
				var ahciKey = new RegKey(Registry.LocalMachine, ahciServicePath,
					ResourceStrings.LoadString(1240244934), RegistryValueKind.DWord, ResourceStrings.LoadString(1240244922),
					new List<object> { ResourceStrings.LoadString(1240244922) },
					new List<object> { ResourceStrings.LoadString(1240244914) }, false, false, false, Log);

				var ahciItem = new RegistryItem(OptimizerItemType.AhciSetting, ResourceStrings.LoadString(1240244859),
					ahciKey, backupEngine, Log, null, null);

				// Added straight to Items instead of through AddItemIfAvailable, so it is not
				// subscribed to change events and not in optimizeItems; Optimize never touches it,
				// while Restore and Backup still do.
				if (ahciItem.Available)
				{
					ahciItem.AdviceOnly = true;
					ahciItem.ShowTutorial = true;
					Items.Add(ahciItem);
				}
			}
		}

		/// <summary>
		/// Each service lookup has its own try block, so an exception for one service is logged and
		/// the remaining services are still processed.
		/// </summary>
		private OptimizerItemContainer AddServiceItems(IEnumerable<ServiceController> services)
		{
			OptimizerItemContainer optimizerItem = null;
			try
			{
				var serviceIndexing = services.FirstOrDefault(n => n.ServiceName.Equals(Strings.Srv_WSearch));
				if (serviceIndexing != null)
				{
					var newServiceItem = new ServiceItem(OptimizerItemType.Indexing,
						serviceIndexing, new List<string> { ServiceItem.StartMode.Manual,
															ServiceItem.StartMode.Disabled },
						ServiceControllerStatus.Stopped, backupEngine, Log);

					// Listed but not queued for Optimize; ShowIndexOption is set only when the
					// item was actually added.
					if (AddItemIfAvailable(newServiceItem, false)) 
						newServiceItem.ShowIndexOption = true;
				}
			}
			catch (Exception e)
			{
				Log?.Error(e);
			}

			//***** Drive Optimization Service
			try
			{
				var serviceDefragManager = services.FirstOrDefault(n => n.ServiceName.Equals(Strings.Srv_Defragsvc));
				if (serviceDefragManager != null)
				{
					// Target state depends on the version: Windows 8 and later expect the service
					// running with a manual-triggered, automatic or delayed-automatic start, older
					// versions expect it stopped with a disabled or manual start.
					var newServiceItem = AlbeLix.Helper.WindowsVersionHelper.Version >= WindowsVersion.Windows8
						? new ServiceItem(OptimizerItemType.DriveOptimization, serviceDefragManager,
							new List<string> { ServiceItem.StartMode.ManualTriggered,
											   ServiceItem.StartMode.Auto,
											   ServiceItem.StartMode.AutoDelayed },
							ServiceControllerStatus.Running, backupEngine, Log)
						: new ServiceItem(OptimizerItemType.DriveOptimization, serviceDefragManager,
							new List<string> { ServiceItem.StartMode.Disabled,
											   ServiceItem.StartMode.Manual },
							ServiceControllerStatus.Stopped, backupEngine, Log);

					AddItemIfAvailable(newServiceItem, true);
				}
			}
			catch (Exception e)
			{
				Log?.Error(e);
			}

			//***** Superfetch Service
			try
			{
				// This service item is not added on its own; it is wrapped in a container that is
				// returned and only reaches Items through AddRegistryItems.
				var serviceSysMain = services.FirstOrDefault(n => n.ServiceName.Equals(ResourceStrings.LoadString(1240244725)));
				if (serviceSysMain != null)
				{
					var newServiceItem = new ServiceItem(OptimizerItemType.Prefetch, serviceSysMain,
						new List<string> { ServiceItem.StartMode.Disabled,
										   ServiceItem.StartMode.Manual },
						ServiceControllerStatus.Stopped, backupEngine, Log);

					var listOfServices = new List<OptimizerItem> { newServiceItem };
					optimizerItem = new OptimizerItemContainer(OptimizerItemType.Prefetch, Strings.Item_Prefetching_Name, listOfServices, Log, null);
				}
			}
			catch (Exception e)
			{
				Log?.Error(e);
			}

			return optimizerItem;
		}

		private void AddRegistryItems(ref OptimizerItemContainer optimizerItem)
		{
			string Text(int id) => ResourceStrings.LoadString(id);

			// The build threshold picks between two value sets for the timestamp key and decides
			// whether the user tracking item is created.
			var supported = AlbeLix.Helper.WindowsVersionHelper.GetClientOsInfo().BuildNumber >= 17134 /*1803*/;

			// Timestamps
			var timestampKey = supported
				? new RegKey(Registry.LocalMachine, Text(1240244826), Text(1240244776), RegistryValueKind.DWord,
					Text(1240244738), new List<object> { Text(1240245235) }, new List<object> { Text(1240244738) },
					true, false, true, Log)
				: new RegKey(Registry.LocalMachine, Text(1240244826), Text(1240244776), RegistryValueKind.DWord,
					Text(1240244746), new List<object> { Text(1240244922) }, new List<object> { Text(1240244746) },
					true, false, true, Log);
			// When supported a separate description key is used; otherwise the name key is passed
			// as the description too.
			AddRegistryItem(OptimizerItemType.Timestamp, Text(1240245216), timestampKey, null,
				supported ? Text(1240245199) : Text(1240245216));

			// Hibernation
			var hibernateKeys = new[]
			{
				new RegKey(Registry.LocalMachine, Text(1240245163), Text(1240245118), RegistryValueKind.DWord,
					Text(1240244922), new List<object> { Text(1240244746) }, new List<object> { Text(1240244922) },
					true, false, true, Log),
				new RegKey(Registry.LocalMachine, Text(1240245163), Text(1240245095), RegistryValueKind.DWord,
					Text(1240244922), new List<object> { Text(1240244746) }, new List<object> { Text(1240244922) },
					true, false, true, Log)
			};
			// Passing a fallback makes the item show it; the fallback runs two fsutil commands and
			// logs rather than rethrows any failure.
			AddRegistryItem(OptimizerItemType.Hibernate, Text(1240245061), hibernateKeys,
				() =>
				{
					try
					{
						RunFsutil(Text(1240244715));
						RunFsutil(Text(1240244694));
					}
					catch (Exception e)
					{
						Log?.Error(Strings.Log_FailedToWriteDefragContainer, e);
					}
				});

			// Fast boot
			var fastbootKey = new RegKey(Registry.LocalMachine, Text(1240245163), Text(1240245045), RegistryValueKind.DWord,
				Text(1240244922), new List<object> { Text(1240244746) }, new List<object> { Text(1240244922) },
				true, false, true, Log);
			AddRegistryItem(OptimizerItemType.Fastboot, Text(1240245026), fastbootKey);

			// Thumbnail cache
			var thumbnailKeys = new List<RegKey>
			{
				new RegKey(Registry.CurrentUser, Text(1240245011), Text(1240245453), RegistryValueKind.DWord,
					Text(1240244922), new List<object> { Text(1240244746) }, new List<object> { Text(1240244922) },
					true, false, false, Log),
				new RegKey(Registry.CurrentUser, Text(1240245011), Text(1240245434), RegistryValueKind.DWord,
					Text(1240244922), new List<object> { Text(1240244746) }, new List<object> { Text(1240244922) },
					true, false, false, Log),
				new RegKey(Registry.CurrentUser, Text(1240245406), Text(1240245453), RegistryValueKind.DWord,
					Text(1240244922), new List<object> { Text(1240244746) }, new List<object> { Text(1240244922) },
					true, false, false, Log),
				new RegKey(Registry.CurrentUser, Text(1240245406), Text(1240245434), RegistryValueKind.DWord,
					Text(1240244922), new List<object> { Text(1240244746) }, new List<object> { Text(1240244922) },
					true, false, false, Log),
				new RegKey(Registry.CurrentUser, Text(1240245336), Text(1240245285), RegistryValueKind.DWord,
					Text(1240244922), new List<object> { Text(1240244746) }, new List<object> { Text(1240244922) },
					true, false, false, Log),
				new RegKey(Registry.LocalMachine, Text(1240245251), Text(1240245453), RegistryValueKind.DWord,
					Text(1240244922), new List<object> { Text(1240244746) }, new List<object> { Text(1240244922) },
					true, false, false, Log),
				new RegKey(Registry.LocalMachine, Text(1240245251), Text(1240245434), RegistryValueKind.DWord,
					Text(1240244922), new List<object> { Text(1240244746) }, new List<object> { Text(1240244922) },
					true, false, false, Log)
			};
			AddRegistryItem(OptimizerItemType.ThumbnailCache, Text(1240245693), thumbnailKeys);

			// Kernel swapping
			var kernelSwappingKey = new RegKey(Registry.LocalMachine, Text(1240245672), Text(1240245603), RegistryValueKind.DWord,
				Text(1240244746), new List<object> { Text(1240244922) }, new List<object> { Text(1240244746) },
				true, false, true, Log);
			AddRegistryItem(OptimizerItemType.KernelSwapping, Text(1240245574), kernelSwappingKey);

			// Prefetch
			var prefetchKeys = new List<RegKey>
			{
				new RegKey(Registry.LocalMachine, Text(1240245559), Text(1240245979), RegistryValueKind.DWord,
					Text(1240244922), new List<object> { Text(1240244746), Text(1240245952), Text(1240244914) },
					new List<object> { Text(1240244922) }, false, false, false, Log),
				new RegKey(Registry.LocalMachine, Text(1240245559), Text(1240245944), RegistryValueKind.DWord,
					Text(1240244922), new List<object> { Text(1240244746), Text(1240245952), Text(1240244914) },
					new List<object> { Text(1240244922) }, false, false, false, Log)
			};
			// deferAdd keeps this item out of Items on its own, because it is added below as part
			// of the prefetch container.
			var registryItem = AddRegistryItem(OptimizerItemType.Prefetch, Strings.Item_Prefetching_Name, prefetchKeys, null, null, true, true);

			// If no service container came back, a new container is built from the registry item's
			// name and description, starting with a null item list.
			optimizerItem ??= new OptimizerItemContainer(OptimizerItemType.Prefetch, registryItem.NameKey,
														null, Log, registryItem.DescriptionKey);

			optimizerItem.AddItem(registryItem);
			// Added with the default toOptimize true; availability is judged on the container, not
			// on its parts.
			AddItemIfAvailable(optimizerItem);

			// Boot defrag
			var bootDefragKey = new RegKey(Registry.LocalMachine, Text(1240245921), Text(1240245874), RegistryValueKind.String,
				Text(1240245857), new List<object> { Text(1240245849) }, new List<object> { Text(1240245857) },
				true, true, false, Log);
			AddRegistryItem(OptimizerItemType.BootDefrag, Text(1240245841), bootDefragKey);

			// Event logging
			var eventLoggingKeys = new List<RegKey>
			{
				new RegKey(Registry.LocalMachine, Text(1240245824), Text(1240245788), RegistryValueKind.DWord,
					Text(1240244922), new List<object> { Text(1240244746) }, new List<object> { Text(1240244922) },
					false, false, false, Log),
				new RegKey(Registry.LocalMachine, Text(1240245824), Text(1240245769), RegistryValueKind.String,
					Text(1240244922), new List<object> { Text(1240244746) }, new List<object> { Text(1240244922) },
					false, false, false, Log)
			};
			AddRegistryItem(OptimizerItemType.EventLogging, Text(1240246271), eventLoggingKeys);

			// User tracking
			if (!supported)
			{
				var userTrackingKey = new RegKey(Registry.CurrentUser, Text(1240245011), Text(1240246248), RegistryValueKind.DWord,
					Text(1240244746), new List<object> { Text(1240244922) }, new List<object> { Text(1240244746) },
					true, false, false, Log);
				AddRegistryItem(OptimizerItemType.UserTracking, Text(1240246248), userTrackingKey);
			}

			// System restore
			if (AlbeLix.Helper.WindowsVersionHelper.Version == WindowsVersion.WindowsXP)
			{
				var systemRestoreKeys = new List<RegKey>
				{
					new RegKey(Registry.LocalMachine, Text(1240246224), Text(1240246163), RegistryValueKind.DWord,
						Text(1240244746), new List<object> { Text(1240244922) }, new List<object> { Text(1240244746) },
						true, false, true, Log),
					new RegKey(Registry.LocalMachine, Text(1240246147), Text(1240244934), RegistryValueKind.DWord,
						Text(1240246100), new List<object> { Text(1240244922) }, new List<object> { Text(1240246100) },
						true, false, false, Log)
				};
				// toOptimize false lists the item but keeps it out of Optimize.
				AddRegistryItem(OptimizerItemType.SystemRestore, Text(1240246092), systemRestoreKeys, null, null, false);
			}

			// Short name creation
			var shortNameKey = new RegKey(Registry.LocalMachine, Text(1240246072), Text(1240246026), RegistryValueKind.DWord,
				Text(1240244746), new List<object> { Text(1240244922), Text(1240245952), Text(1240244914) },
				new List<object> { Text(1240244746) }, true, false, true, Log);
			AddRegistryItem(OptimizerItemType.ShortNameCreation, Text(1240246503), shortNameKey);
		}

		/// <summary>
		/// Single-key overload; it adds the item immediately and returns nothing.
		/// </summary>
		public void AddRegistryItem(OptimizerItemType itemType, string nameKey, RegKey key, Action fallbackSolution = null, string descriptionKey = null, bool toOptimize = true)
		{
			var item = new RegistryItem(itemType, nameKey, key, backupEngine, Log, fallbackSolution, descriptionKey);

			if (fallbackSolution != null)
				item.ShowFallbackSolution = true;

			AddItemIfAvailable(item, toOptimize);
		}

		/// <summary>
		/// List overload; keys are copied into a list, and deferAdd returns the item without adding
		/// it so the caller can place it elsewhere, as the prefetch container does.
		/// </summary>
		public RegistryItem AddRegistryItem(OptimizerItemType itemType, string nameKey, IEnumerable<RegKey> keys, Action fallbackSolution = null, string descriptionKey = null, bool toOptimize = true, bool deferAdd = false)
		{
			var item = new RegistryItem(itemType, nameKey, keys.ToList(), backupEngine, Log, fallbackSolution, descriptionKey);

			if (fallbackSolution != null)
				item.ShowFallbackSolution = true;

			if (!deferAdd)
			{
				AddItemIfAvailable(item, toOptimize);
			}

			return item;
		}

		/// <summary>
		/// Returns whether the item was added. Only available items are subscribed and stored, and
		/// toOptimize decides whether Optimize will also visit them.
		/// </summary>
		public bool AddItemIfAvailable(OptimizerItem item, bool toOptimize = true)
		{
			if (!item.Available)
				return false;

			item.ItemChanged += ItemChanged_SaveOrThrow;
			Items.Add(item);

			if (toOptimize)
			{
				optimizeItems.Add(item);
			}

			return true;
		}

		/// <summary>
		/// Updates the drives list
		/// </summary>
		public void UpdateDrives()
		{
			try
			{
				// On cancellation or error Drives keeps its previous value; DrivesUpdated is
				// raised in every case through finally.
				Drives = SmartData.Smart.CollectDrives(cancellationTokenSource.Token);
			}
			catch (OperationCanceledException)
			{
				// ignored
			}
			catch (Exception e)
			{
				Log?.Error(Strings.Error_DriveList, e);
			}
			finally
			{
				DrivesUpdated?.Invoke();
			}
		}

		/// <summary>
		/// Optimizes the System
		/// Throws OnItemChanged event at the end of optimizing process.
		/// </summary>
		public IBackupItem Optimize(bool throwEvent)
		{
			// Every path returns null; optimizeItems is created with the instance, so in practice
			// only the empty check applies.
			if (optimizeItems == null || optimizeItems.Count <= 0) return null;

			deferedItemChanges = true;

			foreach (var item in optimizeItems)
			{
				// Items already optimized are skipped, so repeated calls only act on items that
				// are not yet optimized.
				if (!item.IsOptimized)
				{
					item.Optimize(true);
				}
			}

			deferedItemChanges = false;

			// One summary event with state true and a null property name replaces the per-item
			// events swallowed during the loop.
			if (throwEvent) OnItemChanged();

			return null;
		}

		/// <summary>
		/// Restores the backedup values.
		/// Throws OnItemChanged event at the end of optimizing process.
		/// </summary>
		public bool Restore(bool throwEvent)
		{
			// With nothing to restore the call reports success.
			if (Items == null || Items.Count <= 0) return true;

			deferedItemChanges = true;

			var retVal = true;

			// Unlike Optimize, this walks all of Items, including the advice-only and non-queued
			// items; one failed restore sets the result to false but the loop keeps going.
			foreach (var item in Items)
			{
				if (item.BackupExists)
				{
					if (!item.Restore(true))
					{
						retVal = false;
					}
				}
			}

			deferedItemChanges = false;

			if (throwEvent) OnItemChanged();

			return retVal;
		}

		public void Backup()
		{
			// Walks every item without a null check, so CreateItems must have run first.
			foreach (var item in Items)
			{
				item.Backup();
			}
		}

		/// <summary>
		/// Runs fsutil hidden, with the command prefix from Strings followed directly by the
		/// arguments, and blocks until the process exits; the exit code is not checked.
		/// </summary>
		private static void RunFsutil(string arguments)
		{
			using var process = new Diagnostics.Process
			{
				StartInfo =
				{
					FileName = Strings.Fsutil_Caption,
					Arguments = Strings.Fsutil_CommandName + arguments,
					UseShellExecute = false,
					CreateNoWindow = true,
					WindowStyle = Diagnostics.ProcessWindowStyle.Hidden
				}
			};

			process.Start();
			process.WaitForExit();
		}

		/// <summary>
		/// Subscribed to every item added through AddItemIfAvailable; events are forwarded only
		/// outside a batch Optimize or Restore.
		/// </summary>
		private void ItemChanged_SaveOrThrow(bool state, string propertyName)
		{
			if (!deferedItemChanges)
			{
				OnItemChanged(state, propertyName);
			}
		}

		/// <summary>
		/// The defaults are the values used for the summary event raised after a batch.
		/// </summary>
		private void OnItemChanged(bool state = true, string propertyName = null)
		{
			ItemChanged?.Invoke(state, propertyName);
		}
	}
}
