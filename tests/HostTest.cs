using System;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx.Bootstrap;
using CrimsonBlood.Example;
using UnityEngine;
using Xunit;

// The engine stand-in is process-wide: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CrimsonBlood.Tests
{
    /// <summary>
    /// Each test starts from an empty scene, a fresh config file and log, no registered plug-ins, no
    /// blood-pack bundle and the plug-in's once-per-process caches cleared.
    /// </summary>
    public abstract class HostTest : IDisposable
    {
        /// <summary>
        /// The bundle is looked for beside the plug-in's assembly.
        /// </summary>
        protected static readonly string BundlePath =
            Path.Combine(Path.GetDirectoryName(typeof(CrimsonBloodPlugin).Assembly.Location), BloodFxBundle.FileName);

        protected HostTest()
        {
            StandIn.Reset();
            Chainloader.PluginInfos.Clear();
            if (Directory.Exists("BepInEx"))
            {
                Directory.Delete("BepInEx", true);
            }
            // File.Delete does not throw when the file is absent.
            File.Delete(BundlePath);
            // These game statics would otherwise carry over from the previous test.
            Chat.instance = null;
            Console.m_visible = false;
            Menu.m_visible = false;
            TextInput.m_visible = false;
            InventoryGui.m_visible = false;
            Player.m_localPlayer = null;
            ResetStatics(typeof(CrimsonBloodPlugin));
            ResetStatics(typeof(BloodFxBundle));
            ResetStatics(typeof(DismembermentBridge));
            ResetStatics(typeof(DeadRemainBridge));
            ResetStatics(typeof(TheDeadRemain.DeadRemainApi));
        }

        public void Dispose()
        {
            StandIn.Reset();
        }

        protected static string Log
        {
            get { return File.Exists("BepInEx/LogOutput.log") ? File.ReadAllText("BepInEx/LogOutput.log") : string.Empty; }
        }

        /// <summary>Presses the diagnostics key for one frame and returns the block it wrote.</summary>
        protected static string Diagnostics()
        {
            // Only log text written after this point belongs to the returned block.
            int before = Log.Length;
            StandIn.Press(KeyCode.F11);
            StandIn.Frame(World.FrameSeconds);
            return Log.Substring(before);
        }

        /// <summary>Reads a counter such as "Droplets=12" or "onSkin=2" from a diagnostics block.</summary>
        protected static int Counter(string diagnostics, string name)
        {
            // The word boundary stops a name from matching as the tail of a longer one. Only the
            // first match is read.
            Match match = Regex.Match(diagnostics, "\\b" + Regex.Escape(name) + "=(\\d+)");
            Assert.True(match.Success, name + " missing from diagnostics");
            return int.Parse(match.Groups[1].Value);
        }

        /// <summary>Restarts the plug-in with one setting edited, as a user does between two game starts.</summary>
        protected static void Reload(string section, string key, string value)
        {
            // The old instance is destroyed first, so two plug-ins never run at once.
            UnityEngine.Object.Destroy(CrimsonBloodPlugin.Instance.gameObject);
            World.SetSetting(section, key, value);
            World.LoadPlugin();
            StandIn.Frame(World.FrameSeconds);
        }

        /// <summary>The plug-in's active visuals of one kind.</summary>
        protected static T[] Active<T>()
        {
            return CrimsonBloodPlugin.Instance.gameObject.GetComponentsInChildren<T>(false);
        }

        /// <summary>What a visual's renderer was last told in its property block.</summary>
        protected static MaterialPropertyBlock Block(Component visual)
        {
            MaterialPropertyBlock block = new MaterialPropertyBlock();
            visual.GetComponent<Renderer>().GetPropertyBlock(block);
            return block;
        }

        /// <summary>The plug-in loaded as BepInEx loads it, and a world started around the local player.</summary>
        protected static World StartWorld()
        {
            World.LoadPlugin();
            World world = World.Start();
            StandIn.Frame(World.FrameSeconds);
            return world;
        }

        private static void ResetStatics(Type type)
        {
            foreach (FieldInfo field in type.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
            {
                // A const cannot be set by reflection.
                if (field.IsLiteral)
                {
                    continue;
                }
                if (field.IsInitOnly)
                {
                    MethodInfo clear = field.FieldType.GetMethod("Clear", Type.EmptyTypes);
                    // GetValue on a readonly struct returns a boxed copy, so Clear would change
                    // nothing. Only readonly reference collections are emptied in place.
                    if (clear != null && !field.FieldType.IsValueType)
                    {
                        clear.Invoke(field.GetValue(null), null);
                    }
                    continue;
                }
                // Every other static is returned to its default: zero for a value type, null for a
                // reference.
                field.SetValue(null, field.FieldType.IsValueType ? Activator.CreateInstance(field.FieldType) : null);
            }
        }
    }
}
