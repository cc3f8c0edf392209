// Stand-in for the rest of the Unity engine that the scripts call (not the engine): time, log,
// layers, physics and render components as plain data, WWW, PlayerPrefs, Application.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace UnityEngine
{
    public static class Time
    {
        public static float deltaTime { get; internal set; }
        public static float timeSinceLevelLoad { get; internal set; }
    }

    public static class Debug
    {
        public static void Log(object message) { Console.WriteLine(message); }
    }

    /// <summary>The project's layers, as its tag manager settings name them.</summary>
    public static class LayerMask
    {
        static readonly string[] layers = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "Car", "myCar", "FriendCar" };
        public static int NameToLayer(string name) { return Array.IndexOf(layers, name); }
    }

    public class Rigidbody : Component
    {
        public bool detectCollisions = true, useGravity = true;
        public Vector3 velocity, angularVelocity;
    }

    public class Collider : Component
    {
        public bool isTrigger;
    }

    public class Material
    {
        public Color color = Color.white;
    }

    public class Renderer : Component
    {
        public Material[] materials = { new Material(), new Material() };
    }

    public class Texture2D : Object
    {
        readonly byte[] data;
        public Texture2D(byte[] data) { this.data = data; }
        public byte[] EncodeToPNG() { return data; }
    }

    /// <summary>A GET of an http(s) or file address, read off the main thread.</summary>
    public class WWW
    {
        static readonly System.Net.Http.HttpClient http = new System.Net.Http.HttpClient();
        volatile bool done;
        public byte[] bytes { get; private set; }
        public string error { get; private set; }
        public bool isDone { get { return done; } }
        public Texture2D texture { get { return bytes == null ? null : new Texture2D(bytes); } }

        public WWW(string url)
        {
            Task.Run(async () =>
            {
                try
                {
                    var uri = new Uri(url);
                    bytes = uri.IsFile ? File.ReadAllBytes(uri.LocalPath) : await http.GetByteArrayAsync(uri);
                }
                catch (Exception e) { error = e.Message; }
                done = true;
            });
        }
    }

    /// <summary>Kept in memory for the running app.</summary>
    public static class PlayerPrefs
    {
        static readonly Dictionary<string, string> strings = new Dictionary<string, string>();
        public static string GetString(string key, string defaultValue = "") { string v; return strings.TryGetValue(key, out v) ? v : defaultValue; }
        public static void SetString(string key, string value) { strings[key] = value; }
        public static void DeleteAll() { strings.Clear(); }
    }

    public class WaitForSeconds
    {
        internal readonly float seconds;
        internal float until;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public enum NetworkReachability { NotReachable, ReachableViaLocalAreaNetwork }

    public static class Application
    {
        /// <summary>The device's connection; set by whoever runs the device.</summary>
        public static NetworkReachability internetReachability = NetworkReachability.ReachableViaLocalAreaNetwork;
        /// <summary>Scenes are assets: loading one only records its name.</summary>
        public static string loadedLevelName { get; private set; }
        public static void LoadLevel(string name) { loadedLevelName = name; }
    }

    public enum SendMessageOptions { RequireReceiver, DontRequireReceiver }

    [AttributeUsage(AttributeTargets.Field)]
    public class HideInInspector : Attribute { }

    [AttributeUsage(AttributeTargets.Method)]
    public class ContextMenu : Attribute
    {
        public readonly string menuItem;
        public ContextMenu(string menuItem) { this.menuItem = menuItem; }
    }
}
