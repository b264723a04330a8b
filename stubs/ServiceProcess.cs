/*
 * Stand-in for System.ServiceProcess (the Windows service manager), which Mono does not implement.
 * The installed services are the <service name="..."> elements of the machine file. A service's
 * start type is read where Windows keeps it, the Start value of
 * HKLM\SYSTEM\CurrentControlSet\Services\<name> (2 automatic, 3 manual, 4 disabled). Its status is
 * kept in memory for the process: Running for an automatic service and Stopped for the others when
 * it is first listed, then whatever Start and Stop make it.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;
using Stubs;

namespace System.ServiceProcess
{
	public enum ServiceStartMode
	{
		Automatic = 2,
		Manual = 3,
		Disabled = 4
	}

	public enum ServiceControllerStatus
	{
		Stopped = 1,
		Running = 4
	}

	public class ServiceController
	{
		private static readonly Dictionary<string, ServiceControllerStatus> Statuses =
			new Dictionary<string, ServiceControllerStatus>(StringComparer.OrdinalIgnoreCase);

		private ServiceController(string serviceName)
		{
			ServiceName = serviceName;
			lock (Statuses)
			{
				if (!Statuses.ContainsKey(serviceName))
				{
					Statuses[serviceName] = StartType() == (int)ServiceStartMode.Automatic
						? ServiceControllerStatus.Running
						: ServiceControllerStatus.Stopped;
				}
			}
		}

		public string ServiceName { get; }

		public ServiceControllerStatus Status
		{
			get
			{
				lock (Statuses)
				{
					return Statuses[ServiceName];
				}
			}
		}

		public static ServiceController[] GetServices() =>
			Machine.Load().Elements("service").Select(e => new ServiceController((string)e.Attribute("name"))).ToArray();

		public void Start()
		{
			if (StartType() == (int)ServiceStartMode.Disabled)
			{
				throw new InvalidOperationException($"Cannot start service {ServiceName}: it is disabled.");
			}

			SetStatus(ServiceControllerStatus.Running);
		}

		public void Stop() => SetStatus(ServiceControllerStatus.Stopped);

		private void SetStatus(ServiceControllerStatus status)
		{
			lock (Statuses)
			{
				Statuses[ServiceName] = status;
			}
		}

		private int? StartType()
		{
			using (var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + ServiceName))
			{
				return key?.GetValue("Start") as int?;
			}
		}
	}
}
