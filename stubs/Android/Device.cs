// Stand-in for the Android side (not rebuilt): the device, the game's Java activity with the PA
// platform SDK behind it, and Unity's Java player class. Reached through AndroidJavaClass by the
// Java class's last name. The activity's PA calls only keep what they were told.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Android
{
    /// <summary>com.unity3d.player.UnityPlayer</summary>
    public static class UnityPlayer
    {
        /// <summary>The running app, set by whoever launches it.</summary>
        public static UnityPlayerNativeActivity currentActivity;

        /// <summary>How Java reaches the game: the named GameObject gets the message.</summary>
        public static void UnitySendMessage(string objectName, string method, string message)
        {
            GameObject.Find(objectName).SendMessage(method, message);
        }
    }

    public class PackageInfo
    {
        public string versionName;
        public int versionCode;
    }

    public class PackageManager
    {
        readonly string packageName;
        readonly PackageInfo info;
        internal PackageManager(string packageName, PackageInfo info) { this.packageName = packageName; this.info = info; }

        public PackageInfo getPackageInfo(string name, int flags)
        {
            if (name != packageName) throw new Exception("android.content.pm.PackageManager$NameNotFoundException: " + name);
            return info;
        }
    }

    /// <summary>UnityPlayerNativeActivity: the app, and the PA platform's calls.</summary>
    public class UnityPlayerNativeActivity
    {
        /// <summary>Every PA call, as "method(arguments)".</summary>
        public static readonly List<string> told = new List<string>();
        /// <summary>The PA account's avatar address, as the platform has it.</summary>
        public static string avatar = string.Empty;

        readonly PackageManager packageManager;
        readonly string packageName;

        public UnityPlayerNativeActivity(string packageName, string versionName, int versionCode)
        {
            this.packageName = packageName;
            packageManager = new PackageManager(packageName, new PackageInfo { versionName = versionName, versionCode = versionCode });
        }

        public string getPackageName() { return packageName; }
        public PackageManager getPackageManager() { return packageManager; }

        static void Tell(string method, params object[] args) { told.Add(method + "(" + string.Join(", ", args) + ")"); }
        public static void initPA() { Tell("initPA"); }
        public static void launchPA(string name, string currency, int cash) { Tell("launchPA", name, currency, cash); }
        public static void setInfo(string name, string currency, int cash) { Tell("setInfo", name, currency, cash); }
        public static void gamePlay(string info) { Tell("gamePlay", info); }
        public static void submitGameScore(int score) { Tell("submitGameScore", score); }
        public static string getPAAvatar() { Tell("getPAAvatar"); return avatar; }
        public static bool isOnline() { Tell("isOnline"); return Application.internetReachability != NetworkReachability.NotReachable; }
        public static void handleMBizEvent() { Tell("handleMBizEvent"); }
        public static void initBeforePlay() { Tell("initBeforePlay"); }
    }
}
