// Stand-in for the BepInEx mod loader: the plug-in attribute and base class, its log source, and
// the chainloader that finds the plug-ins beside the game and starts them.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            Logger = new ManualLogSource(GetType().GetCustomAttribute<BepInPlugin>()?.Name ?? GetType().Name);
        }
    }
}

namespace BepInEx.Logging
{
    public enum LogLevel { Error, Warning, Message, Info, Debug }

    public sealed class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public void Log(LogLevel level, object data) => Console.WriteLine($"[{level,-7}:{SourceName,10}] {data}");
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        private static readonly ManualLogSource Log = new ManualLogSource("BepInEx");

        // Loads each DLL in the folder that references BepInEx, creates its [BepInPlugin] classes
        // and calls their Awake, as the engine does for a new component.
        public static void Start(string directory)
        {
            foreach (string path in Directory.GetFiles(directory, "*.dll").OrderBy(p => p))
            {
                Assembly assembly;
                try { assembly = Assembly.LoadFrom(path); }
                catch (BadImageFormatException) { continue; }
                if (!assembly.GetReferencedAssemblies().Any(a => a.Name == "BepInEx")) continue;
                foreach (Type type in assembly.GetTypes().Where(t => t.IsSubclassOf(typeof(BaseUnityPlugin))))
                {
                    BepInPlugin info = type.GetCustomAttribute<BepInPlugin>();
                    if (info == null) continue;
                    Log.LogInfo($"Loading [{info.Name} {info.Version}]");
                    object plugin = Activator.CreateInstance(type);
                    type.GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(plugin, null);
                }
            }
        }
    }
}
