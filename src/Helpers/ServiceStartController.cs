/*
 * Reads a service's Start registry value and reports whether it equals Disabled; a missing key or
 * value, or an error (which is logged), gives false.
 */
using System;
using System.ServiceProcess;
using AbLog.Commons.Interfaces;

namespace Controller.Helpers
{
	public static class ServiceStartController
	{
		public static bool IsServiceDisabled(ServiceController service, IAbLog log)
		{
			try
			{
				using (var key = ServiceHelper.OpenServiceKey(service))
				{
					return key?.GetValue("Start") is int start && start == (int)ServiceStartMode.Disabled;
				}
			}
			catch (Exception e)
			{
				log?.Error(e);
				return false;
			}
		}
	}
}
