// Stand-in for BepInEx, the mod loader: BaseUnityPlugin with its Logger and Config, the plug-in attributes,
// PluginInfo and Chainloader.PluginInfos (filled by the host), and ManualLogSource, which writes
// "[Info   :Name] text" lines to standard output and to BepInEx/LogOutput.log under the working folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }

        public string GUID { get; }

        public string Name { get; }

        public string Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInProcess : Attribute
    {
        public BepInProcess(string ProcessName)
        {
            this.ProcessName = ProcessName;
        }

        public string ProcessName { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            // Without a BepInPlugin attribute this stub fails with a NullReferenceException, while
            // BepInEx throws an InvalidOperationException naming the type; the .cfg path here is
            // relative to the working folder rather than under BepInEx's own config folder.
            BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine("BepInEx", "config", metadata.GUID + ".cfg"), metadata);
        }

        protected ManualLogSource Logger { get; }

        public ConfigFile Config { get; }
    }

    public class PluginInfo
    {
        public BaseUnityPlugin Instance { get; set; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private static readonly object FileLock = new object();
        private static bool fileStarted;
        private readonly string sourceName;

        public ManualLogSource(string sourceName)
        {
            this.sourceName = sourceName;
        }

        public void LogInfo(object data)
        {
            Write("Info   ", data);
        }

        public void LogWarning(object data)
        {
            Write("Warning", data);
        }

        private void Write(string level, object data)
        {
            string line = "[" + level + ":" + sourceName + "] " + data;
            System.Console.WriteLine(line);
            lock (FileLock)
            {
                Directory.CreateDirectory("BepInEx");
                string path = Path.Combine("BepInEx", "LogOutput.log");
                // Like BepInEx, a new process starts a new LogOutput.log.
                if (!fileStarted)
                {
                    File.WriteAllText(path, string.Empty);
                    fileStarted = true;
                }
                File.AppendAllText(path, line + Environment.NewLine);
            }
        }
    }
}
