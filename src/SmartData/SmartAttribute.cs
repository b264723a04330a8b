using Controller.Model.Enums;

namespace Controller.SmartData
{
	/// <summary>
	/// One SMART attribute of a drive: a record of the drive's SMART table, or a reading of the
	/// drive's SMART library that stands in for the record of the same id.
	/// </summary>
	public class SmartAttribute
	{
		public SmartAttribute()
		{
		}

		public SmartAttribute(SmartAttributeType type, int value, byte id, string hexId)
		{
			Type = type;
			RawValue = value;
			Id = id;
			HexId = hexId;
		}

		public byte Id { get; set; }
		public string HexId { get; set; }
		public SmartAttributeType Type { get; set; }
		public byte Status { get; set; }
		public byte Value { get; set; }
		public byte Worst { get; set; }
		public byte RawValue1 { get; set; }
		public byte RawValue2 { get; set; }
		public byte Threshold { get; set; }

		/// <summary>
		/// The reading (degrees, hours, amounts, counts) that a SMART library reported.
		/// </summary>
		public int RawValue { get; set; }

		public override string ToString() =>
			$"{HexId} {Type}: Value: {Value} Worst: {Worst} Threshold: {Threshold} Raw: {RawValue1} {RawValue2} Reading: {RawValue} Status: {Status}";
	}
}
