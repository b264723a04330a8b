/*
 * Optimizes one or more RegKey values as one item. The item is available and optimized only when
 * every value is, and it keeps one backup record for each value under that value's BackupName.
 * OptimizeCore writes only the values that are not yet optimized and runs the fallback action once
 * if any write fails. RestoreCore writes each record back through RegKey.Restore.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AbLog.Commons.Interfaces;
using Controller.BackupItems;
using Controller.Model.Enums;

namespace Controller.Model
{
	/// <summary>
	/// One or more registry values optimized together.
	/// </summary>
	public class RegistryItem : OptimizerItem
	{
		private readonly List<RegKey> keys;
		private readonly Action fallbackSolution;

		public RegistryItem(OptimizerItemType type, string nameKey, RegKey key, BackupEngine backupEngine, IAbLog log,
			Action fallbackSolution, string descriptionKey)
			: this(type, nameKey, new List<RegKey> { key }, backupEngine, log, fallbackSolution, descriptionKey)
		{
		}

		/// <param name="fallbackSolution">What Optimize runs when the values cannot be written.</param>
		public RegistryItem(OptimizerItemType type, string nameKey, List<RegKey> keys, BackupEngine backupEngine, IAbLog log,
			Action fallbackSolution, string descriptionKey)
			: base(type, nameKey, descriptionKey, backupEngine, log)
		{
			this.keys = keys;
			this.fallbackSolution = fallbackSolution;
		}

		public override bool Available => keys.All(n => n.Available);

		public override bool IsOptimized => keys.All(n => n.IsOptimized);

		protected override IEnumerable<string> RecordNames => keys.Select(n => n.BackupName);

		protected override IEnumerable<IBackupItem> CreateRecords() => keys.Select(n => n.CreateRecord());

		protected override void OptimizeCore()
		{
			// Count calls Optimize for each value that is not optimized and counts the false
			// results. For example, with three values, one already optimized and one failing to
			// write, failed is 1.
			var failed = keys.Where(n => !n.IsOptimized).Count(n => !n.Optimize());
			if (failed > 0 && fallbackSolution != null)
			{
				Log?.Info($"{NameKey}: {failed} values could not be written, the fallback runs.");
				fallbackSolution();
			}
		}

		protected override void RestoreCore(IBackupItem record) => RegKey.Restore((RegistryBackupItem)record);
	}
}
