// Stand-in for MelonLoader, the mod loader that loads the mod into the game and calls it. A
// stand-in: the base class of a mod, the log, the attributes by which the loader finds the mod in
// its assembly, and the game's UserData folder. The game driver does the loading.
using System;
using System.IO;

namespace MelonLoader
{
    public abstract class MelonMod
    {
        public HarmonyLib.Harmony HarmonyInstance { get; internal set; }
        public virtual void OnInitializeMelon() { }
        public virtual void OnUpdate() { }
        public virtual void OnFixedUpdate() { }
    }

    public static class MelonLogger
    {
        /// <summary>The name the running mod logs under, from its MelonInfo.</summary>
        public static string Name { get; internal set; } = "MelonLoader";

        public static void Msg(string text) => UnityEngine.Debug.Log($"[{Name}] {text}");
        public static void Warning(string text) => UnityEngine.Debug.Log($"[{Name}] [Warning] {text}");
        public static void Error(string text) => UnityEngine.Debug.Log($"[{Name}] [Error] {text}");
    }

    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class MelonInfoAttribute : Attribute
    {
        public MelonInfoAttribute(Type type, string name, string version, string author, string downloadLink = null)
        {
            SystemType = type; Name = name; Version = version; Author = author;
        }
        public Type SystemType { get; }
        public string Name { get; }
        public string Version { get; }
        public string Author { get; }
    }

    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class MelonGameAttribute : Attribute
    {
        public MelonGameAttribute(string developer = null, string name = null) { Developer = developer; Name = name; }
        public string Developer { get; }
        public string Name { get; }
    }
}

namespace MelonLoader.Utils
{
    public static class MelonEnvironment
    {
        /// <summary>The game's folder: the current directory unless the driver is given another.</summary>
        public static string GameRootDirectory { get; set; } = Environment.CurrentDirectory;
        public static string UserDataDirectory => Path.Combine(GameRootDirectory, "UserData");
    }
}
