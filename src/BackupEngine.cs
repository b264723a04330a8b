/*
 * Stores backup records as an XML-serialized BackupContainer inside a single-entry, uncompressed
 * zip file. The constructor loads that file if it exists and otherwise starts an empty container.
 * Backup and DeleteBackup change the in-memory list and then rewrite the whole file through
 * Serialize. Serialize keeps a copy of the old file and puts it back if writing throws.
 * GetBackupItem reads only the in-memory list.
 */
using AbLog.Commons.Interfaces;
using Controller.BackupItems;
using ICSharpCode.SharpZipLib.Zip;
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using Engine.Core;

namespace Controller
{
	public class BackupEngine
	{
		#region Attributes

		/// <summary>
		///     Файл отчета
		/// </summary>
		private readonly IAbLog _log;

		/// <summary>
		///     Файл резервной копии
		/// </summary>
		private readonly string _pathToBackupFile;

		/// <summary>
		/// Null after the parameterless constructor or after a failed load; Backup loads the file
		/// again then, or creates it when there is no file.
		/// </summary>
		private BackupContainer Container;

		#endregion

		#region Constructors

		public BackupEngine()
		{
		}

		/// <summary>
		///     Создает объект резервного копирования
		/// </summary>
		/// <param name="pathToBackupFile">Путь к файлу резерного копирования</param>
		/// <param name="log">Файл ведения отчета</param>
		public BackupEngine(IAbLog log, string pathToBackupFile)
		{
			_log = log;
			_pathToBackupFile = pathToBackupFile;
			if (!File.Exists(_pathToBackupFile))
			{
				Container = new BackupContainer();
			}
			else
			{
				Deserialize();
			}
		}

		#endregion

		#region Engine logic

		/// <summary>
		///     Восстановить структуру записей для резервного копирования
		/// </summary>
		private void Deserialize()
		{
			try
			{
				object b = null;
				using (var zip = new ZipInputStream(File.OpenRead(_pathToBackupFile)))
				{
					if (zip.GetNextEntry() != null)
					{
						var xs = new XmlSerializer(typeof(BackupContainer));
						// Only the first zip entry is read. A null XmlResolver stops the reader
						// from fetching external DTDs or entities.
						b = xs.Deserialize(XmlReader.Create(zip, new XmlReaderSettings { XmlResolver = null }));
					}
				}
				if (b != null)
				{
					Container = (BackupContainer)b;
				}
			}
			catch (Exception ex)
			{
				_log?.Error(ex.ToString());
			}
		}

		/// <summary>
		///     Сделать резервную копию записи
		/// </summary>
		/// <param name="item">Данные для резервного копирования</param>
		public bool Backup(IBackupItem item)
		{
			// Container can still be null here when the file existed but could not be read,
			// because Deserialize only logs the error. The file is read again then, and while it
			// still cannot be read nothing is written, so its records are not replaced.
			if (Container == null && File.Exists(_pathToBackupFile))
			{
				Deserialize();
				if (Container == null)
				{
					return false;
				}
			}

			if (Container == null)
			{
				Container = new BackupContainer();
			}

			if (Container.Items == null)
			{
				Container.Items = new List<IBackupItem>();
			}

			// Names are not checked, so adding a name that already exists creates a second record.
			// Lookups and deletes then find only the first record with that name.
			Container.Items.Add(item);
			return Serialize();
		}

		/// <summary>
		///     Сохранить контейнер сведений о резервном копировании
		/// </summary>
		private bool Serialize()
		{
			// The old file is copied into its own directory. For example, backups\set.zip is
			// copied to backups\set followed by the EString.Temp_old suffix, and any copy left
			// from earlier is overwritten.
			string path = Path.GetDirectoryName(_pathToBackupFile);
			string name = Path.GetFileNameWithoutExtension(_pathToBackupFile) + EString.Temp_old;

			string pathDirTemp = Path.Combine(path, name);
			if (File.Exists(_pathToBackupFile))
			{
				File.Copy(_pathToBackupFile, pathDirTemp, true);
			}

			bool result = false;
			try
			{
				using (var zip = new ZipOutputStream(File.Create(_pathToBackupFile)))
				{
					// Level 0 stores the XML without compression. The single entry is named after
					// the file without its extension.
					zip.SetLevel(0);
					var entry = new ZipEntry(Path.GetFileNameWithoutExtension(_pathToBackupFile));
					zip.PutNextEntry(entry);
					var xs = new XmlSerializer(Container.GetType());
					xs.Serialize(zip, Container);
					result = true;
				}
			}
			catch (Exception ex)
			{
				_log?.Error(EString.Error_Serialize, ex);
			}
			// If writing failed, the copy is put back over the partly written file. The copy is
			// removed in both cases.
			if (File.Exists(pathDirTemp))
			{
				if (!result)
				{
					File.Copy(pathDirTemp, _pathToBackupFile, true);
				}
				File.Delete(pathDirTemp);
			}

			return result;
		}

		/// <summary>
		///     Получить запись для восстановления по имени
		/// </summary>
		/// <param name="name">Имя записи</param>
		/// <returns>Запись в контейнере резервных копий</returns>
		public IBackupItem GetBackupItem(string name)
		{
			if (Container?.Items != null && Container.Items.Count > 0)
			{
				// Exact, case-sensitive match that returns the earliest added record with this
				// name, or null if there is none.
				return Container.Items.Find(n => n.Name == name);
			}
			return null;
		}

		/// <summary>
		///     Удалить данные резервного копирования по имени
		/// </summary>
		/// <returns>False when the file could not be written; the record then stays.</returns>
		public bool DeleteBackup(string name)
		{
			if (Container?.Items != null && Container.Items.Count > 0)
			{
				IBackupItem item = Container.Items.Find(n => n.Name == name);
				if (item != null)
				{
					int index = Container.Items.IndexOf(item);
					Container.Items.Remove(item);
					// The file is rewritten only when a record was actually removed, and only the
					// first match is removed. If writing fails, the record is put back in its place.
					if (!Serialize())
					{
						Container.Items.Insert(index, item);
						return false;
					}
				}
			}

			return true;
		}

		#endregion
	}
}
