/*
 * On Start the component stores itself in main and starts a GameLoaderControl. Each OnGUI frame
 * then draws DefaultLoadingMessage in a strip across the top and runs the callbacks in
 * OnGUIEvent2. The static fields hold the state the loader shares between frames, and GUIScale
 * sizes pixels for a 640-high design.
 */
using System;
using UnityEngine;

public class App : MonoBehaviour
{
	public static App main;
	public static string DefaultLoadingMessage;
	public static PlatformSDK sdk = new PlatformSDK ();
	public static AppConfig config = new AppConfig ();
	/// <summary>
	/// Drawing callbacks run once per OnGUI frame until they are removed; ShowLoadError adds its
	/// button here.
	/// </summary>
	public static Action OnGUIEvent2;

	void Start ()
	{
		main = this;
		new GameLoaderControl ().StartGame ();
	}

	void OnGUI ()
	{
		GUI.Label (new Rect (0, 0, Screen.width, GUIScale.Scale (30)), DefaultLoadingMessage);
		if (OnGUIEvent2 != null)
			OnGUIEvent2 ();
	}
}

public class AppConfig
{
	public int tex_quality2;
}

public static class BuilderConfig
{
	public static string ly_name, local_version = "1.0.0", lang_id = "cn";
}

public static class Config
{
	public static string res_url;
	public static string ShareAssetbundlesUrl { get { return res_url; } }
}

public static class LocalLang
{
	public static string stat_get_platform_info = "正在获取平台信息...";
	public static string stat_get_platform_info_failed = "获取平台信息失败";
	public static string stat_select_platform = "请选择平台";
	public static string stat_load_gamebase = "正在加载游戏...";
	public static string err_version_imcompare = "版本过低，当前版本{0}，最低版本{1}，请更新";
	public static string stat_run_gamebase = "正在启动游戏...";
}

public class PlatformInfo
{
	public string name, res_url, report_url, oldest_version, default_version;
}

public class PlatformSimpleInfo
{
	public string url, url2;
}

public interface IGamePlugin
{
	void Start ();
}

public static class Log
{
	public static void LogGameState (string fmt, params object[] args)
	{
		Debug.Log ("[GameState] " + (args.Length > 0 ? string.Format (fmt, args) : fmt));
	}
}

public static class GUIScale
{
	public static int Scale (int size)
	{
		// Multiplies before dividing so integer division loses little: 30 on a 720-high screen
		// gives 30*720/640 = 33.
		return size * Screen.height / 640;
	}
}
