/*
 * Reads key=value text files: local ones from the persistent data folder, remote ones through a
 * retrying WWW wrapper, and a preference store over prefs.txt. LoadLocalConfig copies config.txt
 * onto App.config by field name. ShowLoadError puts a button into App's per-frame GUI callbacks;
 * the button removes itself and calls the given action when clicked.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

public class WWWLoader
{
	public int MaxRetry = 3;
	string url;
	WWW www;
	int retries;

	public WWWLoader (string url)
	{
		this.url = url;
		www = new WWW (url);
	}

	/// <summary>
	/// Polling drives the retries: a finished request with an error is replaced by a new one up to
	/// MaxRetry times. With 3, a failing url is fetched four times before IsDone returns true with
	/// the error kept.
	/// </summary>
	public bool IsDone {
		get {
			if (www.isDone && www.error != null && retries < MaxRetry) {
				retries++;
				Log.LogGameState ("retry {0}: {1}", retries, url);
				www = new WWW (url);
			}
			return www.isDone;
		}
	}

	public bool HasError { get { return www.error != null; } }
	public string Error { get { return www.error; } }
	public string Text { get { return www.text; } }
	public byte[] Bytes { get { return www.bytes; } }

	public void Dispose ()
	{
		www.Dispose ();
	}

	public static string GetVersionedUrl (string path, string name, string version)
	{
		return path + "/" + name + "?v=" + version;
	}

	public static string GetVersionedUrl (string path, string name)
	{
		return GetVersionedUrl (path, name, DateTime.Now.Ticks.ToString ());
	}
}

public class IniFile
{
	public Dictionary<string, string> values = new Dictionary<string, string> ();

	public string GetValue (string key)
	{
		return values.GetValueOrDefault (key);
	}

	protected void Parse (string text)
	{
		foreach (string line in text.Split ('\n')) {
			// Lines without '=' or starting with it are skipped, a repeated key keeps its last
			// value, and Trim also drops the '\r' of CRLF lines.
			int i = line.IndexOf ('=');
			if (i > 0)
				values [line.Substring (0, i).Trim ()] = line.Substring (i + 1).Trim ();
		}
	}
}

public class LocalIniFile : IniFile
{
	string fname;

	public void Load (string fname)
	{
		this.fname = fname;
		if (File.Exists (fname))
			Parse (File.ReadAllText (fname));
	}

	public void SetValue (string key, string value, bool save)
	{
		values [key] = value;
		if (save)
			File.WriteAllLines (fname, values.Select (kv => kv.Key + "=" + kv.Value));
	}
}

public class RemoteIniFile : IniFile
{
	public string Error;
	public bool HasError { get { return Error != null; } }

	public IEnumerator Load (string url)
	{
		WWWLoader loader = new WWWLoader (url);
		// Yielding lets the frame loop go on while the download settles; Error and values mean
		// something only once the coroutine ends.
		while (!loader.IsDone)
			yield return 0;
		Error = loader.Error;
		if (!HasError)
			Parse (loader.Text);
		loader.Dispose ();
	}
}

public static class MyPlayerPrefs
{
	static LocalIniFile Open ()
	{
		LocalIniFile prefs = new LocalIniFile ();
		prefs.Load (Path.Combine (Application.persistentDataPath, "prefs.txt"));
		return prefs;
	}

	public static string GetString (string key, string def)
	{
		// Each call rereads prefs.txt, so a value written by SetString is seen at once, at the
		// cost of a file read per access.
		return Open ().GetValue (key) ?? def;
	}

	public static void SetString (string key, string value)
	{
		Open ().SetValue (key, value, true);
	}
}

public static class AppLoader
{
	public static LocalIniFile local_version_info;
	public static RemoteIniFile remote_version_info;

	public static void LoadLocalConfig ()
	{
		LocalIniFile ini = new LocalIniFile ();
		ini.Load (Path.Combine (Application.persistentDataPath, "config.txt"));
		ReflectionUtils.FromHashtable (new Hashtable (ini.values), App.config);
	}

	public static void ShowLoadError (Action retry)
	{
		int width = GUIScale.Scale (200), height = GUIScale.Scale (50);
		Rect rc = new Rect ((Screen.width - width) / 2, (Screen.height - height) / 2, width, height);
		// Declared before it is assigned so the lambda can refer to itself and unsubscribe.
		Action draw_fn = null;
		draw_fn = () => {
			if (GUI.Button (rc, "重试")) {
				App.OnGUIEvent2 -= draw_fn;
				retry ();
			}
		};
		App.OnGUIEvent2 += draw_fn;
	}
}
