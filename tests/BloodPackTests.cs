/*
 * Covers the optional blood pack. Each test writes either a bundle built from
 * World.PlaceholderPack or plain text to BundlePath, sets "8 - Blood Pack" options, starts the
 * world, and strikes through Hit, which also runs the clock. Results are read from the load
 * summary in Log, Diagnostics counters, active ParticleSystems and CanvasGroups, the spreading
 * pool found under the plug-in's GameObject, and the material, colour and opacity of splats and
 * body marks. Two tests register a plug-in under DeadRemainGuid in Chainloader.PluginInfos to show
 * how a kill pool's lifetime depends on whether that plug-in and its carcass reports are present.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using CrimsonBlood.Example;
using TheDeadRemain;
using UnityEngine;
using Xunit;

namespace CrimsonBlood.Tests
{
    public class BloodPackTests : HostTest
    {
        private const string Section = "8 - Blood Pack";
        private const string DeadRemainGuid = "example.valheim.thedeadremain";
        /// <summary>
        /// HeavySlash is the non-lethal heavy hit, and Kill is used wherever a lethal hit is
        /// needed.
        /// </summary>
        private static readonly HitData.DamageTypes HeavySlash = new HitData.DamageTypes { m_slash = 12f };
        private static readonly HitData.DamageTypes Kill = new HitData.DamageTypes { m_blunt = 100f };

        [Fact]
        public void HeavyHitsPlayPackSplashesAlongTheSprayShelvedAfterTheirDurationAndRecycledAtTheCap()
        {
            World.WriteBundle(BundlePath, World.PlaceholderPack());
            // With a scale of 2, each splash's local scale is expected between 2.4 and 3, and at
            // most two may play at once.
            World.SetSetting(Section, "PackSplashScale", "2");
            World.SetSetting(Section, "MaxActivePackSplashes", "2");
            world = StartWorld();
            Assert.Contains("Crimson Blood: blood pack: PACK loaded bradatro_bloodfx_v1: 6 entries | splashes=2 | staticDecals=2 | sheets=1 | screens=1 | shader=BloodFX_PBR", Log);

            Hit(world.Greyling, HeavySlash, 1.3f);
            ParticleSystem[] splashes = Active<ParticleSystem>();
            Assert.Equal(2, splashes.Length);
            foreach (ParticleSystem splash in splashes)
            {
                Assert.True(splash.isPlaying);
                // Each splash faces within about 37 degrees of +z, since the cosine is greater
                // than 0.8.
                Assert.True(Vector3.Dot(splash.transform.forward, Vector3.forward) > 0.8f);
                Assert.InRange(splash.transform.localScale.x, 2.4f, 3f);
            }
            // While pack splashes play, the built-in burst is not spawned.
            Assert.Empty(Active<CrimsonBloodBurst>());
            World.Run(0.2f);
            // The splashes are shelved one at a time as their durations end.
            Assert.Single(Active<ParticleSystem>());
            World.Run(0.3f);
            Assert.Empty(Active<ParticleSystem>());

            Hit(world.Greyling, HeavySlash, 0.2f);
            Hit(world.Greyling, HeavySlash, 0f);
            // Six splashes are played over three hits with the cap at two, and two of them reused
            // an active splash.
            Assert.Contains("splashesPlayed=6 (active 2/2, recycled 2)", Diagnostics());
        }

        [Fact]
        public void WithThePackOffOrItsBundleUnreadableImpactsKeepTheBuiltInVisuals()
        {
            // Plain text in place of a bundle makes the file unreadable once the pack is turned
            // on.
            File.WriteAllText(BundlePath, "not a bundle");
            World.SetSetting(Section, "UseBloodPack", "false");
            world = StartWorld();
            Assert.Contains("Crimson Blood: blood pack: off (UseBloodPack = false)", Log);
            Hit(world.Greyling, HeavySlash, 0f);
            Assert.NotEmpty(Active<CrimsonBloodBurst>());

            Reload(Section, "UseBloodPack", "true");
            Assert.Contains("Crimson Blood: blood pack: bundle unavailable (unreadable: bradatro_bloodfx_v1)", Log);
            // With the bundle unreadable, a lethal hit plays no particle system, and kill pools
            // report off.
            Hit(world.Greyling, Kill, 0f);
            Assert.Empty(Active<ParticleSystem>());
            Assert.Contains("killPools=off", Diagnostics());
        }

        [Fact]
        public void SplatsAndWoundMarksTakeThePackDecalTintedAndDimmedForBlackBloodEachUnderItsOwnSwitch()
        {
            World.WriteBundle(BundlePath, World.PlaceholderPack());
            // Body marks are taken off the pack here, so only splats use the pack decal.
            World.SetSetting(Section, "PackBodyMarks", "false");
            world = StartWorld();
            Hit(world.Greyling, HeavySlash, 1f);
            Assert.Equal("CrimsonBlood_BP_Decal_ 0.75,0.12,0.1 1", Looks<CrimsonBloodSplat>(Manager()));
            // The built-in body mark uses the AssetQuad material with a darker tint and opacity 0.
            Assert.Equal("CrimsonBlood_AssetQuad 0.34,0.02,0.03 0", Looks<CrimsonBloodBodyMark>(world.Greyling.gameObject));

            // The body-mark switch is set before the Reload that turns surface decals off, so the
            // second round swaps which kind uses the pack.
            World.SetSetting(Section, "PackBodyMarks", "true");
            Reload(Section, "PackSurfaceDecals", "false");
            Character skeleton = World.SpawnCreature("Skeleton", new Vector3(1f, 0f, 3f));
            Hit(skeleton, HeavySlash, 1f);
            // Black blood on the Skeleton keeps the pack decal with a far darker tint than the red
            // splats had.
            Assert.Equal("CrimsonBlood_BP_Decal_ 0.19,0.03,0.03 1", Looks<CrimsonBloodBodyMark>(skeleton.gameObject));
            Assert.Equal("CrimsonBlood_AssetQuad 0.08,0.01,0.02 0", Looks<CrimsonBloodSplat>(Manager()));
        }

        [Fact]
        public void ALethalHitSpreadsAKillPoolThatStepsThroughItsSheetAndFadesByTheWorldClock()
        {
            World.WriteBundle(BundlePath, World.PlaceholderPack());
            World.SetSetting(Section, "MaxSpreadingPools", "1");
            world = StartWorld();
            // The Dead Remain without its API: this plug-in's assembly has no DeadRemainApi.
            Chainloader.PluginInfos[DeadRemainGuid] = new PluginInfo { Instance = CrimsonBloodPlugin.Instance };
            // The 0.55 s run gives the pool time to spread before its first check.
            Hit(world.Greyling, Kill, 0.55f);

            Assert.Contains("The Dead Remain is loaded but its API was not found (an older build?); kill pools keep their own lifetime.", Log);
            MeshFilter pool = Pool();
            // After 0.55 s the pool shows sheet cell 4, and 1.5 s later it shows cell 15.
            Assert.Equal("CrimsonBlood_PoolCell_4", pool.sharedMesh.name);
            // The pool lies 0.006 above the ground at the creature's spot.
            Assert.True((new Vector3(0f, 0.006f, 3f) - pool.transform.position).magnitude < 0.01f);
            Assert.InRange(pool.transform.localScale.x, 0.97f, 1.15f);
            World.Run(1.5f);
            Assert.Equal("CrimsonBlood_PoolCell_15", pool.sharedMesh.name);

            double killed = world.Net.GetTimeSeconds();
            Hit(World.SpawnCreature("Neck", new Vector3(1f, 0f, 3f)), Kill, 0f);
            // With MaxSpreadingPools at 1, the Neck's pool reuses the first one.
            Assert.Contains("killPools=2 (active 1, recycled 1)", Diagnostics());
            // Thirty seconds before two 1200 s days is mid-fade, so opacity should be near one
            // half.
            world.Net.SetNetTime(killed + 2 * 1200 - 30);
            World.Run(0.3f);
            Assert.InRange(Opacity(pool), 0.4f, 0.55f);
            world.Net.SetNetTime(killed + 2 * 1200 + 1);
            World.Run(0.3f);
            Assert.False(pool.gameObject.activeSelf);
        }

        [Fact]
        public void ACarcassOfTheDeadRemainKeepsItsPoolWhileFreshThenFadesItOverThirtySeconds()
        {
            World.WriteBundle(BundlePath, World.PlaceholderPack());
            world = StartWorld();
            // This time the registered instance is a DeadRemainPlugin, so the API is found.
            Chainloader.PluginInfos[DeadRemainGuid] = new PluginInfo { Instance = new GameObject("TheDeadRemain").AddComponent<DeadRemainPlugin>() };
            double killed = world.Net.GetTimeSeconds();
            Hit(world.Greyling, Kill, 1f);
            Assert.Contains("Crimson Blood: The Dead Remain found; kill pools last as long as their carcass has flesh on it.", Log);

            // A carcass reported near the pool ties the pool to it.
            Carcass carcass = DeadRemainApi.Report(new Vector3(0.5f, 0.3f, 3f));
            World.Run(0.5f);
            // Five days is 6000 s, far past the 2400 s lifetime, yet while the carcass is fresh
            // the pool stays at full opacity.
            world.Net.SetNetTime(killed + 5 * 1200);
            World.Run(0.5f);
            MeshFilter pool = Pool();
            Assert.True(pool.gameObject.activeSelf);
            Assert.Equal(1f, Opacity(pool));

            // At stage 2 the pool fades over 30 s: about half after 15 s, and gone after 31 s.
            carcass.Stage = 2;
            World.Run(15f);
            Assert.InRange(Opacity(pool), 0.45f, 0.56f);
            World.Run(16f);
            Assert.False(pool.gameObject.activeSelf);
        }

        [Fact]
        public void AHardHitOnTheLivingPlayerFlashesAnotherScreenVariantEachTimeThatFades()
        {
            Dictionary<string, string> pack = World.PlaceholderPack();
            // A second screen variant is added, so two hits can show different overlays.
            pack["TextAsset/catalog"] += "screen MBF_Screen_Blood_02\n";
            pack["GameObject/MBF_Screen_Blood_02"] = "RectTransform\nCanvasGroup\nGraphic";
            World.WriteBundle(BundlePath, pack);
            World.SetSetting(Section, "EnableScreenBlood", "true");
            world = StartWorld();

            // A 2-point slash is too small to flash the screen.
            world.Strike(world.Player, new HitData.DamageTypes { m_slash = 2f });
            Assert.Null(Screen());
            World.Run(0.1f);
            Hit(world.Player, new HitData.DamageTypes { m_slash = 20f }, 0f);
            CanvasGroup first = Screen();
            World.Run(0.2f);
            Hit(world.Player, new HitData.DamageTypes { m_slash = 20f }, 0f);
            CanvasGroup second = Screen();
            Assert.NotNull(first);
            // The second hard hit shows a different CanvasGroup from the first.
            Assert.NotSame(first, second);
            float start = second.alpha;
            World.Run(0.8f);
            // About 0.8 s later, alpha has fallen to roughly half of its starting value, and by
            // 1.7 s it is gone.
            Assert.InRange(second.alpha, start * 0.4f, start * 0.6f);
            World.Run(0.9f);
            Assert.Null(Screen());

            // A lethal hit on the player shows no screen blood.
            world.Strike(world.Player, Kill);
            Assert.Null(Screen());
        }

        [Fact]
        public void TheCatalogSkipsCommentsBlanksAndNamelessLinesAndFallsBackForMissingOrBadValues()
        {
            World.WriteBundle(BundlePath, new Dictionary<string, string>
            {
                ["TextAsset/catalog"] = "# kind name\n\n splash\tMBF_Splash_Spray  duration=soon \r\nsplash\nsplash MBF_Gone\n"
                    + "decalstatic MBF_Decal material=Custom\ndecalsheet MBF_Pool_Sheet lifetime=0.5\n",
                ["GameObject/MBF_Splash_Spray"] = "ParticleSystem\nParticleSystemRenderer",
                ["Material/Custom"] = string.Empty,
                ["Material/Pool_Sheet"] = string.Empty,
                ["Shader/BloodFX_PBR"] = string.Empty
            });
            world = StartWorld();
            // The missing asset is reported in Log by name and kind.
            Assert.Contains("Crimson Blood: blood pack asset 'MBF_Gone' (GameObject) is not in bradatro_bloodfx_v1.", Log);
            Assert.Contains("PACK loaded bradatro_bloodfx_v1: 4 entries | splashes=1 | staticDecals=1 | sheets=1 | screens=0 | shader=BloodFX_PBR", Log);

            Hit(world.Greyling, HeavySlash, 1.6f);
            // The splash with the bad duration still plays and is shelved within the next 0.3 s.
            Assert.NotEmpty(Active<ParticleSystem>());
            World.Run(0.3f);
            Assert.Empty(Active<ParticleSystem>());
            Hit(world.Greyling, Kill, 0.6f);
            // With the sheet's lifetime set to 0.5, the pool reaches cell 35 within 0.6 s.
            Assert.Equal("CrimsonBlood_PoolCell_35", Pool().sharedMesh.name);
        }

        /// <summary>
        /// Assigned by each test from StartWorld before Hit uses it.
        /// </summary>
        private World world;

        private void Hit(Character target, HitData.DamageTypes damage, float seconds)
        {
            world.Strike(target, damage);
            // Even a zero wait advances at least one frame.
            World.Run(Mathf.Max(seconds, World.FrameSeconds));
        }

        private static GameObject Manager()
        {
            // Pools and splats are looked up as children of the plug-in's GameObject.
            return CrimsonBloodPlugin.Instance.gameObject;
        }

        private static MeshFilter Pool()
        {
            // Inactive children are included, so a pool that has faded out is still found.
            foreach (MeshFilter filter in Manager().GetComponentsInChildren<MeshFilter>(true))
            {
                if (filter.name == "CrimsonBlood_SpreadingPool_0")
                {
                    return filter;
                }
            }
            return null;
        }

        private static float Opacity(Component visual)
        {
            // Reads _Opacity through Block, as Tint does for colour.
            return Block(visual).GetFloat("_Opacity");
        }

        private static CanvasGroup Screen()
        {
            // A CanvasGroup counts as showing only while its alpha is above zero; null means no
            // screen blood is visible.
            foreach (CanvasGroup group in Active<CanvasGroup>())
            {
                if (group.alpha > 0f)
                {
                    return group;
                }
            }
            return null;
        }

        /// <summary>The distinct material, colour and opacity of the active visuals of one kind.</summary>
        private static string Looks<T>(GameObject root) where T : Component
        {
            MaterialPropertyBlock block = new MaterialPropertyBlock();
            HashSet<string> looks = new HashSet<string>();
            // Only active visuals are included, and the set keeps one entry per distinct look.
            foreach (T visual in root.GetComponentsInChildren<T>(false))
            {
                Renderer renderer = visual.GetComponent<Renderer>();
                renderer.GetPropertyBlock(block);
                Color color = block.GetColor("_Color");
                // The first 22 characters of the material name are kept, colour is given to at
                // most two decimals, and invariant formatting keeps the decimal point the same on
                // every locale.
                looks.Add(FormattableString.Invariant(
                    $"{renderer.sharedMaterial.name.Substring(0, 22)} {color.r:0.##},{color.g:0.##},{color.b:0.##} {block.GetFloat("_Opacity")}"));
            }
            return string.Join("; ", looks);
        }
    }
}
