/*
 * Turns text into values: MiniJSON builds trees of Hashtable, ArrayList, string, double and bool,
 * ReflectionUtils copies a table onto same-named public fields, and VersionNum reads dotted
 * version strings.
 */
using System;
using System.Collections;
using System.Globalization;
using System.Reflection;
using System.Text.Json;

public static class MiniJSON
{
	public static object JsonDecode (string json)
	{
		return ToObject (JsonDocument.Parse (json).RootElement);
	}

	static object ToObject (JsonElement e)
	{
		switch (e.ValueKind) {
		case JsonValueKind.Array:
			ArrayList arr = new ArrayList ();
			foreach (JsonElement item in e.EnumerateArray ())
				arr.Add (ToObject (item));
			return arr;
		case JsonValueKind.Object:
			Hashtable ht = new Hashtable ();
			foreach (JsonProperty p in e.EnumerateObject ())
				ht [p.Name] = ToObject (p.Value);
			return ht;
		case JsonValueKind.String: return e.GetString ();
		// Every number comes out as a double, so 2 decodes as 2.0.
		case JsonValueKind.Number: return e.GetDouble ();
		case JsonValueKind.True: return true;
		case JsonValueKind.False: return false;
		default: return null;
		}
	}
}

public static class ReflectionUtils
{
	public static void FromHashtable (Hashtable ht, object obj)
	{
		foreach (DictionaryEntry kv in ht) {
			// Keys with no public field of that name are skipped. ChangeType turns a string "2" or
			// a double into an int field and throws on a value it can't convert.
			FieldInfo field = obj.GetType ().GetField ((string)kv.Key);
			if (field != null)
				field.SetValue (obj, Convert.ChangeType (kv.Value, field.FieldType, CultureInfo.InvariantCulture));
		}
	}
}

public class VersionNum
{
	public int major, minor, build;

	public VersionNum (string version)
	{
		// Missing or non-numeric parts stay 0: "1.1" gives 1.1.0 and null gives 0.0.0.
		string[] parts = (version ?? "").Split ('.');
		int.TryParse (parts [0], out major);
		if (parts.Length > 1)
			int.TryParse (parts [1], out minor);
		if (parts.Length > 2)
			int.TryParse (parts [2], out build);
	}

	public bool IsMajorMinorLess (VersionNum other)
	{
		// The build number is ignored, so 1.0.0 is less than 1.1 but not less than 1.0.9.
		return major < other.major || (major == other.major && minor < other.minor);
	}

	public override string ToString ()
	{
		return major + "." + minor + "." + build;
	}
}

public static class VersionConfigUtils
{
	public static string ConvertVersion (string version)
	{
		return new VersionNum (version).ToString ();
	}
}
