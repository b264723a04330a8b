/*
 * Disk capability codes; each member's number equals the reported code, so a raw value can be cast
 * to it.
 */
namespace Controller.Model.Enums
{
	/// <summary>
	/// The capabilities that Win32_DiskDrive reports.
	/// </summary>
	public enum Capability
	{
		Unknown = 0,
		Other = 1,
		SequentialAccess = 2,
		RandomAccess = 3,
		SupportsWriting = 4,
		Encryption = 5,
		Compression = 6,
		SupportsRemoveableMedia = 7,
		ManualCleaning = 8,
		AutomaticCleaning = 9,
		SmartNotification = 10,
		SupportsDualSidedMedia = 11,
		PredismountEjectNotRequired = 12
	}
}
