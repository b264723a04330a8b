namespace Controller.SmartData
{
	/// <summary>
	/// A volume, from WMI or from System.IO.
	/// </summary>
	public class LogicalDisk
	{
		public string Name { get; set; }
		public string DeviceID { get; set; }
		public string Label { get; set; }

		/// <summary>
		/// Bytes; System.IO reports them as long and WMI as ulong.
		/// </summary>
		public decimal Size { get; set; }

		public decimal FreeSpace { get; set; }
		public string FileSystem { get; set; }
		public int MediaType { get; set; }
		public int DriveType { get; set; }
		public string PNPDeviceID { get; set; }

		public override string ToString() =>
			$"Name: {Name} DeviceID: {DeviceID} Label: {Label} Size: {Size} FreeSpace: {FreeSpace} FileSystem: {FileSystem} "
			+ $"MediaType: {MediaType} DriveType: {DriveType} PNPDeviceID: {PNPDeviceID}";
	}
}
