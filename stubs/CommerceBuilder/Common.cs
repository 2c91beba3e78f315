// Stand-in for the store application's CommerceBuilder library (CommerceBuilder.Common, Users,
// Utility and Messaging): only the members that the payment provider calls.
using System;
using System.Collections;
using System.Text.RegularExpressions;

namespace CommerceBuilder.Common
{
	public class Store
	{
		public string Name { get; set; }
	}

	/// <summary>
	/// The store application's context: the store being served.
	/// </summary>
	public class AbleContext
	{
		public static AbleContext Current { get; } = new AbleContext();
		public Store Store { get; set; } = new Store();
	}
}

namespace CommerceBuilder.Users
{
	public class User
	{
		public int Id { get; set; }
		public string LoweredEmail { get; set; }
	}
}

namespace CommerceBuilder.Utility
{
	public static class AlwaysConvert
	{
		public static bool ToBool(string value, bool defaultValue)
		{
			bool result;
			return bool.TryParse((value ?? string.Empty).Trim(), out result) ? result : defaultValue;
		}

		/// <summary>
		/// Converts the value to an integer, or 0 when it is not one.
		/// </summary>
		public static int ToInt(string value)
		{
			int result;
			return int.TryParse(value, out result) ? result : 0;
		}
	}

	public static class StringHelper
	{
		/// <summary>
		/// Removes every character that is not a letter, a digit or a space.
		/// </summary>
		public static string RemoveSpecialChars(string value)
		{
			return value == null ? string.Empty : Regex.Replace(value, @"[^\w ]|_", string.Empty);
		}
	}

	public static class LocaleHelper
	{
		public static DateTime LocalNow { get { return DateTime.Now; } }
	}
}

namespace CommerceBuilder.Messaging
{
	/// <summary>
	/// Renders the subset of the Velocity template language that the configuration forms use:
	/// $name and ${name} from the values, and #if($name == "text") ... #else ... #end, unnested, comparing the
	/// value's text without regard to case.
	/// </summary>
	public class NVelocityEngine
	{
		public static NVelocityEngine Instance { get; } = new NVelocityEngine();

		static readonly Regex IfBlock = new Regex(@"#if\(\s*\$\{?(\w+)\}?\s*==\s*""([^""]*)""\s*\)(.*?)(?:#else(.*?))?#end", RegexOptions.Singleline);
		static readonly Regex Variable = new Regex(@"\$\{(\w+)\}|\$(\w+)");

		public string Process(Hashtable values, string template)
		{
			string result = IfBlock.Replace(template, m =>
			{
				bool equal = string.Equals(Convert.ToString(values[m.Groups[1].Value]), m.Groups[2].Value, StringComparison.OrdinalIgnoreCase);
				return equal ? m.Groups[3].Value : m.Groups[4].Value;
			});
			return Variable.Replace(result, m =>
			{
				string name = m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value;
				return values.ContainsKey(name) ? Convert.ToString(values[name]) : m.Value;
			});
		}
	}
}
