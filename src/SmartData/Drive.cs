/*
 * Holds what is known of one physical disk: its identity, size, capabilities, SMART attributes,
 * SSD flag and life, all set by whoever creates it. LogicalDisks is created here and can only be
 * filled, not replaced. ToString prints the identity and capabilities, and prints no capabilities
 * when that list is null.
 */
using System.Collections.Generic;
using Controller.Model.Enums;

namespace Controller.SmartData
{
	/// <summary>
	/// A physical disk with its SMART attributes and the logical disks on it.
	/// </summary>
	public class Drive
	{
		public string Name { get; set; }
		public string InterfaceType { get; set; }
		public ulong Size { get; set; }
		public string PNPDeviceID { get; set; }
		public string DeviceID { get; set; }
		public int PartitionCount { get; set; }
		public List<Capability> Capabilities { get; set; }
		public List<SmartAttribute> SmartAttributes { get; set; }
		public bool IsSSD { get; set; }
		public int Life { get; set; }
		public List<LogicalDisk> LogicalDisks { get; } = new List<LogicalDisk>();

		public override string ToString() =>
			$"Name: {Name} Interface: {InterfaceType} Size: {Size} DeviceID: {DeviceID} PNPDeviceID: {PNPDeviceID} "
			+ $"Partitions: {PartitionCount} Capabilities: {string.Join(", ", Capabilities ?? new List<Capability>())} SSD: {IsSSD}";
	}
}
