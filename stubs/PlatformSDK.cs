// Stand-in for the channel's SDK (a sign-in service, not rebuilt): the platform list's addresses come
// from the settings PLATFORM_URL and PLATFORM_URL2.
using System;
using UnityEngine;

public class PlatformSDK
{
	public bool IsSupported = true;

	public void NdLogin ()
	{
		Debug.Log ("[SDK] login, channel:" + BuilderConfig.ly_name);
	}

	public PlatformSimpleInfo GetPlatformInfo ()
	{
		return new PlatformSimpleInfo { url = Environment.GetEnvironmentVariable ("PLATFORM_URL"), url2 = Environment.GetEnvironmentVariable ("PLATFORM_URL2") };
	}
}

// Stand-in for the native plugins (the Ewan channel SDK and the crash reporter, services not rebuilt).
public static class PluginUtils
{
	public static void InitEwan ()
	{
		Debug.Log ("[SDK] Ewan init");
	}

	public static void InitCrashReport (string url)
	{
		Debug.Log ("[SDK] crash report init, url:" + url);
	}
}
