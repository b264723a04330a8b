namespace Controller.Helpers
{
	/// <summary>
	/// The hidden string table is not part of these sources: a string stands as its id's digits.
	/// </summary>
	public static class ResourceStrings
	{
		public static string LoadString(int id) => id.ToString(System.Globalization.CultureInfo.InvariantCulture);
	}
}
