/*
 * Stand-in for the maker's Windows version helper (AlbeLix.Helper): the version and build of the
 * Windows machine that the machine file describes (<machine windows="..." build="...">).
 */
using System;
using Stubs;

namespace AlbeLix.Helper
{
	/// <summary>
	/// Windows versions, ordered by release.
	/// </summary>
	public enum WindowsVersion
	{
		WindowsXP,
		WindowsVista,
		Windows7,
		Windows8,
		Windows10,
		Windows11
	}

	public class ClientOsInfo
	{
		public int BuildNumber { get; set; }
	}

	public static class WindowsVersionHelper
	{
		public static WindowsVersion Version =>
			(WindowsVersion)Enum.Parse(typeof(WindowsVersion), (string)Machine.Load().Attribute("windows"));

		public static ClientOsInfo GetClientOsInfo() =>
			new ClientOsInfo { BuildNumber = (int)Machine.Load().Attribute("build") };
	}
}
