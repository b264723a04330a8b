using System;
using System.Xml.Serialization;

namespace Controller.BackupItems {
	/// <summary>
	///     Base class for all backup items.
	/// </summary>
	[Serializable, XmlInclude(typeof(RegistryBackupItem)), XmlInclude(typeof(FsutilBackupItem)), XmlInclude(typeof(ServiceBackupItem))]
	public abstract class IBackupItem {
		protected IBackupItem() {}

		/// <summary>
		///     The name of the backup item.
		/// </summary>
		public string Name { get; set; }
	}
}
