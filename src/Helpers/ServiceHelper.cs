using System.ServiceProcess;
using Microsoft.Win32;

namespace Controller.Helpers
{
	/// <summary>
	/// Start modes of services, kept where Windows keeps them: the Start value of the service's key
	/// (2 automatic, 3 manual, 4 disabled).
	/// </summary>
	public static class ServiceHelper
	{
		public const string ServicesKey = @"SYSTEM\CurrentControlSet\Services\";

		public static RegistryKey OpenServiceKey(ServiceController service, bool writable = false) =>
			Registry.LocalMachine.OpenSubKey(ServicesKey + service.ServiceName, writable);

		public static void ChangeStartMode(ServiceController service, ServiceStartMode mode)
		{
			using (var key = OpenServiceKey(service, true))
			{
				key.SetValue("Start", (int)mode, RegistryValueKind.DWord);
			}
		}
	}
}
