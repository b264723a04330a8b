/*
 * Checks BackupEngine against a backup file. Records written by one engine are read back by a new
 * engine over the same path, and deleted records stay gone. While the file cannot be read, writing
 * is refused and the file is left as it is. A failed write leaves the earlier bytes and no extra
 * file in the folder.
 */
using System.IO;
using System.ServiceProcess;
using Controller.BackupItems;
using Microsoft.Win32;
using Xunit;

namespace Controller.Tests
{
	public class BackupEngineTests
	{
		/// <summary>
		/// A record that XmlSerializer was not told of, so it cannot be written.
		/// </summary>
		public class UnknownRecord : IBackupItem
		{
		}

		[Fact]
		public void Backup_IsReadBackFromTheFile()
		{
			var file = TestMachine.NewFile("backup.zip");
			var engine = new BackupEngine(null, file);

			Assert.True(engine.Backup(new RegistryBackupItem { Name = "r", Hive = "HKEY_CURRENT_USER", Path = "p", ValueName = "v", Kind = RegistryValueKind.String, Value = "x" }));
			Assert.True(engine.Backup(new ServiceBackupItem { Name = "s", StartMode = "Manual", Status = ServiceControllerStatus.Running }));
			engine.DeleteBackup("s");

			// A second engine over the same path shows the records come from the file and not from
			// the first engine's memory.
			var read = new BackupEngine(null, file);
			var record = Assert.IsType<RegistryBackupItem>(read.GetBackupItem("r"));
			Assert.Equal(("HKEY_CURRENT_USER", "p", "v", RegistryValueKind.String, "x"), (record.Hive, record.Path, record.ValueName, record.Kind, record.Value));
			Assert.Null(read.GetBackupItem("s"));
		}

		[Fact]
		public void Backup_AfterTheFileCouldNotBeRead_KeepsItsRecords()
		{
			var file = TestMachine.NewFile("backup.zip");
			new BackupEngine(null, file).Backup(new FsutilBackupItem { Name = "f", Value = "1" });
			var readable = File.ReadAllBytes(file);
			File.WriteAllText(file, "not a zip file");
			var engine = new BackupEngine(null, file);

			// While the file cannot be read, Backup returns false and leaves the unreadable
			// content in place instead of writing over it.
			Assert.False(engine.Backup(new FsutilBackupItem { Name = "g", Value = "2" }));
			Assert.Equal("not a zip file", File.ReadAllText(file));

			File.WriteAllBytes(file, readable);
			// Once the readable bytes are back, the same engine writes again, and the file holds
			// both the earlier record f and the new g.
			Assert.True(engine.Backup(new FsutilBackupItem { Name = "g", Value = "2" }));
			var read = new BackupEngine(null, file);
			Assert.Equal(("1", "2"), (((FsutilBackupItem)read.GetBackupItem("f")).Value, ((FsutilBackupItem)read.GetBackupItem("g")).Value));
		}

		[Fact]
		public void Backup_WhenWritingFails_PutsTheOldFileBack()
		{
			var file = TestMachine.NewFile("backup.zip");
			var engine = new BackupEngine(null, file);
			engine.Backup(new FsutilBackupItem { Name = "f", Value = "1" });
			var before = File.ReadAllBytes(file);

			Assert.False(engine.Backup(new UnknownRecord { Name = "u" }));

			Assert.Equal(before, File.ReadAllBytes(file));
			// No leftover file remains beside the backup after the failed write.
			Assert.Single(Directory.GetFiles(Path.GetDirectoryName(file)));
		}
	}
}
