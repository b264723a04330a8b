/*
 * Holds the probe result for one drive as event data: its DriveInfo, volume details, seek and
 * rotation outcomes, and a DeterminedType that starts as Unsure. ToString formats these into a
 * two-line string and needs DriveInfo set.
 */
using System.IO;

namespace Controller.HddCheck
{
	public class Hdd : System.EventArgs
	{
		public enum HddState
		{
			CanSeek,
			CantSeek,

			Rotation,
			NoRotation,

			ErrorSeek,
			ErrorRotation
		}

		public enum HddDeterminedType
		{
			SSD,
			NonSSD,

			ProbablyUSB,

			Unsure
		}

		public DriveInfo DriveInfo;

		public string FileType;

		public string VolumeName;
		public string SerialNumber;

		public HddState Seek;
		public HddState Rotation;

		public HddDeterminedType DeterminedType = HddDeterminedType.Unsure;

		/// <summary>
		/// -1 means no index has been assigned.
		/// </summary>
		public int ParentOf     = -1;
		public int Extends      = -1;
		public int InternalDriveIndex = -1;

		public override string ToString() =>
			($"Path: {DriveInfo.RootDirectory} DriveName: {DriveInfo.Name} Volume Name: {VolumeName}\n"
			 + $"Drive Type: {DriveInfo.DriveType} File Type: {FileType} "
			 + $"Seek: {Seek} Rotate: {Rotation} Determined Type: {DeterminedType}");
	}
}
