/*
 * Each test writes a platform list, a version.txt and a GameBase.dll, types control texts through
 * the console, and checks the last loading message and the files in the persistent folder. xUnit
 * builds a fresh instance, and so a fresh folder, for each test. The constructor resets the
 * statics the runs share: both list urls, the persistent path and leftover GUI callbacks.
 */
using System;
using System.IO;
using UnityEngine;
using Xunit;

// The loader run as the player runs it, on a server of file:// urls in a temporary folder.
public class LoaderTests
{
	string dir = Directory.CreateTempSubdirectory ().FullName;

	public LoaderTests ()
	{
		Environment.SetEnvironmentVariable ("PLATFORM_URL", Url ("list.json"));
		Environment.SetEnvironmentVariable ("PLATFORM_URL2", null);
		Application.persistentDataPath = Directory.CreateDirectory (Path.Combine (dir, "persistent")).FullName;
		App.OnGUIEvent2 = null;
	}

	string Url (string name)
	{
		return new Uri (Path.Combine (dir, name)).AbsoluteUri;
	}

	string Platform (string name, string oldest_version = "1.0")
	{
		return "{\"name\": \"" + name + "\", \"res_url\": \"" + Url ("res") + "\", \"oldest_version\": \"" + oldest_version + "\"}";
	}

	void Serve (string list, string dll_version = "1", bool broken_dll = false)
	{
		string plugins = Directory.CreateDirectory (Path.Combine (dir, "res/share_data/plugins")).FullName;
		File.WriteAllText (Path.Combine (dir, "list.json"), list);
		File.WriteAllText (Path.Combine (dir, "res/version.txt"), "GameBase.dll=" + dll_version + "\n");
		File.WriteAllBytes (Path.Combine (plugins, "GameBase.dll"), broken_dll ? new byte[] { 1, 2, 3 } : File.ReadAllBytes (Path.Combine (AppContext.BaseDirectory, "GameBase.dll")));
	}

	string Run (string clicks, App app = null)
	{
		// Each line of clicks is one typed control text; once they run out, ReadLine gives null
		// and the loop stops.
		Console.SetIn (new StringReader (clicks));
		MonoBehaviour.Run (app ?? new App ());
		return App.DefaultLoadingMessage;
	}

	string Persistent (string name)
	{
		return File.ReadAllText (Path.Combine (Application.persistentDataPath, name));
	}

	[Fact]
	public void OnePlatformFetchesAndSavesGameBaseAndStartsIt ()
	{
		Serve ("[" + Platform ("S1") + "]");
		Assert.StartsWith ("game started", Run (""));
		Assert.Equal ("GameBase.dll=1", Persistent ("version.txt").Trim ());
		Assert.True (File.Exists (Path.Combine (Application.persistentDataPath, "GameBase.dll")));
	}

	[Fact]
	public void SelectionScreenChoicesReachTheGameAndLanguageIsKept ()
	{
		Serve ("[" + Platform ("S1", "9.0") + ", " + Platform ("S2") + "]");
		Assert.Equal ("game started, lang_id:tw, tex_quality2:2", Run ("繁体\n低画质\nS2\n"));
		Assert.Contains ("lang_id=tw", Persistent ("prefs.txt"));
		// Resetting the static shows that the second run takes tw back from prefs.txt.
		BuilderConfig.lang_id = "cn";
		Assert.StartsWith ("game started, lang_id:tw", Run ("S2\n"));
	}

	[Fact]
	public void SecondUrlIsUsedAndFailureOffersRetry ()
	{
		Serve ("[" + Platform ("S1") + "]");
		Environment.SetEnvironmentVariable ("PLATFORM_URL", Url ("missing.json"));
		Environment.SetEnvironmentVariable ("PLATFORM_URL2", Url ("list.json"));
		Assert.StartsWith ("game started", Run (""));

		Environment.SetEnvironmentVariable ("PLATFORM_URL2", Url ("missing2.json"));
		// One App serves both runs so Start doesn't run again. The first run stops on the failure
		// message with the retry button still registered, and the second clicks it after
		// PLATFORM_URL is fixed.
		App app = new App ();
		Assert.StartsWith (LocalLang.stat_get_platform_info_failed, Run ("", app));
		Environment.SetEnvironmentVariable ("PLATFORM_URL", Url ("list.json"));
		Assert.StartsWith ("game started", Run ("重试\n", app));
	}

	[Fact]
	public void EmptyListAndTooOldVersionStop ()
	{
		Serve ("[]");
		Assert.Equal ("no platform valid!", Run (""));
		foreach (string oldest in new[] { "2", "1.1" }) {
			Serve ("[" + Platform ("S1", oldest) + "]");
			// Both 2 and 1.1 are above 1.0.0 in major or minor, and the message is expected to
			// show them normalised as 2.0.0 and 1.1.0.
			Assert.Equal (string.Format (LocalLang.err_version_imcompare, "1.0.0", VersionConfigUtils.ConvertVersion (oldest)), Run (""));
		}
		// A newer build alone, 1.0.9, is still expected to start the game.
		Serve ("[" + Platform ("S1", "1.0.9") + "]");
		Assert.StartsWith ("game started", Run (""));
	}

	[Fact]
	public void CachedGameBaseIsReusedAndBrokenNewOneResetsVersion ()
	{
		Serve ("[" + Platform ("S1") + "]");
		Run ("");
		// A broken dll under the same version 1 still starts, so the cached copy is used. At
		// version 2 the broken download is expected to fail loading and reset the saved version to
		// 0.
		Serve ("[" + Platform ("S1") + "]", "1", true);
		Assert.StartsWith ("game started", Run (""));
		Serve ("[" + Platform ("S1") + "]", "2", true);
		Assert.Equal ("Cant load type:BaseMain", Run (""));
		Assert.Equal ("GameBase.dll=0", Persistent ("version.txt").Trim ());
	}
}
