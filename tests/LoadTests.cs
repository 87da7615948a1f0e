/*
 * Checks the plug-in's life cycle through the HostTest harness: loading writes the settings file
 * and the Harmony patches, an edited file value survives a restart, the visual pools wait for a
 * local player, the F11 and F12 keys write and clear diagnostics unless chat or the menu has
 * focus, and leaving the world returns every visual to its pool. Each test loads the plug-in
 * through World.LoadPlugin or StartWorld, drives frames through StandIn, then reads the log or
 * config file back as text.
 */
using System.IO;
using System.Reflection;
using CrimsonBlood.Example;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace CrimsonBlood.Tests
{
    public class LoadTests : HostTest
    {
        /// <summary>
        /// ApplyDamage is a non-public instance method, so both binding flags are needed to find
        /// it; Harmony.GetPatchInfo takes this MethodBase to report the prefixes attached to it.
        /// </summary>
        private static readonly MethodBase ApplyDamage = typeof(Character).GetMethod("ApplyDamage", BindingFlags.Instance | BindingFlags.NonPublic);

        [Fact]
        public void LoadingWritesTheSettingsAndPatchesTheGameUntilDestroyed()
        {
            CrimsonBloodPlugin plugin = World.LoadPlugin();

            Assert.Contains("[Info   :Crimson Blood] Crimson Blood 0.10.1.0 loaded. F11 writes diagnostics; F12 clears recent events.", Log);
            Assert.Contains("Asset-driven mode expects an assets folder beside CrimsonBlood.dll.", Log);
            string config = File.ReadAllText(World.ConfigPath);
            foreach (string section in new[] { "0 - Master", "1 - Safety", "2 - Asset Loading", "3 - Safety Pools", "4 - Look",
                "5 - Player Compatibility", "6 - Hit Blood, Trails & Bandage", "7 - Debug", "8 - Blood Pack" })
            {
                Assert.Contains("[" + section + "]", config);
            }
            Assert.Contains("## Turns Crimson Blood's local visual layer on or off.", config);
            // Carriage returns are stripped so the expected newline matches either line ending;
            // the default comment and the setting line must sit on adjacent lines.
            Assert.Contains("# Default value: F11\nDiagnosticKey = F11", config.Replace("\r", ""));
            Assert.Contains("# Acceptable value range: From 0 to 200\nPlayerBleedMinimumHealthLoss = 15", config.Replace("\r", ""));
            // Assert.Single demands exactly one prefix and one postfix, so patching a second time
            // on load would fail here as surely as not patching.
            Assert.Single(Harmony.GetPatchInfo(ApplyDamage).Prefixes);
            Assert.Single(Harmony.GetPatchInfo(typeof(EffectList).GetMethod("Create")).Postfixes);

            Object.Destroy(plugin.gameObject);

            // No frame runs between Destroy and this check, so the prefix has to come off as part
            // of the destroy itself.
            Assert.Empty(Harmony.GetPatchInfo(ApplyDamage).Prefixes);
        }

        [Fact]
        public void AValueEditedInTheSettingsFileHoldsOnTheNextStart()
        {
            // A first load creates the config file with defaults, giving the edit below a line to
            // replace; the plug-in is then destroyed so StartWorld loads a fresh one that reads
            // the edited file.
            Object.Destroy(World.LoadPlugin().gameObject);
            // If the default line were missing, Replace would change nothing and the G press below
            // would write no status block.
            File.WriteAllText(World.ConfigPath, File.ReadAllText(World.ConfigPath).Replace("DiagnosticKey = F11", "DiagnosticKey = G"));
            StartWorld();

            StandIn.Press(KeyCode.G);
            StandIn.Frame(World.FrameSeconds);

            Assert.Contains("Safe Vanilla Mute / Falling Blood status:", Log);
            // The key stays G in the file, so the reload did not write the default back over the
            // user's edit.
            Assert.Contains("DiagnosticKey = G", File.ReadAllText(World.ConfigPath));
        }

        [Fact]
        public void TheVisualPoolsStartOnceALocalPlayerExists()
        {
            World.LoadPlugin();
            // 0.2 s of frames with no local player must leave the pools unbuilt.
            World.Run(0.2f);
            Assert.DoesNotContain("visual pools ready", Log);

            StartWorld();

            Assert.Contains("Crimson Blood: visual pools ready: bursts=20, streaks=22, droplets=150, splats=160, bodyMarks=48.", Log);
            Assert.Contains("Crimson Blood: blood pack: bundle unavailable (not installed: bradatro_bloodfx_v1 missing)", Log);
            // Each pooled visual is one child of CrimsonBlood_LocalVisuals, the plug-in's first
            // child; the five sizes add to 20 + 22 + 150 + 160 + 48 = 400.
            Transform root = CrimsonBloodPlugin.Instance.transform.GetChild(0);
            Assert.Equal("CrimsonBlood_LocalVisuals", root.name);
            Assert.Equal(20 + 22 + 150 + 160 + 48, root.childCount);
        }

        [Fact]
        public void F11WritesTheDiagnosticsAndF12ClearsTheRecentEvents()
        {
            StartWorld();

            // Diagnostics returns only the text written after the F11 press, so the F12 line is
            // looked for in the whole log instead.
            string diagnostics = Diagnostics();
            StandIn.Press(KeyCode.F12);
            StandIn.Frame(World.FrameSeconds);

            Assert.Contains("Crimson Blood 0.10.1.0 Safe Vanilla Mute / Falling Blood status:", diagnostics);
            // No hit has happened yet, which is why LastEvent is none and both recent counts are
            // zero.
            foreach (string line in new[] { "Enabled=True", "AssetLoad=", "BloodPack:", "Dismemberment:", "TheDeadRemain:", "PlayerBleed:",
                "VisualEvents=", "WoundsAndTrails:", "LocalAudio:", "Recycled:", "Skipped:", "Landings:", "VanillaEffects:",
                "SurfaceBlood:", "Pool:", "HeavyBlunt:", "LastEvent=none", "RecentEvents=0", "RecentVanillaEffectRoots=0" })
            {
                Assert.Contains(line, diagnostics);
            }
            Assert.Contains("ScreenBloodCanvas: Hud root canvas 'GUI' renderMode=ScreenSpaceOverlay sortingOrder=0", diagnostics);
            Assert.Contains("Crimson Blood: cleared recent event diagnostics.", Log);
        }

        [Fact]
        public void TheKeysAreIgnoredWhileTheChatHasFocusOrTheMenuIsOpen()
        {
            StartWorld();
            Chat.instance = new Chat { m_hasFocus = true };
            // With chat focused, F11 writes nothing.
            Assert.DoesNotContain("status:", Diagnostics());

            Chat.instance.m_hasFocus = false;
            Menu.m_visible = true;
            // F12 with the menu open must not clear either; Diagnostics then presses F11 in the
            // same frame, which is ignored too.
            StandIn.Press(KeyCode.F12);
            Assert.DoesNotContain("status:", Diagnostics());
            Assert.DoesNotContain("cleared recent event diagnostics", Log);

            Menu.m_visible = false;
            // Closing the menu restores key handling on the next frame.
            Assert.Contains("status:", Diagnostics());
        }

        [Fact]
        public void LeavingTheWorldClearsEveryVisual()
        {
            World world = StartWorld();
            world.Strike(world.Greyling, new HitData.DamageTypes { m_slash = 12f });
            StandIn.Frame(World.FrameSeconds);
            GameObject manager = CrimsonBloodPlugin.Instance.gameObject;
            // A splat is active after the slash, so there is something to clear when the world
            // goes.
            Assert.Contains(manager.GetComponentsInChildren<MonoBehaviour>(false), b => b is CrimsonBloodSplat);

            // Destroying the world root stands for leaving the world; one frame later the plug-in
            // must have noticed.
            Object.Destroy(world.Root);
            StandIn.Frame(World.FrameSeconds);

            Assert.Contains("Crimson Blood: left the world; all blood visuals cleared.", Log);
            MonoBehaviour[] visuals = manager.GetComponentsInChildren<MonoBehaviour>(true);
            // Inactive components are included, so the count is every pooled visual plus the
            // plug-in itself; 400 means no visual was destroyed with the world.
            Assert.Equal(20 + 22 + 150 + 160 + 48, visuals.Length - 1);
            // Only the plug-in may stay active; the visual's name is the failure message.
            Assert.All(visuals, b => Assert.True(b is CrimsonBloodPlugin || !b.gameObject.activeSelf, b.name));
        }
    }
}
