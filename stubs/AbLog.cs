/*
 * Stand-in for the maker's logging library (AbLog.Commons): the logger interface that the
 * library's callers hand in.
 */
using System;

namespace AbLog.Commons.Interfaces
{
	public interface IAbLog
	{
		void Debug(string message, Exception ex = null);
		void Info(string message, Exception ex = null);
		void Warn(string message, Exception ex = null);
		void Error(string message, Exception ex = null);
		void Error(Exception ex);
		void Fatal(string message, Exception ex = null);
	}
}
