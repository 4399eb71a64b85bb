// Stand-in for the Unity engine's Application, Screen, QualitySettings, SystemInfo, Time, Debug, Random, KeyCode,
// LayerMask and script attributes (see README.md): values are what was set; Time follows EngineLoop's stepping.
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
    public enum RuntimePlatform
    {
        OSXEditor = 0, OSXPlayer = 1, WindowsPlayer = 2, WindowsEditor = 7, IPhonePlayer = 8, Android = 11,
        LinuxPlayer = 13, LinuxEditor = 16, WebGLPlayer = 17, LinuxServer = 41, WindowsServer = 42, OSXServer = 43,
    }

    public enum FullScreenMode { ExclusiveFullScreen = 0, FullScreenWindow = 1, MaximizedWindow = 2, Windowed = 3 }

    public static class Application
    {
        /// <summary>
        /// This is always false because nothing sets it. In Unity it is true when the player was
        /// started in batch mode.
        /// </summary>
        public static bool isBatchMode { get; }
        /// <summary>
        /// This is fixed to LinuxPlayer whatever the host is. Unity reports the platform the player
        /// actually runs on.
        /// </summary>
        public static RuntimePlatform platform { get; } = RuntimePlatform.LinuxPlayer;
        public static bool runInBackground { get; set; }
        public static int targetFrameRate { get; set; } = -1;

        // Stand-in only: the last address given to OpenURL, and whether Quit was asked for.
        public static string LastOpenedURL { get; private set; }
        public static bool QuitRequested { get; private set; }

        public static void OpenURL(string url)
        {
            LastOpenedURL = url;
            // Nothing is opened: the address is only kept and printed. Unity hands it to the
            // system's browser or URL handler.
            Console.Out.WriteLine("OpenURL: " + url);
        }

        public static void Quit() => Quit(0);

        public static void Quit(int exitCode)
        {
            // Only the flag is set, and the exit code is dropped. Unity shuts the player down, and
            // ignores the call in the editor.
            if (QuitRequested) return;
            QuitRequested = true;
        }
    }

    public static class Screen
    {
        private static int s_width = 1920, s_height = 1080;
        private static FullScreenMode s_mode = FullScreenMode.Windowed;

        public static int width => s_width;
        public static int height => s_height;

        public static bool fullScreen
        {
            get => s_mode != FullScreenMode.Windowed;
        }

        public static void SetResolution(int width, int height, FullScreenMode fullscreenMode)
        {
            // The change applies at once. Unity switches resolution only when the current frame
            // ends, so width and height change later there.
            s_width = width;
            s_height = height;
            s_mode = fullscreenMode;
        }
    }

    public static class QualitySettings
    {
        public static int vSyncCount { get; set; } = 1;
    }

    public static class SystemInfo
    {
        /// <summary>
        /// This is fixed to Null. Unity reports Null only when the player runs without graphics.
        /// </summary>
        public static Rendering.GraphicsDeviceType graphicsDeviceType => Rendering.GraphicsDeviceType.Null;
    }

    public static class Time
    {
        internal static double s_time, s_fixedTime, s_unscaledTime, s_realtime;
        internal static bool s_inFixedStep;
        private static float s_deltaTime, s_unscaledDeltaTime;
        private static int s_frameCount;
        private static float s_fixedDeltaTime = 0.02f;
        private static float s_timeScale = 1f;

        public static float time => (float)(s_inFixedStep ? s_fixedTime : s_time);
        public static float deltaTime => s_inFixedStep ? s_fixedDeltaTime : s_deltaTime;
        public static float unscaledTime => (float)s_unscaledTime;
        public static float unscaledDeltaTime => s_unscaledDeltaTime;
        public static float realtimeSinceStartup => (float)s_realtime;
        public static int frameCount => s_frameCount;

        public static float fixedDeltaTime
        {
            get => s_fixedDeltaTime;
        }

        public static float timeScale
        {
            get => s_timeScale;
        }

        internal static void BeginFrame(float dt)
        {
            s_frameCount++;
            s_unscaledDeltaTime = dt;
            s_unscaledTime += dt;
            s_realtime += dt;
            // dt is used as given, while Unity caps a frame's deltaTime at Time.maximumDeltaTime,
            // so a long step is not shortened here. timeScale stays 1 because nothing sets it.
            s_deltaTime = dt * s_timeScale;
            s_time += s_deltaTime;
        }
    }

    public static class Debug
    {
        public static void LogWarning(object message) => Console.Out.WriteLine(message);
        public static void LogError(object message) => Console.Error.WriteLine(message);

        public static void LogException(Exception exception)
        {
            var lines = new List<string> { $"{exception.GetType().Name}: {exception.Message}" };
            foreach (string line in (exception.StackTrace ?? "").Split('\n'))
            {
                string l = line.TrimEnd('\r');
                if (l.Length == 0 || l.Contains("System.Reflection.") || l.Contains("InvokeStub_")
                    || l.Contains("System.RuntimeMethodHandle")) continue;
                lines.Add(l);
            }
            Console.Error.WriteLine(string.Join("\n", lines));
        }

        public static void LogException(Exception exception, Object context) => LogException(exception);
    }

    public static class Random
    {
        private static System.Random s_rng = new System.Random();

        // [0, 1] inclusive, as the engine documents.
        public static float value => (float)(s_rng.Next(0, 16777217) / 16777216.0);

        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (maxInclusive - minInclusive) * value;

        public static Vector3 onUnitSphere
        {
            get
            {
                float z = Range(-1f, 1f), a = Range(0f, 2f * MathF.PI);
                float r = MathF.Sqrt(Math.Max(0f, 1f - z * z));
                return new Vector3(r * MathF.Cos(a), r * MathF.Sin(a), z);
            }
        }

        public static Vector3 insideUnitSphere => onUnitSphere * MathF.Cbrt(value);

        public static Quaternion rotation => Quaternion.Euler(Range(0f, 360f), Range(0f, 360f), Range(0f, 360f));
    }

    public struct LayerMask
    {
        // The layer names in use (the engine's built-in ones and the game's); other indices have no name.
        private static readonly string[] s_names = BuildNames();

        private static string[] BuildNames()
        {
            var n = new string[32];
            n[0] = "Default"; n[1] = "TransparentFX"; n[2] = "Ignore Raycast"; n[4] = "Water"; n[5] = "UI";
            n[8] = "effect"; n[9] = "character"; n[10] = "piece"; n[11] = "terrain"; n[12] = "item"; n[13] = "ghost";
            n[14] = "character_trigger"; n[15] = "static_solid"; n[16] = "piece_nonsolid"; n[17] = "character_ghost";
            n[18] = "hitbox"; n[19] = "skybox"; n[20] = "Default_small"; n[21] = "WaterVolume"; n[22] = "weapon";
            n[23] = "blocker"; n[24] = "pathblocker"; n[25] = "viewblock"; n[26] = "character_net";
            n[27] = "character_noenv"; n[28] = "vehicle"; n[29] = "smoke";
            return n;
        }

        private int m_Mask;

        public static implicit operator int(LayerMask mask) => mask.m_Mask;
        public static implicit operator LayerMask(int intVal) => new LayerMask { m_Mask = intVal };

        public static string LayerToName(int layer) => layer >= 0 && layer < 32 ? s_names[layer] ?? "" : "";

        public static int NameToLayer(string layerName)
        {
            if (layerName == null) return -1;
            return Array.IndexOf(s_names, layerName);
        }

        public static int GetMask(params string[] layerNames)
        {
            if (layerNames == null) throw new ArgumentNullException(nameof(layerNames));
            int mask = 0;
            foreach (string n in layerNames)
            {
                int layer = NameToLayer(n);
                if (layer != -1) mask |= 1 << layer;
            }
            return mask;
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0;
        public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Clear = 12, Return = 13, Pause = 19, Escape = 27, Space = 32,
        Exclaim = 33, DoubleQuote = 34, Hash = 35, Dollar = 36, Percent = 37, Ampersand = 38, Quote = 39,
        LeftParen = 40, RightParen = 41, Asterisk = 42, Plus = 43, Comma = 44, Minus = 45, Period = 46, Slash = 47,
        Alpha0 = 48, Alpha1 = 49, Alpha2 = 50, Alpha3 = 51, Alpha4 = 52, Alpha5 = 53, Alpha6 = 54, Alpha7 = 55,
        Alpha8 = 56, Alpha9 = 57, Colon = 58, Semicolon = 59, Less = 60, Equals = 61, Greater = 62, Question = 63,
        At = 64, LeftBracket = 91, Backslash = 92, RightBracket = 93, Caret = 94, Underscore = 95, BackQuote = 96,
        A = 97, B = 98, C = 99, D = 100, E = 101, F = 102, G = 103, H = 104, I = 105, J = 106, K = 107, L = 108,
        M = 109, N = 110, O = 111, P = 112, Q = 113, R = 114, S = 115, T = 116, U = 117, V = 118, W = 119, X = 120,
        Y = 121, Z = 122, LeftCurlyBracket = 123, Pipe = 124, RightCurlyBracket = 125, Tilde = 126, Delete = 127,
        Keypad0 = 256, Keypad1 = 257, Keypad2 = 258, Keypad3 = 259, Keypad4 = 260, Keypad5 = 261, Keypad6 = 262,
        Keypad7 = 263, Keypad8 = 264, Keypad9 = 265, KeypadPeriod = 266, KeypadDivide = 267, KeypadMultiply = 268,
        KeypadMinus = 269, KeypadPlus = 270, KeypadEnter = 271, KeypadEquals = 272,
        UpArrow = 273, DownArrow = 274, RightArrow = 275, LeftArrow = 276, Insert = 277, Home = 278, End = 279,
        PageUp = 280, PageDown = 281,
        F1 = 282, F2 = 283, F3 = 284, F4 = 285, F5 = 286, F6 = 287, F7 = 288, F8 = 289, F9 = 290, F10 = 291,
        F11 = 292, F12 = 293, F13 = 294, F14 = 295, F15 = 296,
        Numlock = 300, CapsLock = 301, ScrollLock = 302, RightShift = 303, LeftShift = 304, RightControl = 305,
        LeftControl = 306, RightAlt = 307, LeftAlt = 308, RightCommand = 309, LeftCommand = 310, LeftWindows = 311,
        RightWindows = 312, AltGr = 313, Help = 315, Print = 316, SysReq = 317, Break = 318, Menu = 319,
        Mouse0 = 323, Mouse1 = 324, Mouse2 = 325, Mouse3 = 326, Mouse4 = 327, Mouse5 = 328, Mouse6 = 329,
        JoystickButton0 = 330, JoystickButton1 = 331, JoystickButton2 = 332, JoystickButton3 = 333,
        JoystickButton4 = 334, JoystickButton5 = 335, JoystickButton6 = 336, JoystickButton7 = 337,
        JoystickButton8 = 338, JoystickButton9 = 339,
    }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType
    {
        Direct3D11 = 2, Null = 4, OpenGLES3 = 11, PlayStation4 = 13, XboxOne = 14, Metal = 16, OpenGLCore = 17,
        Direct3D12 = 18, Vulkan = 21, Switch = 22, XboxOneD3D12 = 23, PlayStation5 = 26,
    }
}
