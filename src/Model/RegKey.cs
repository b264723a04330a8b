using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using AbLog.Commons.Interfaces;
using Controller.BackupItems;
using Microsoft.Win32;

namespace Controller.Model
{
	/// <summary>
	/// A registry value with its optimized value. Values compare as invariant strings.
	/// </summary>
	public class RegKey
	{
		private readonly RegistryKey hive;
		private readonly object optimizedValue;
		private readonly List<object> notOptimizedValues;
		private readonly List<object> optimizedValues;
		private readonly bool valueMayBeMissing;
		private readonly bool keyMayBeMissing;
		private readonly IAbLog log;

		/// <param name="optimizedValue">What Optimize writes.</param>
		/// <param name="notOptimizedValues">Values that are known but not optimized.</param>
		/// <param name="optimizedValues">Values that read as optimized.</param>
		/// <param name="valueMayBeMissing">A missing value reads as not optimized, and Optimize creates it.</param>
		/// <param name="keyMayBeMissing">A missing key reads as not optimized, and Optimize creates it.</param>
		public RegKey(RegistryKey hive, string subKey, string valueName, RegistryValueKind kind, object optimizedValue,
			List<object> notOptimizedValues, List<object> optimizedValues, bool valueMayBeMissing, bool keyMayBeMissing,
			bool rebootRequired, IAbLog log)
		{
			this.hive = hive;
			SubKey = subKey;
			ValueName = valueName;
			Kind = kind;
			this.optimizedValue = optimizedValue;
			this.notOptimizedValues = notOptimizedValues;
			this.optimizedValues = optimizedValues;
			this.valueMayBeMissing = valueMayBeMissing;
			this.keyMayBeMissing = keyMayBeMissing;
			RebootRequired = rebootRequired;
			this.log = log;
		}

		public string SubKey { get; }
		public string ValueName { get; }
		public RegistryValueKind Kind { get; }
		public bool RebootRequired { get; }

		/// <summary>
		/// The name of the value's record.
		/// </summary>
		public string BackupName => $@"{hive.Name}\{SubKey}\{ValueName}";

		/// <summary>
		/// The key and value are there with a known value, or missing where that is allowed.
		/// </summary>
		public bool Available
		{
			get
			{
				try
				{
					using (var key = hive.OpenSubKey(SubKey))
					{
						if (key == null)
						{
							return keyMayBeMissing;
						}

						var value = key.GetValue(ValueName);
						return value == null
							? valueMayBeMissing
							: Contains(notOptimizedValues, value) || Contains(optimizedValues, value);
					}
				}
				catch (Exception e)
				{
					log?.Error(e);
					return false;
				}
			}
		}

		public bool IsOptimized
		{
			get
			{
				var value = Read();
				return value != null && Contains(optimizedValues, value);
			}
		}

		/// <summary>
		/// Writes the optimized value.
		/// </summary>
		/// <returns>Whether it was written.</returns>
		public bool Optimize()
		{
			try
			{
				using (var key = keyMayBeMissing ? hive.CreateSubKey(SubKey) : hive.OpenSubKey(SubKey, true))
				{
					if (key == null || (!valueMayBeMissing && key.GetValue(ValueName) == null))
					{
						log?.Warn($"{BackupName} is missing and is not written.");
						return false;
					}

					Write(key, ValueName, Kind, Invariant(optimizedValue));
					return true;
				}
			}
			catch (Exception e)
			{
				log?.Error($"{BackupName} could not be written.", e);
				return false;
			}
		}

		public RegistryBackupItem CreateRecord()
		{
			var value = Read();
			return new RegistryBackupItem
			{
				Name = BackupName,
				Hive = hive.Name,
				Path = SubKey,
				ValueName = ValueName,
				Kind = Kind,
				Value = value == null ? null : Invariant(value)
			};
		}

		/// <summary>
		/// Writes a record's value back, or deletes the value when it was missing.
		/// </summary>
		public static void Restore(RegistryBackupItem record)
		{
			var hive = new[] { Registry.LocalMachine, Registry.CurrentUser }.First(n => n.Name == record.Hive);
			using (var key = hive.CreateSubKey(record.Path))
			{
				if (record.Value == null)
				{
					key.DeleteValue(record.ValueName, false);
				}
				else
				{
					Write(key, record.ValueName, record.Kind, record.Value);
				}
			}
		}

		private object Read()
		{
			using (var key = hive.OpenSubKey(SubKey))
			{
				return key?.GetValue(ValueName);
			}
		}

		private static void Write(RegistryKey key, string name, RegistryValueKind kind, string value) =>
			key.SetValue(name, kind == RegistryValueKind.DWord ? int.Parse(value, CultureInfo.InvariantCulture) : (object)value, kind);

		private static bool Contains(IEnumerable<object> values, object value) => values.Any(n => Invariant(n) == Invariant(value));

		private static string Invariant(object value) => Convert.ToString(value, CultureInfo.InvariantCulture);
	}
}
