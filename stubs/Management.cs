/*
 * Stand-in for System.Management (WMI), which Mono does not implement. It answers the two query
 * forms the library sends from the <instance> elements of the machine file:
 *   SELECT <properties | *> FROM <class> [WHERE <property> = '<value>']
 *   ASSOCIATORS OF {<class>.<key>='<value>'} WHERE AssocClass = <association class>
 * An association instance holds two object paths (Antecedent, Dependent) as WMI writes them; the
 * associators of an object are the objects at the other end of the associations that name it.
 * Values in queries and paths are escaped with backslashes, as in WQL.
 */
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Stubs;

namespace System.Management
{
	public class ManagementException : Exception
	{
		public ManagementException(string message) : base(message)
		{
		}
	}

	public class ManagementObject
	{
		private readonly Dictionary<string, object> properties;

		internal ManagementObject(string className, Dictionary<string, object> properties)
		{
			ClassName = className;
			this.properties = properties;
		}

		internal string ClassName { get; }

		public object this[string propertyName] => GetPropertyValue(propertyName);

		public object GetPropertyValue(string propertyName) =>
			properties.TryGetValue(propertyName, out var value) ? value : throw new ManagementException("Not found");

		internal ManagementObject Select(IEnumerable<string> names) =>
			new ManagementObject(ClassName, names.ToDictionary(n => n, GetPropertyValue, StringComparer.OrdinalIgnoreCase));
	}

	public class ManagementObjectCollection : IEnumerable, IDisposable
	{
		private readonly List<ManagementObject> objects;

		internal ManagementObjectCollection(List<ManagementObject> objects)
		{
			this.objects = objects;
		}

		public ManagementObjectEnumerator GetEnumerator() => new ManagementObjectEnumerator(objects);

		IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

		/// <summary>
		/// Does nothing in this stub, unlike System.Management, where disposing the collection
		/// releases the WMI objects behind it.
		/// </summary>
		public void Dispose()
		{
		}

		public class ManagementObjectEnumerator : IEnumerator, IDisposable
		{
			private readonly List<ManagementObject> objects;
			private int index = -1;

			internal ManagementObjectEnumerator(List<ManagementObject> objects)
			{
				this.objects = objects;
			}

			public ManagementObject Current => objects[index];

			object IEnumerator.Current => Current;

			public bool MoveNext() => ++index < objects.Count;

			public void Reset() => index = -1;

			/// <summary>
			/// Empty here, whereas the System.Management enumerator releases its WMI resources on
			/// Dispose.
			/// </summary>
			public void Dispose()
			{
			}
		}
	}

	public class ManagementObjectSearcher : IDisposable
	{
		private const string Value = @"'(?<value>(?:[^'\\]|\\.)*)'";

		private static readonly Regex Select = new Regex(
			@"^\s*SELECT\s+(?<properties>.+?)\s+FROM\s+(?<class>\w+)(?:\s+WHERE\s+(?<property>\w+)\s*=\s*" + Value + @")?\s*$",
			RegexOptions.IgnoreCase);

		private static readonly Regex Associators = new Regex(
			@"^\s*ASSOCIATORS\s+OF\s+\{(?<class>\w+)\.(?<property>\w+)=" + Value + @"\}\s+WHERE\s+AssocClass\s*=\s*(?<assoc>\w+)\s*$",
			RegexOptions.IgnoreCase);

		private static readonly Regex ObjectPath = new Regex(@"(?<class>\w+)\.(?<property>\w+)=""(?<value>(?:[^""\\]|\\.)*)""\s*$");

		private static readonly Dictionary<string, Type> Types = new Dictionary<string, Type>
		{
			["string"] = typeof(string),
			["boolean"] = typeof(bool),
			["uint8"] = typeof(byte),
			["uint16"] = typeof(ushort),
			["uint32"] = typeof(uint),
			["uint64"] = typeof(ulong)
		};

		private readonly string scope;
		private readonly string query;

		public ManagementObjectSearcher(string queryString) : this(@"root\cimv2", queryString)
		{
		}

		public ManagementObjectSearcher(string scope, string queryString)
		{
			this.scope = scope;
			query = queryString;
		}

		/// <summary>
		/// Reads the machine file afresh on each call instead of querying live WMI, so the
		/// instances come only from its instance elements in the searcher's namespace.
		/// </summary>
		public ManagementObjectCollection Get()
		{
			var instances = Machine.Load().Elements("instance")
				.Where(e => string.Equals((string)e.Attribute("namespace") ?? @"root\cimv2", scope, StringComparison.OrdinalIgnoreCase))
				.Select(Read)
				.ToList();

			var match = Select.Match(query);
			if (match.Success)
			{
				var names = match.Groups["properties"].Value.Split(',').Select(n => n.Trim()).ToList();
				return new ManagementObjectCollection(Find(instances, match)
					.Select(o => names.SequenceEqual(new[] { "*" }) ? o : o.Select(names))
					.ToList());
			}

			match = Associators.Match(query);
			if (!match.Success)
			{
				// Only the two query forms above are parsed, so any other WQL, such as a WHERE
				// joined with AND or a comparison other than =, throws Invalid query here, where
				// real WMI would run it.
				throw new ManagementException("Invalid query");
			}

			if (!Find(instances, match).Any())
			{
				throw new ManagementException("Not found");
			}

			var result = new List<ManagementObject>();
			foreach (var association in instances.Where(o => Is(o, match.Groups["assoc"].Value)))
			{
				var antecedent = ObjectPath.Match((string)association["Antecedent"]);
				var dependent = ObjectPath.Match((string)association["Dependent"]);
				if (Names(antecedent, match))
				{
					result.AddRange(Find(instances, dependent));
				}
				else if (Names(dependent, match))
				{
					result.AddRange(Find(instances, antecedent));
				}
			}

			return new ManagementObjectCollection(result);
		}

		public void Dispose()
		{
		}

		private static bool Is(ManagementObject instance, string className) =>
			string.Equals(instance.ClassName, className, StringComparison.OrdinalIgnoreCase);

		/// <summary>
		/// Whether an object path names the object that the query's class, key and value name.
		/// </summary>
		private static bool Names(Match path, Match query) =>
			path.Success
			&& string.Equals(path.Groups["class"].Value, query.Groups["class"].Value, StringComparison.OrdinalIgnoreCase)
			&& string.Equals(path.Groups["property"].Value, query.Groups["property"].Value, StringComparison.OrdinalIgnoreCase)
			&& Unescape(path) == Unescape(query);

		/// <summary>
		/// The instances of the class that a match names, with the property value it names, if any.
		/// </summary>
		private static IEnumerable<ManagementObject> Find(List<ManagementObject> instances, Match match) =>
			instances.Where(o => Is(o, match.Groups["class"].Value)
				&& (!match.Groups["property"].Success
					|| string.Equals(Convert.ToString(o[match.Groups["property"].Value], CultureInfo.InvariantCulture),
						Unescape(match), StringComparison.OrdinalIgnoreCase)));

		private static string Unescape(Match match) => Regex.Replace(match.Groups["value"].Value, @"\\(.)", "$1");

		private static ManagementObject Read(XElement instance) =>
			new ManagementObject((string)instance.Attribute("class"), instance.Elements("property").ToDictionary(
				p => (string)p.Attribute("name"),
				p =>
				{
					var typeName = (string)p.Attribute("type") ?? "string";
					var type = Types[typeName.TrimEnd('[', ']')];
					if (!typeName.EndsWith("[]"))
					{
						return Convert.ChangeType(p.Value, type, CultureInfo.InvariantCulture);
					}

					var items = p.Value.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
					var array = Array.CreateInstance(type, items.Length);
					for (var i = 0; i < items.Length; i++)
					{
						array.SetValue(Convert.ChangeType(items[i], type, CultureInfo.InvariantCulture), i);
					}

					return (object)array;
				},
				StringComparer.OrdinalIgnoreCase));
	}
}
