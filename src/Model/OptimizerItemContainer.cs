/*
 * Shows several items as one entry and hands each operation to them. Available, IsOptimized,
 * Backup and Optimize look only at items that report Available, while BackupExists and Restore
 * look at every item. The container passes null as its own backup engine and overrides each of
 * these operations, so the base class's record handling is not used for it. Each added item's
 * ItemChanged is passed on as the container's own event.
 */
using System.Collections.Generic;
using System.Linq;
using AbLog.Commons.Interfaces;
using Controller.Model.Enums;

namespace Controller.Model
{
	/// <summary>
	/// Items of one type shown as one: it optimizes, backs up and restores the items in it.
	/// </summary>
	public class OptimizerItemContainer : OptimizerItem
	{
		public OptimizerItemContainer(OptimizerItemType type, string nameKey, List<OptimizerItem> items, IAbLog log, string descriptionKey)
			: base(type, nameKey, descriptionKey, null, log)
		{
			items?.ForEach(AddItem);
		}

		public List<OptimizerItem> Items { get; } = new List<OptimizerItem>();

		private IEnumerable<OptimizerItem> AvailableItems => Items.Where(n => n.Available);

		public override bool Available => AvailableItems.Any();

		/// <summary>
		/// With no available items, All gives true.
		/// </summary>
		public override bool IsOptimized => AvailableItems.All(n => n.IsOptimized);

		public override bool BackupExists => Items.Any(n => n.BackupExists);

		public void AddItem(OptimizerItem item)
		{
			Items.Add(item);
			item.ItemChanged += OnItemChanged;
		}

		public override void Backup()
		{
			foreach (var item in AvailableItems)
			{
				item.Backup();
			}
		}

		public override void Optimize(bool throwEvent)
		{
			// ToList fixes the selection before any item is changed.
			foreach (var item in AvailableItems.Where(n => !n.IsOptimized).ToList())
			{
				item.Optimize(throwEvent);
			}
		}

		public override bool Restore(bool throwEvent)
		{
			var restored = true;
			foreach (var item in Items.Where(n => n.BackupExists).ToList())
			{
				restored &= item.Restore(throwEvent);
			}

			return restored;
		}
	}
}
