using System.Collections.Generic;

namespace Controller.Helpers
{
	public static class ListHelper
	{
		/// <summary>
		/// Whether the list exists and holds at least one element.
		/// </summary>
		public static bool HasElements<T>(List<T> list) => list != null && list.Count > 0;
	}
}
