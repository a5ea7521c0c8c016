/*
 * Boots the game in a chain of coroutines run on App.main. StartGame starts _GetPlatformInfo,
 * which fetches a JSON platform list from an SDK-supplied URL, with an optional second URL as
 * fallback. A single platform goes straight to _EnterPlatform; several first go through the
 * on-screen picker in _SelectPlatform. _EnterPlatform checks versions, loads the local and remote
 * version files, and takes GameBase.dll from disk or the network. It then loads that DLL by
 * reflection and starts its BaseMain type. Network failures set a loading status and hand
 * StartGame to AppLoader.ShowLoadError as the retry action, so a retry repeats the whole chain.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using System.IO;
using System.Text;

public class GameLoaderControl
{  
	/// <summary>
	/// Holds the platform picked in _EnterPlatform and stays null until that step runs.
	/// </summary>
	public GameLoaderModel model = new GameLoaderModel ();

	/// <summary>
	/// Also used as the retry callback, so each retry starts again from the SDK login/init and
	/// platform-info fetch.
	/// </summary>
	public void StartGame()
	{
        App.main.StartCoroutine(_GetPlatformInfo());
	}

	private void SetLoadingStatus(string msg)
	{
        App.DefaultLoadingMessage = msg;
	}

	IEnumerator _GetPlatformInfo()
	{
		SetLoadingStatus (LocalLang.stat_get_platform_info);

        // For these ly_name values, and only when the SDK is supported, SDK login is started
        // before the platform request.
        if (App.sdk.IsSupported && (BuilderConfig.ly_name == "downjoy" || BuilderConfig.ly_name == "qitian" || BuilderConfig.ly_name == "anzhi" || BuilderConfig.ly_name == "kl2" || BuilderConfig.ly_name == "kl3"|| BuilderConfig.ly_name == "kl4" || BuilderConfig.ly_name == "kl5"
            || BuilderConfig.ly_name == "baiduDK" || BuilderConfig.ly_name == "wxwztw" || BuilderConfig.ly_name == "qitian2" || BuilderConfig.ly_name == "qitian3"
            || BuilderConfig.ly_name == "mzw" || BuilderConfig.ly_name == "pps" || BuilderConfig.ly_name == "mms" || BuilderConfig.ly_name == "pptv" || BuilderConfig.ly_name == "egame" || BuilderConfig.ly_name == "wxwz_vn" || BuilderConfig.ly_name == "wxwz_vnly" 
            || BuilderConfig.ly_name == "unipay" || BuilderConfig.ly_name == "wxwzvn_cb"))
            App.sdk.NdLogin();

		// The ewan, ewan2 and ewan3 builds all run the same initialisation.
		if(App.sdk.IsSupported && BuilderConfig.ly_name == "ewan")
			PluginUtils.InitEwan ();

		if(App.sdk.IsSupported && BuilderConfig.ly_name == "ewan2")
			PluginUtils.InitEwan ();

		if(App.sdk.IsSupported && BuilderConfig.ly_name == "ewan3")
			PluginUtils.InitEwan ();

        PlatformSimpleInfo sinfo = App.sdk.GetPlatformInfo();

        Log.LogGameState("_GetPlatformInfo, url:" + sinfo.url);

        WWWLoader loader = new WWWLoader(FillUrlParams(sinfo.url));

		// When a fallback URL exists, the primary loader's MaxRetry is set to 1 before the switch
		// to url2.
		if (!string.IsNullOrEmpty(sinfo.url2)) 
		{
			loader.MaxRetry = 1;
		}

		// Polls once per frame until the request finishes, with or without error.
		while (!loader.IsDone) 
		{
			yield return 0;
		}

		// Only one fallback attempt is made; an error from url2 falls through to the failure
		// branch below.
		if (loader.HasError && !string.IsNullOrEmpty(sinfo.url2))
		{
            Log.LogGameState("_GetPlatformInfo, url2:" + sinfo.url2);

            // The failed loader is disposed before its variable is reused.
            loader.Dispose ();
            loader = new WWWLoader(FillUrlParams(sinfo.url2));
			while (!loader.IsDone) 
			{
				yield return 0;
			}
		}

		if (loader.HasError) {
			SetLoadingStatus (LocalLang.stat_get_platform_info_failed + " " + loader.Error);
			loader.Dispose ();
            AppLoader.ShowLoadError(StartGame);

			yield break;
		}
		List<PlatformInfo> list = new List<PlatformInfo>();

		// The response must decode to an array of objects; ReflectionUtils copies each Hashtable's
		// keys onto the PlatformInfo fields.
		ArrayList arr = MiniJSON.JsonDecode (loader.Text) as ArrayList;
	
		loader.Dispose ();
		
		foreach (Hashtable ht in arr) {
			PlatformInfo info = new PlatformInfo ();
			ReflectionUtils.FromHashtable (ht, info);
			// Both version strings are normalised here, before _EnterPlatform compares
			// oldest_version against the local version.
			info.oldest_version = VersionConfigUtils.ConvertVersion (info.oldest_version);
			info.default_version = VersionConfigUtils.ConvertVersion (info.default_version);

            list.Add(info);		
		}

		// An empty list only sets a status with no retry offered, while a single entry skips the
		// picker.
		if (list.Count == 0) {
			SetLoadingStatus ("no platform valid!");
		} else	if (list.Count == 1) {
            App.main.StartCoroutine(_EnterPlatform(list[0]));
		} else {
            App.main.StartCoroutine(_SelectPlatform(list));
		}
	}

	/// <summary>
	/// Appends os_name (always "android"), ly_name and version, joining with "&amp;" if the URL
	/// already has "?" and with "?" otherwise. For example, "base" becomes
	/// "base?os_name=android&amp;ly_name=X&amp;version=Y".
	/// </summary>
	static string FillUrlParams(string url)
	{
		string param_str=string.Format("os_name={0}&ly_name={1}&version={2}",
			"android", BuilderConfig.ly_name, BuilderConfig.local_version);

		string s = url.IndexOf ("?") >= 0 ? "&" : "?";

		string ret = url + s + param_str;

		Log.LogGameState("FillUrlParams, url2:{0}", ret);

		return ret;
	}

	IEnumerator _SelectPlatform(List<PlatformInfo> list)
	{
        Log.LogGameState("_SelectPlatform, count:{0}", list.Count);

        SetLoadingStatus (LocalLang.stat_select_platform);

		PlatformInfo sel = null;

		int length = list.Count;

		// Buttons are stacked vertically in a block btn_add*length high, centred on screen; three
		// platforms with a scaled 50 height and 10 gap give a block 180 high.
		int btn_width = GUIScale.Scale (200);
		int btn_height = GUIScale.Scale (50);
		int btn_gap = GUIScale.Scale (10);
		int btn_add = btn_height + btn_gap;
		Rect btn_list_rc = new Rect (0, 0, btn_width, btn_add * length);
		btn_list_rc.x = (Screen.width - btn_list_rc.width) / 2;
		btn_list_rc.y = (Screen.height - btn_list_rc.height) / 2;

		// The row width subtracts one step: with scaled widths of 80 and gaps of 10 it is 9*90-90
		// = 720, centred horizontally.
		int tgl_count = 9;
		int tgl_width = GUIScale.Scale (80);
		int tgl_height = GUIScale.Scale (30);
		int tgl_gap = GUIScale.Scale(10);
		int tgl_add = tgl_width + tgl_gap;
		int tgl_total_width = tgl_count * tgl_add - tgl_add;
		Rect tgl_list_rc = new Rect (0, 0, tgl_total_width, tgl_height);
		tgl_list_rc.x = (Screen.width - tgl_list_rc.width) / 2;
		// Places the toggle row directly under the button block.
		tgl_list_rc.y = btn_list_rc.yMax;

		// Runs on every OnGUI event while subscribed. A clicked button sets sel, which ends the
		// wait loop below, and break skips drawing the remaining buttons for that pass.
		Action draw_fn = () => {
			Rect rc1 = new Rect(btn_list_rc.x, btn_list_rc.y, btn_width, btn_height);

			for (int i = 0; i < length; ++i) {
				PlatformInfo info = list [i];
				if (GUI.Button (rc1, info.name)) {
					sel = info;
					break;
				}
				rc1.y += btn_add;
			}

			Rect tgl_rc=new Rect(tgl_list_rc.x, tgl_list_rc.y, tgl_width, tgl_height);

			// Each toggle acts as a radio button. It is drawn checked when its value is the
			// current one and assigns that value when it returns true. Clicking an already checked
			// toggle returns false, so the choice stays put.
			if(GUI.Toggle(tgl_rc, App.config.tex_quality2==1, "高画质")) {
				App.config.tex_quality2=1;
			}
			tgl_rc.x += tgl_add;

			if(GUI.Toggle(tgl_rc, App.config.tex_quality2==2, "低画质")) {
				App.config.tex_quality2=2;
			}
			tgl_rc.x += tgl_add;

			if(GUI.Toggle(tgl_rc, BuilderConfig.lang_id=="cn", "简体")) {
				BuilderConfig.lang_id="cn";
			}
			tgl_rc.x += tgl_add;

			if(GUI.Toggle(tgl_rc, BuilderConfig.lang_id=="tw", "繁体")) {
				BuilderConfig.lang_id="tw";
			}
			tgl_rc.x += tgl_add;

			if(GUI.Toggle(tgl_rc, BuilderConfig.lang_id=="vn", "越南")) {
				BuilderConfig.lang_id="vn";
			}
			tgl_rc.x += tgl_add;

			if(GUI.Toggle(tgl_rc, BuilderConfig.lang_id=="th", "泰国")) {
				BuilderConfig.lang_id="th";
			}

			tgl_rc.x += tgl_add;

			if(GUI.Toggle(tgl_rc, BuilderConfig.lang_id=="en", "英语")) {
				BuilderConfig.lang_id="en";
			}
			tgl_rc.x += tgl_add;

			if(GUI.Toggle(tgl_rc, BuilderConfig.lang_id=="kr", "韩国")) {
				BuilderConfig.lang_id="kr";
			}
			tgl_rc.x += tgl_add;

			if(GUI.Toggle(tgl_rc, BuilderConfig.lang_id=="id", "印尼")) {
				BuilderConfig.lang_id="id";
			}
			tgl_rc.x += tgl_add;
		};

		// The saved language is read before the UI is shown so the toggles start on it; the
		// current lang_id is the default.
		BuilderConfig.lang_id = MyPlayerPrefs.GetString ("lang_id", BuilderConfig.lang_id);

        App.OnGUIEvent2 += draw_fn;

        // Waits a frame at a time until a button sets sel.
        while (sel==null)
			yield return 0;

        // Unsubscribing removes the picker from the screen.
        App.OnGUIEvent2 -= draw_fn;

		// Persists the language choice, which is read back on the next pass through this screen.
		MyPlayerPrefs.SetString ("lang_id", BuilderConfig.lang_id);

        App.main.StartCoroutine(_EnterPlatform(sel));
	}

	IEnumerator _EnterPlatform(PlatformInfo pi)
	{
        Log.LogGameState("_EnterPlatform");

        SetLoadingStatus (LocalLang.stat_load_gamebase);

		// res_url has to be set before LoadLocalConfig runs.
		model.platform = pi;
        Config.res_url = pi.res_url;

		AppLoader.LoadLocalConfig();

		//require report url set after config loaded
		if (!string.IsNullOrEmpty (pi.report_url)) 
		{
			PluginUtils.InitCrashReport(pi.report_url);
		}



		//check version compare
		VersionNum local_ver = new VersionNum (BuilderConfig.local_version);
		VersionNum remote_ver = new VersionNum (pi.oldest_version);

        Log.LogGameState("Check version, local:{0}, remote:{1}", local_ver, remote_ver);

        // Only major and minor parts are compared; a local build below the platform's oldest
        // version stops here with no retry offered.
        if (local_ver.IsMajorMinorLess (remote_ver)) {
			SetLoadingStatus (string.Format(LocalLang.err_version_imcompare, local_ver, remote_ver));
			yield break;
		}

		string local_path = Application.persistentDataPath;

		// Kept on AppLoader so other loaders can reuse the same version data.
		LocalIniFile local_vi = AppLoader.local_version_info = new LocalIniFile();

		string local_fname=Path.Combine(local_path, "version.txt");

        Log.LogGameState("load local version:{0}", local_fname);

        local_vi.Load(local_fname);

		string remote_path = Config.ShareAssetbundlesUrl;

		RemoteIniFile remote_vi = AppLoader.remote_version_info = new RemoteIniFile();

		string remote_url=WWWLoader.GetVersionedUrl(remote_path, "version.txt");

        Log.LogGameState("load remote version:{0}", remote_url);

        // Waits for the remote version file coroutine to finish before reading HasError.
        yield return App.main.StartCoroutine(remote_vi.Load(remote_url));

		if (remote_vi.HasError) {
			SetLoadingStatus("load version failed: " + remote_vi.Error);
            AppLoader.ShowLoadError(StartGame);

			yield break;
		}

		string base_type_name="BaseMain";

		string dll_name="GameBase.dll";

		Type base_type = null;
		
		byte[] bytes = null;

        Log.LogGameState("use www dll: {0}", dll_name);
        //use dll
        string remote_version_num = remote_vi.GetValue(dll_name);
        string local_version_num = local_vi.GetValue(dll_name);

        //load local gamebase
        string local_dll_fname = Path.Combine(local_path, dll_name);
        // The cached DLL is reused only if the file exists and its recorded version equals the
        // remote one. A missing local entry always forces a download.
        if (File.Exists(local_dll_fname) && local_version_num != null && local_version_num == remote_version_num)
        {
            Log.LogGameState("load local dll:{0}", local_dll_fname);

            bytes = File.ReadAllBytes(local_dll_fname);
        }
        else
        {
            string rel_pathname = "share_data/plugins/" + dll_name;
            string url = WWWLoader.GetVersionedUrl(remote_path, rel_pathname, remote_version_num);

            WWWLoader www = new WWWLoader(url);

            Log.LogGameState("load remote dll:{0}", url);

            while (!www.IsDone)
                yield return 0;

            if (www.HasError)
            {
                www.Dispose();
                SetLoadingStatus("load www failed:" + dll_name);
                AppLoader.ShowLoadError(StartGame);

                yield break;
            }
            bytes = www.Bytes;

            www.Dispose();

            Log.LogGameState("save lcoal dll");
            // The cached DLL is overwritten first and its version recorded afterwards, so the next
            // launch can match it.
            File.WriteAllBytes(local_dll_fname, bytes);

            local_vi.SetValue(dll_name, remote_version_num, true);
        }

        Assembly asm = null;
        try
        {
            Log.LogGameState("load assembly");
            // Loads the assembly from raw bytes; any exception is caught and base_type stays null.
            asm = Assembly.Load(bytes);

            base_type = asm.GetType(base_type_name);
        }
        catch (System.Exception e)
        {
            SetLoadingStatus("load assembly failed:" + e.Message);
        }

        if (base_type == null)
        {
            // Recording "0" makes the cache check fail next launch unless the remote version is
            // "0", which forces a fresh download.
            local_vi.SetValue(dll_name, "0", true);

            SetLoadingStatus("Cant load type:" + base_type_name);

            yield break;
        }


		SetLoadingStatus (LocalLang.stat_run_gamebase);
        Log.LogGameState("start gamebase");

		// Creates the instance through its parameterless constructor, and Start hands control to
		// the game code.
		IGamePlugin gamebase = Activator.CreateInstance(base_type) as IGamePlugin;

		gamebase.Start();	
	}
}

/// <summary>
/// Shared state filled in during loading.
/// </summary>
public class GameLoaderModel
{
	public PlatformInfo platform;
}
