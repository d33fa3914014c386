// Stand-in for UnityEngine's plain types (not the real engine): values, textures, logging,
// application facts and coroutine waits, with Unity's names and shapes.
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;

namespace UnityEngine
{
    /// <summary>
    /// Debug.Log, Debug.LogError and Debug.LogException here only write to standard output, so
    /// tests can read what they print by redirecting Console.Out; Unity sends them to the Editor
    /// console and log file instead.
    /// </summary>
    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogError(object message) => Console.WriteLine($"[Error] {message}");
        public static void LogException(Exception exception) => Console.WriteLine($"[Exception] {exception}");
    }

    public static class Application
    {
        private static readonly HttpClient Browser = new HttpClient();

        /// <summary>The project is the current directory, as in the Unity Editor.</summary>
        public static string dataPath => Path.Combine(Directory.GetCurrentDirectory(), "Assets");
        public static string identifier => "com.DefaultCompany." + new DirectoryInfo(Directory.GetCurrentDirectory()).Name;
        /// <summary>
        /// This is a fixed string, where Unity reports the version of the editor or player that is
        /// running.
        /// </summary>
        public static string unityVersion => "2021.3.16f1";

        /// <summary>
        /// Plays the browser: prints the address and sends a GET to it when it is on this machine,
        /// the only network there is here.
        /// </summary>
        public static void OpenURL(string url)
        {
            Console.WriteLine($"OpenURL: {url}");
            if (Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.Scheme.StartsWith("http") && uri.IsLoopback)
                Browser.GetAsync(uri).ContinueWith(t => t.Exception?.Handle(e => true));
        }
    }

    public static class SystemInfo
    {
        public static string deviceUniqueIdentifier => Convert.ToHexString(
            MD5.HashData(Encoding.UTF8.GetBytes(Environment.MachineName + Environment.UserName))).ToLowerInvariant();
    }

    public struct Resolution
    {
        public int width;
        public int height;
    }

    public static class Screen
    {
        /// <summary>
        /// This is always 1920x1080, where Unity reports the real display's current mode.
        /// </summary>
        public static Resolution currentResolution => new Resolution {width = 1920, height = 1080};
    }

    public static class Mathf
    {
        public static float Clamp(float value, float min, float max) => Math.Max(min, Math.Min(max, value));
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1, 1, 1);
    }

    public struct Color32
    {
        public byte r, g, b, a;
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new Vector2(0, 0);
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y) { this.x = x; this.y = y; z = 0; }
    }

    public struct Rect
    {
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public float x { get; set; }
        public float y { get; set; }
        public float width { get; set; }
        public float height { get; set; }
        public float xMin => x;
        public float yMin => y;
        public float xMax => x + width;
        public float yMax => y + height;
        public Vector2 center
        {
            get => new Vector2(x + width / 2, y + height / 2);
            set { x = value.x - width / 2; y = value.y - height / 2; }
        }
        public bool Contains(Vector2 p) => p.x >= xMin && p.x < xMax && p.y >= yMin && p.y < yMax;
        public override string ToString() => $"({x:0},{y:0} {width:0}x{height:0})";
    }

    public class Object
    {
        public string name { get; set; }
        /// <summary>
        /// This is false only for a null reference, while Unity also gives false for an object that
        /// has been destroyed.
        /// </summary>
        public static implicit operator bool(Object o) => !ReferenceEquals(o, null);
    }

    public class ScriptableObject : Object
    {
    }

    public static class Resources
    {
        public static Object[] FindObjectsOfTypeAll(Type type) =>
            UnityStandIn.Editor.Windows.Where(type.IsInstanceOfType).Cast<Object>().ToArray();
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
    }

    /// <summary>A blank pixel buffer of its size; nothing is drawn.</summary>
    public class Texture2D : Texture
    {
        private Color32[] _pixels;

        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
            _pixels = new Color32[width * height];
        }

        /// <summary>Takes a PNG's size from its header; other data keeps the texture as it is.</summary>
        public bool LoadImage(byte[] data)
        {
            // JPG data is refused here, though Unity's LoadImage decodes JPG as well as PNG.
            if (data.Length < 24 || data[1] != 'P' || data[2] != 'N' || data[3] != 'G') return false;
            width = (data[16] << 24) | (data[17] << 16) | (data[18] << 8) | data[19];
            height = (data[20] << 24) | (data[21] << 16) | (data[22] << 8) | data[23];
            _pixels = new Color32[width * height];
            return true;
        }

        public Color32[] GetPixels32() => (Color32[]) _pixels.Clone();
        public void SetPixels32(Color32[] pixels) => _pixels = (Color32[]) pixels.Clone();

        public void SetPixels(Color[] pixels) => _pixels = pixels.Select(c => new Color32
            {r = (byte) (c.r * 255), g = (byte) (c.g * 255), b = (byte) (c.b * 255), a = (byte) (c.a * 255)}).ToArray();

        /// <summary>Uploads to the GPU in Unity; there is none here.</summary>
        public void Apply()
        {
        }
    }

    public class WaitForSeconds
    {
        internal float m_Seconds;
        public WaitForSeconds(float seconds) => m_Seconds = seconds;
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public class UnityEvent
    {
        private UnityAction _listeners;
        public void AddListener(UnityAction call) => _listeners += call;
        public void Invoke() => _listeners?.Invoke();
    }
}
