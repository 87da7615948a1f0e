/*
 * Loads the optional blood pack lazily, once, then answers lookups from it. Get opens the bundle
 * and parses its catalog into Entry objects, Entries filters them by kind and Load fetches named
 * assets. Entries and Load each call Get first, so whichever runs first triggers loading. A
 * missing or unreadable pack makes them return an empty list or null without retrying, and Status
 * keeps the outcome as text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace CrimsonBlood
{
    /// <summary>
    /// The optional blood-pack asset bundle (bradatro_bloodfx_v1) beside CrimsonBlood.dll, loaded once on
    /// the first call to <see cref="Get"/>. Its TextAsset "catalog" lists the pack's assets, one entry a
    /// line: <c>kind name key=value key=value ...</c>; blank lines and lines starting with # are skipped.
    /// </summary>
    internal static class BloodFxBundle
    {
        internal const string FileName = "bradatro_bloodfx_v1";

        private static AssetBundle bundle;
        /// <summary>
        /// Set before any file work, so a missing or unreadable bundle is tried only once per
        /// process; later calls return the cached bundle or null.
        /// </summary>
        private static bool loadAttempted;
        /// <summary>
        /// Filled only during the first successful Get and never cleared.
        /// </summary>
        private static readonly List<Entry> Catalog = new List<Entry>();

        internal static bool Available
        {
            get { return bundle != null; }
        }

        internal static string Status { get; private set; } = "not loaded yet";

        internal static AssetBundle Get(ManualLogSource log)
        {
            if (loadAttempted)
            {
                return bundle;
            }

            loadAttempted = true;
            // If the assembly location has no folder, combining with an empty folder leaves the
            // bare file name, resolved against the working folder.
            string path = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? string.Empty, FileName);
            if (!File.Exists(path))
            {
                // A missing pack is an expected case, so only Status changes and nothing is
                // logged.
                Status = "not installed: " + FileName + " missing";
                return null;
            }

            bundle = AssetBundle.LoadFromFile(path);
            if (bundle == null)
            {
                Status = "unreadable: " + FileName;
                log.LogWarning("Crimson Blood: blood pack bundle " + path + " could not be read; using the built-in visuals.");
                return null;
            }

            TextAsset catalog = bundle.LoadAsset<TextAsset>("catalog");
            // A bundle without a catalog still counts as loaded, with zero entries.
            string[] lines = catalog != null && catalog.text != null ? catalog.text.Split('\n') : new string[0];
            for (int i = 0; i < lines.Length; i++)
            {
                // Trim also drops the \r left by Windows line endings after splitting on \n.
                string line = lines[i].Trim();
                if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal))
                {
                    continue;
                }

                string[] words = line.Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                // A line needs a kind and a name; one-word lines are dropped. "decalsheet
                // MBF_Pool_Sheet tilesX=4" gives kind decalsheet, name MBF_Pool_Sheet and value
                // tilesX → "4".
                if (words.Length >= 2)
                {
                    Catalog.Add(new Entry(words));
                }
            }

            Status = "loaded " + FileName + ": " + Catalog.Count + " entries";
            return bundle;
        }

        /// <summary>The catalog entries of one kind ("splash", "decalstatic", "decalsheet", "screen"), in catalog order.</summary>
        internal static List<Entry> Entries(string kind, ManualLogSource log)
        {
            // A new list each call, so callers may change it without touching the catalog.
            List<Entry> entries = new List<Entry>();
            if (Get(log) == null)
            {
                return entries;
            }

            for (int i = 0; i < Catalog.Count; i++)
            {
                if (Catalog[i].Kind == kind)
                {
                    entries.Add(Catalog[i]);
                }
            }
            return entries;
        }

        internal static T Load<T>(string name, ManualLogSource log) where T : UnityEngine.Object
        {
            if (Get(log) == null || string.IsNullOrEmpty(name))
            {
                return null;
            }

            T asset = bundle.LoadAsset<T>(name);
            if (asset == null)
            {
                // Nothing is cached here, so each call for a missing name logs the warning again.
                log.LogWarning("Crimson Blood: blood pack asset '" + name + "' (" + typeof(T).Name + ") is not in " + FileName + ".");
            }
            return asset;
        }

        internal sealed class Entry
        {
            internal readonly string Kind;
            private readonly Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.Ordinal);

            internal Entry(string[] words)
            {
                Kind = words[0];
                Name = words[1];
                for (int i = 2; i < words.Length; i++)
                {
                    // equals > 0 requires a non-empty key, so "=x" and words without "=" are
                    // ignored; "k=" stores an empty value, and a repeated key keeps its last
                    // value.
                    int equals = words[i].IndexOf('=');
                    if (equals > 0)
                    {
                        values[words[i].Substring(0, equals)] = words[i].Substring(equals + 1);
                    }
                }
            }

            internal string Name { get; private set; }

            internal float GetFloat(string key, float fallback)
            {
                string text;
                float value;
                // Invariant culture reads "1.2" as 1.2 on any locale; a missing key or unparsable
                // text gives fallback, so GetFloat("duration", 1f) on MBF_Splash_Burst gives 1.2.
                return values.TryGetValue(key, out text) && float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value) ? value : fallback;
            }

            internal int GetInt(string key, int fallback)
            {
                string text;
                int value;
                return values.TryGetValue(key, out text) && int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value) ? value : fallback;
            }

            internal string GetString(string key, string fallback)
            {
                string text;
                return values.TryGetValue(key, out text) ? text : fallback;
            }
        }
    }
}
