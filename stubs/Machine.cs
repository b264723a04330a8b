/*
 * Stand-in support: reads the machine file that the stand-ins in this folder describe, the one that
 * STUBS_MACHINE names, else machine.xml beside this assembly. It is read again at every query.
 */
using System;
using System.IO;
using System.Xml.Linq;

namespace Stubs
{
	internal static class Machine
	{
		internal static XElement Load()
		{
			var path = Environment.GetEnvironmentVariable("STUBS_MACHINE");
			if (string.IsNullOrEmpty(path))
			{
				path = Path.Combine(Path.GetDirectoryName(typeof(Machine).Assembly.Location), "machine.xml");
			}

			return XDocument.Load(path).Root;
		}
	}
}
