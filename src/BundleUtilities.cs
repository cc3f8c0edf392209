/*
 * Reads the running Android app's package name, version name and version code through Unity's Java
 * bridge. Each getter fetches the current activity from UnityPlayer, asks its PackageManager for
 * PackageInfo with flags 0 and reads a field from it. Nothing is cached, so every read repeats the
 * Java calls.
 */
using UnityEngine;

public class BundleUtilities
{
    public static string BundleIdentifier
    {
        get
        {
            return CurrentActivity.Call<string>("getPackageName");
        }
    }

    public static string BundleVersion
    {
        get
        {
            AndroidJavaObject currentActivity = CurrentActivity;
            string packageName = currentActivity.Call<string>("getPackageName");
            // Passing the activity already fetched lets GetPackageInfo skip a second UnityPlayer
            // lookup; options 0 asks for no extra PackageInfo data.
            AndroidJavaObject packageInfo = GetPackageInfo(packageName, currentActivity, 0);
            return packageInfo.Get<string>("versionName");
        }
    }

    public static int BundleVersionCode
    {
        get
        {
            AndroidJavaObject currentActivity = CurrentActivity;
            string packageName = currentActivity.Call<string>("getPackageName");
            AndroidJavaObject packageInfo = GetPackageInfo(packageName, currentActivity, 0);
            return packageInfo.Get<int>("versionCode");
        }
    }

    private static AndroidJavaObject CurrentActivity
    {
        get
        {
            AndroidJavaClass unityPlayer = new AndroidJavaClass("com.unity3d.player.UnityPlayer");

            return unityPlayer.GetStatic<AndroidJavaObject>("currentActivity");
        }
    }

    /// <summary>
    /// A null activity falls back to CurrentActivity, and options goes unchanged to getPackageInfo
    /// as its flags.
    /// </summary>
    private static AndroidJavaObject GetPackageInfo(string packageName, AndroidJavaObject currentActivity = null, int options = 0)
    {
        if (currentActivity == null)
        {
            currentActivity = CurrentActivity;
        }

        AndroidJavaObject packageManager = currentActivity.Call<AndroidJavaObject>("getPackageManager");
        return packageManager.Call<AndroidJavaObject>("getPackageInfo", packageName, options);
    }
}
