namespace Controller.Model.Enums
{
	/// <summary>
	/// SMART attribute ids that the drive scan names.
	/// </summary>
	public enum SmartAttributeType : byte
	{
		Undefined = 0,
		PowerOnHoursPOH = 9,
		PowerCycleCount = 12,
		Temperature = 194,
		TotalLBAsWritten = 241,
		TotalLBAsRead = 242
	}
}
