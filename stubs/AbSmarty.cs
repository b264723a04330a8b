/*
 * Stand-in for the maker's SMART library (AbSmarty): the drive readings of the machine file, one
 * <smart> element a drive, whose attributes carry the ATA_SMART_INFO fields by name.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Stubs;

namespace AbSmarty
{
	public class ATA_SMART_INFO
	{
		public string Model = string.Empty;
		public string ModelWmi = string.Empty;
		public string Interface = string.Empty;
		public int IsSsd;
		public int Life;
		public int Temperature;
		public int DetectedPowerOnHours;
		public int HostReads;
		public int HostWrites;
		public uint PowerOnCount;
	}

	public class Smarty
	{
		public List<ATA_SMART_INFO> GetDiscInformations() =>
			Machine.Load().Elements("smart").Select(element =>
			{
				var info = new ATA_SMART_INFO();
				foreach (var field in typeof(ATA_SMART_INFO).GetFields())
				{
					var attribute = element.Attribute(field.Name);
					if (attribute != null)
					{
						field.SetValue(info, Convert.ChangeType(attribute.Value, field.FieldType, CultureInfo.InvariantCulture));
					}
				}

				return info;
			}).ToList();
	}
}
