/*
 * Abstract base for backup records, identified by Name. The XmlInclude attributes let
 * XmlSerializer write and read the listed derived record types through this base type.
 */
using Microsoft.Win32;
using System;
using System.ServiceProcess;
using System.Xml.Serialization;

namespace Controller.BackupItems
{
    /// <summary>
    /// Базовый класс для резервной копии системной и сервисной записи
    /// </summary>
    [Serializable]
    [XmlInclude(typeof(ServiceBackupItem))]
    [XmlInclude(typeof(FsutilBackupItem))]
    [XmlInclude(typeof(RegistryBackupItem))]
    public abstract class IBackupItem
    {
        #region Preambule

        protected IBackupItem() { }

        public string Name { get; set; }

        #endregion


    }
}
