using System;
using System.Collections.Generic;
using System.Linq;
using AbLog.Commons.Interfaces;
using Controller.BackupItems;
using Controller.Model.Enums;

namespace Controller.Model
{
	/// <summary>
	/// A setting of the system that can be optimized, and whose state before is kept as records in
	/// the backup file until it is restored.
	/// </summary>
	public abstract class OptimizerItem
	{
		protected OptimizerItem(OptimizerItemType type, string nameKey, string descriptionKey, BackupEngine backupEngine, IAbLog log)
		{
			Type = type;
			NameKey = nameKey;
			DescriptionKey = descriptionKey;
			BackupEngine = backupEngine;
			Log = log;
		}

		public event ItemChangedEvent ItemChanged;

		protected BackupEngine BackupEngine { get; }
		protected IAbLog Log { get; }

		public OptimizerItemType Type { get; }
		public string NameKey { get; }
		public string DescriptionKey { get; }

		#region Hints for a UI

		/// <summary>
		/// The item is only shown as an advice: it is never backed up, optimized or restored.
		/// </summary>
		public bool AdviceOnly { get; set; }

		public bool ShowTutorial { get; set; }
		public bool ShowIndexOption { get; set; }
		public bool ShowFallbackSolution { get; set; }

		#endregion

		public abstract bool Available { get; }
		public abstract bool IsOptimized { get; }

		/// <summary>
		/// Whether the backup file holds a record of the item.
		/// </summary>
		public virtual bool BackupExists => !AdviceOnly && RecordNames.Any(n => BackupEngine.GetBackupItem(n) != null);

		/// <summary>
		/// Replaces the item's records with its current state.
		/// </summary>
		public virtual void Backup()
		{
			if (AdviceOnly)
			{
				return;
			}

			foreach (var record in CreateRecords())
			{
				BackupEngine.DeleteBackup(record.Name);
				BackupEngine.Backup(record);
			}
		}

		/// <summary>
		/// Records the state first when the item has no record, then writes the optimized state.
		/// </summary>
		public virtual void Optimize(bool throwEvent)
		{
			if (AdviceOnly)
			{
				return;
			}

			try
			{
				if (!BackupExists)
				{
					Backup();
				}

				OptimizeCore();
			}
			catch (Exception e)
			{
				Log?.Error($"Optimizing {NameKey} failed.", e);
			}

			if (throwEvent)
			{
				OnItemChanged(IsOptimized, nameof(IsOptimized));
			}
		}

		/// <summary>
		/// Writes the recorded state back and drops each record that was written.
		/// </summary>
		/// <returns>Whether every record was written back.</returns>
		public virtual bool Restore(bool throwEvent)
		{
			if (AdviceOnly)
			{
				return false;
			}

			var restored = true;
			foreach (var name in RecordNames)
			{
				var record = BackupEngine.GetBackupItem(name);
				if (record == null)
				{
					continue;
				}

				try
				{
					RestoreCore(record);
					BackupEngine.DeleteBackup(name);
				}
				catch (Exception e)
				{
					Log?.Error($"Restoring {name} failed.", e);
					restored = false;
				}
			}

			if (throwEvent)
			{
				OnItemChanged(IsOptimized, nameof(IsOptimized));
			}

			return restored;
		}

		protected void OnItemChanged(bool state, string propertyName) => ItemChanged?.Invoke(state, propertyName);

		#region What each kind of item does

		/// <summary>
		/// The names of the item's records; each is the item's own.
		/// </summary>
		protected virtual IEnumerable<string> RecordNames => Enumerable.Empty<string>();

		protected virtual IEnumerable<IBackupItem> CreateRecords() => Enumerable.Empty<IBackupItem>();

		protected virtual void OptimizeCore()
		{
		}

		/// <summary>
		/// Writes a record's state back; throws when that fails.
		/// </summary>
		protected virtual void RestoreCore(IBackupItem record)
		{
		}

		#endregion
	}
}
