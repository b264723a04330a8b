/*
 * Checks the drive scan of Control. Initialize raises DrivesUpdated before InitializationFinished,
 * and UpdateDrives scans again. Volumes are placed on their disks, and SMART table bytes become
 * attributes. SMART library readings fill name, SSD flag and life and replace attributes of their
 * id. After Stop, an update keeps the old list but still raises its event.
 */
using System.Collections.Generic;
using System.Linq;
using Controller.Model.Enums;
using Xunit;
using static Controller.Tests.TestMachine;

namespace Controller.Tests
{
	public class DriveScanTests
	{
		/// <summary>
		/// Builds a Control and runs Initialize with the given log, which may be null.
		/// </summary>
		private static Control Initialized(ListLog log = null)
		{
			var control = new Control();
			control.Initialize(log);
			return control;
		}

		[Fact]
		public void Initialize_ScansTheDrivesAndTellsWhenDone()
		{
			Use(Disk(0, "Disk A"), Disk(1, "Disk B"));
			var log = new ListLog();
			var events = new List<string>();
			var control = new Control();
			control.DrivesUpdated += () => events.Add("drives");
			control.InitializationFinished += () => events.Add("finished");

			control.Initialize(log);

			// Initialize with only a log raises both events in this order and leaves Items null.
			Assert.Equal(new[] { "drives", "finished" }, events);
			Assert.Equal(2, control.Drives.Count);
			Assert.Contains("2 drives found.", log.Messages);
			Assert.Null(control.Items);
		}

		[Fact]
		public void UpdateDrives_ReadsTheDisksWithTheirSmartLibraryReadings()
		{
			Use();
			var control = Initialized();
			Assert.Empty(control.Drives);
			// The disks are described after the first scan, so the second result shows
			// UpdateDrives reads the disks again rather than reusing the first scan.
			Use(Disk(0, "Contoso SSD ATA Device", (9, 99, 9)), Disk(1, "Contoso HDD ATA Device", (9, 80, 9)),
				Smart("Contoso SSD", "Contoso SSD ATA Device", 1, 97), Smart("Contoso HDD", "Contoso HDD ATA Device", 0, -1));

			control.UpdateDrives();

			var ssd = control.Drives[0];
			// The matched library reading supplies the name, the SSD flag and life 97. ExistsSSD
			// turns true because one drive is an SSD, and the HDD's life of -1 passes through
			// unchanged.
			Assert.Equal(("Contoso SSD", "Serial ATA", 1000UL, "PHYSICALDRIVE0", @"SCSI\DISK&PROD_DISK0\4&1A&0&000000", 1, true, 97),
				(ssd.Name, ssd.InterfaceType, ssd.Size, ssd.DeviceID, ssd.PNPDeviceID, ssd.PartitionCount, ssd.IsSSD, ssd.Life));
			Assert.Equal(new List<Capability> { Capability.RandomAccess, Capability.SupportsWriting, Capability.SmartNotification }, ssd.Capabilities);
			var hdd = control.Drives[1];
			Assert.Equal(("Contoso HDD", 2000UL, false, -1), (hdd.Name, hdd.Size, hdd.IsSSD, hdd.Life));
			Assert.True(control.ExistsSSD);
		}

		[Fact]
		public void UpdateDrives_PutsEachVolumeOnItsDiskAndTellsRemovableOnes()
		{
			// Changing Disk B's interface text to USB makes its volume E: report drive type 2,
			// while C: on the IDE disk reports 3 and carries its disk's PNPDeviceID.
			Use(Disk(0, "Disk A"), Disk(1, "Disk B").Replace(">IDE<", ">USB<"), Volume(0, "C:"), Volume(1, "E:"));

			var drives = Initialized().Drives;

			var fixedDisk = drives[0].LogicalDisks.Single();
			Assert.Equal(("C:", 3, drives[0].PNPDeviceID), (fixedDisk.Name, fixedDisk.DriveType, fixedDisk.PNPDeviceID));
			var stick = drives[1].LogicalDisks.Single();
			Assert.Equal(("E:", 2), (stick.Name, stick.DriveType));
		}

		[Fact]
		public void SmartBytes_BecomeAttributesWithTheThresholdOfTheirOwnId()
		{
			Use(Disk(0, "Disk A", (5, 100, 5), (0, 50, 0), (9, 98, 8)));

			var attributes = Initialized().Drives.Single().SmartAttributes;

			// The entry whose id is 0 yields no attribute, so only ids 5 and 9 remain.
			Assert.Equal(new byte[] { 5, 9 }, attributes.Select(n => n.Id));
			var reallocated = attributes[0];
			Assert.Equal(("5", SmartAttributeType.Undefined, (byte)51, (byte)100, (byte)99, (byte)7, (byte)1, (byte)10),
				(reallocated.HexId, reallocated.Type, reallocated.Status, reallocated.Value, reallocated.Worst,
					reallocated.RawValue1, reallocated.RawValue2, reallocated.Threshold));
			var hours = attributes[1];
			// Attribute 9 gets threshold 0, so it does not take attribute 5's threshold of 10.
			Assert.Equal((SmartAttributeType.PowerOnHoursPOH, (byte)0), (hours.Type, hours.Threshold));
		}

		[Fact]
		public void SmartLibraryReadings_ReplaceTheAttributesOfTheirIdUnlessZero()
		{
			// The library's WMI model DISK A differs from Disk A only in case and still matches.
			// Model X matches no disk.
			Use(Disk(0, "Disk A", (9, 99, 9), (12, 98, 12), (194, 70, 194)), Disk(1, "Disk B", (194, 60, 194)),
				Smart("Model A", "DISK A", 0, 90, temperature: 41, hours: 1200), Smart("Model X", "Disk X", 1, 50, temperature: 30));

			var drives = Initialized().Drives;

			var matched = drives[0];
			Assert.Equal(("Model A", "Serial ATA", false, 90), (matched.Name, matched.InterfaceType, matched.IsSSD, matched.Life));
			var hours = matched.SmartAttributes.Single(n => n.Id == 9);
			// A replacing attribute carries the reading in RawValue and leaves Value 0. HexId is
			// the id in lowercase hex, so 194 becomes c2.
			Assert.Equal(("9", 1200, (byte)0), (hours.HexId, hours.RawValue, hours.Value));
			var temperature = matched.SmartAttributes.Single(n => n.Id == 194);
			Assert.Equal(("c2", 41), (temperature.HexId, temperature.RawValue));
			// Model A is given no power-cycle reading, so attribute 12 keeps its table value 98.
			Assert.Equal(98, matched.SmartAttributes.Single(n => n.Id == 12).Value);

			var unmatched = drives[1];
			// With no match, Disk B keeps its own name, the IDE interface, no SSD flag and life 0.
			// Its temperature attribute stays the table entry, with reading 0.
			Assert.Equal(("Disk B", "IDE", false, 0), (unmatched.Name, unmatched.InterfaceType, unmatched.IsSSD, unmatched.Life));
			Assert.Equal((60, 0), (unmatched.SmartAttributes.Single().Value, unmatched.SmartAttributes.Single().RawValue));
		}

		[Fact]
		public void UpdateDrives_AfterStop_KeepsTheDrivesAndStillTellsOfTheUpdate()
		{
			Use(Disk(0, "Disk A"));
			var control = Initialized();
			var drives = control.Drives;
			Use(Disk(0, "Disk A"), Disk(1, "Disk B"));
			var updates = 0;
			control.DrivesUpdated += () => updates++;

			// After Stop, UpdateDrives keeps the same list object, leaves out the newly described
			// disk, and still raises DrivesUpdated once.
			control.Stop();
			control.UpdateDrives();

			Assert.Same(drives, control.Drives);
			Assert.Single(control.Drives);
			Assert.Equal(1, updates);
		}
	}
}
