// Stand-in for Unity's runtime statics: Time, Application, SystemInfo, Debug, Input. The ValheimHost stand-in sets them.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    /// <summary>
    /// Engine values here are plain settable statics; Debug writes each message to the console
    /// behind a level tag.
    /// </summary>
    public static class Time
    {
        public static float time { get; set; }
        public static float deltaTime { get; set; }
    }

    public static class Application
    {
        public static bool isBatchMode { get; set; }
    }

    public static class SystemInfo
    {
        public static Rendering.GraphicsDeviceType graphicsDeviceType { get; set; } = Rendering.GraphicsDeviceType.Vulkan;
    }

    public static class Debug
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Log(object message) => Console.WriteLine("[Info   :Unity Log] " + message);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void LogWarning(object message) => Console.WriteLine("[Warning:Unity Log] " + message);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void LogError(object message) => Console.WriteLine("[Error  :Unity Log] " + message);
    }

    public enum KeyCode { None = 0, Escape = 27, F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12 }

    public static class Input
    {
        /// <summary>Keys down in this frame (the host's press command).</summary>
        public static readonly HashSet<KeyCode> KeysDown = new HashSet<KeyCode>();

        public static bool GetKeyDown(KeyCode key) => KeysDown.Contains(key);
        /// <summary>
        /// Same test as GetKeyDown, whereas Unity's GetKey stays true each frame the key is held.
        /// </summary>
        public static bool GetKey(KeyCode key) => KeysDown.Contains(key);
    }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { Null = 4, Direct3D11 = 2, Vulkan = 21 }
}
