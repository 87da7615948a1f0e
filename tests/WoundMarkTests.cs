/*
 * Checks the wound marks the plug-in fixes to struck creatures: a patch cut from a readable
 * skinned mesh, or a flat quad facing outward when the mesh cannot be read, capped per target
 * oldest first, fading over a set lifetime and dropped when the creature goes. Fire, poison and
 * the killing blow make none. When a Dismemberment entry sits in Chainloader.PluginInfos, wounds
 * it owns are deferred to it, falling back to a Slash/Chop rule when its API throws or is absent.
 * The Dismemberment namespace at the end supplies the throwing plug-in and API used for that error
 * path.
 */
using System.Collections.Generic;
using BepInEx.Bootstrap;
using CrimsonBlood.Example;
using UnityEngine;
using Xunit;

namespace CrimsonBlood.Tests
{
    public class WoundMarkTests : HostTest
    {
        private const string Section = "6 - Hit Blood, Trails & Bandage";

        [Fact]
        public void ASlashOnTheSkinnedGreylingCutsAWoundFromItsSkinOnTheNearestBone()
        {
            World world = StartWorld();
            HitData hit = world.Strike(world.Greyling, new HitData.DamageTypes { m_slash = 5f });
            // 0.2 s of frames lets the mark be built before diagnostics are read.
            World.Run(0.2f);

            string diagnostics = Diagnostics();
            Assert.Equal(1, Counter(diagnostics, "onSkin"));
            Assert.Equal(0, Counter(diagnostics, "flatFallback"));
            CrimsonBloodBodyMark mark = Assert.Single(Marks(world.Greyling));
            // The mark hangs on the Hips bone, the one nearest the hit.
            Assert.Equal("Hips", mark.transform.parent.name);
            Mesh patch = mark.GetComponent<MeshFilter>().sharedMesh;
            Assert.Equal("CrimsonBlood_SkinMark", patch.name);
            Assert.NotEmpty(patch.triangles);
            // Every vertex, taken to world space, lies 0.401 to 0.407 from the centre, on the
            // body's surface, and within 0.45 of the hit, so the patch hugs the skin around the
            // wound.
            foreach (Vector3 vertex in patch.vertices)
            {
                Vector3 onBody = mark.transform.localToWorldMatrix.MultiplyPoint3x4(vertex);
                Assert.InRange((onBody - world.Greyling.GetCenterPoint()).magnitude, 0.401f, 0.407f);
                Assert.InRange((onBody - hit.m_point).magnitude, 0f, 0.45f);
            }
        }

        [Fact]
        public void ACreatureWithoutAReadableSkinGetsAFlatMarkOnItsNearestPartFacingOut()
        {
            World world = StartWorld();
            Character boar = new GameObject("Boar").AddComponent<Character>();
            boar.transform.position = new Vector3(2f, 0f, 3f);
            Transform visual = new GameObject("Visual").transform;
            visual.SetParent(boar.transform, false);
            Transform body = new GameObject("Body").transform;
            body.SetParent(visual, false);
            body.localPosition = Vector3.up;
            Mesh unreadable = new Mesh();
            unreadable.name = "BoarLod";
            // An empty Mesh bakes to nothing, which is what makes this skin unreadable.
            body.gameObject.AddComponent<SkinnedMeshRenderer>().sharedMesh = unreadable;
            // A part the creature hides, nearer the hit than its body, is no place for a mark.
            Transform saddle = new GameObject("Saddle").transform;
            saddle.SetParent(visual, false);
            saddle.localPosition = new Vector3(-0.2f, 1f, -0.3f);
            saddle.gameObject.SetActive(false);

            HitData hit = world.Strike(boar, new HitData.DamageTypes { m_pierce = 5f });
            string diagnostics = Diagnostics();

            // One flat mark and one unreadable mesh, reported once in the log with the mesh's
            // name.
            Assert.Equal(1, Counter(diagnostics, "flatFallback"));
            Assert.Equal(1, Counter(diagnostics, "unreadableSkinMeshes"));
            Assert.Contains("cannot read skinned mesh 'BoarLod' (baked mesh was empty); wound marks on it use flat quads.", Log);
            CrimsonBloodBodyMark mark = Assert.Single(Marks(boar));
            // The mark sits on Body, faces within about 8 degrees of the centre-to-hit direction
            // (cosine above 0.99) and lies within 0.08 of the hit.
            Assert.Same(body, mark.transform.parent);
            Vector3 outward = (hit.m_point - boar.GetCenterPoint()).normalized;
            Assert.True(Vector3.Dot(mark.transform.forward, outward) > 0.99f);
            Assert.InRange((mark.transform.position - hit.m_point).magnitude, 0f, 0.08f);
        }

        [Fact]
        public void MarksAreCappedOldestFirstFadeOutAndLeaveWithTheirCreature()
        {
            // A cap of two marks per target and a 10 s lifetime.
            World.SetSetting(Section, "MaxBodyMarksPerTarget", "2");
            World.SetSetting(Section, "BodyMarkLifetimeSeconds", "10");
            World world = StartWorld();
            float firstHit = Time.time;
            // Three blunt hits 0.1 s apart against a cap of two leave the last two.
            for (int i = 0; i < 3; i++)
            {
                world.Strike(world.Greyling, new HitData.DamageTypes { m_blunt = 3f });
                World.Run(0.1f);
            }
            List<CrimsonBloodBodyMark> marks = Marks(world.Greyling);
            Assert.Equal(2, marks.Count);
            // Strictly later than the first hit, so the first mark was the one dropped.
            Assert.All(marks, m => Assert.True(m.ActivatedAt > firstHit));
            // A heavy slash cuts two marks: the cap is passed by that one at most, and every mark dropped is taken off.
            float firstSlash = Time.time;
            for (int i = 0; i < 2; i++)
            {
                world.Strike(world.Greyling, new HitData.DamageTypes { m_slash = 9f });
                World.Run(0.1f);
                // After each heavy slash the count is three: the cap of two plus that slash's
                // extra mark.
                Assert.Equal(3, Marks(world.Greyling).Count);
            }
            marks = Marks(world.Greyling);
            // Every survivor dates from the slashes, so all blunt marks were removed.
            Assert.All(marks, m => Assert.True(m.ActivatedAt >= firstSlash));

            float fresh = Alpha(marks[0]);
            World.Run(8.6f);
            // About 8.7 s into a 10 s lifetime the alpha has fallen below 90% of its fresh value
            // but not yet to 0.05.
            Assert.InRange(Alpha(marks[0]), 0.05f, fresh * 0.9f);
            // 1.5 s more passes 10 s from both slashes, so every mark is gone.
            World.Run(1.5f);
            Assert.Empty(Marks(world.Greyling));

            world.Strike(world.Greyling, new HitData.DamageTypes { m_blunt = 3f });
            // The greyling is destroyed with a mark still on it, taking that pooled mark down with
            // it.
            Object.Destroy(world.Greyling.gameObject);
            World.Run(0.1f);
            Character neck = World.SpawnCreature("Neck", new Vector3(-2f, 0f, 3f));
            world.Strike(neck, new HitData.DamageTypes { m_blunt = 3f });
            string diagnostics = Diagnostics();
            // Marks made: 3 blunt, 2 × 2 from the slashes, 1 before the destroy and 1 on the Neck,
            // 9 in all.
            Assert.Equal(9, Counter(diagnostics, "bodyMarks"));
            // One pool entry lost with the greyling was recovered, and the Neck still gets its
            // mark.
            Assert.Equal(1, Counter(diagnostics, "destroyedPoolEntriesRecovered"));
            Assert.Single(Marks(neck));
        }

        [Fact]
        public void FireAndPoisonAndTheKillingBlowLeaveNoWound()
        {
            World world = StartWorld();
            world.Strike(world.Greyling, new HitData.DamageTypes { m_fire = 3f });
            World.Run(0.1f);
            world.Strike(world.Greyling, new HitData.DamageTypes { m_poison = 3f });
            World.Run(0.1f);
            world.Strike(world.Greyling, new HitData.DamageTypes { m_slash = 60f });

            string diagnostics = Diagnostics();
            // All three strikes count as visual events, but only fire and poison are skipped as
            // non-physical; the 60 slash kills, and the killing blow makes no mark and is not
            // counted as skipped.
            Assert.Equal(3, Counter(diagnostics, "VisualEvents"));
            Assert.Equal(2, Counter(diagnostics, "bodyMarksSkippedNonPhysical"));
            Assert.Equal(0, Counter(diagnostics, "bodyMarks"));
        }

        [Fact]
        public void NoMarksWhenWoundBodyMarksAreOff()
        {
            World.SetSetting(Section, "EnableWoundBodyMarks", "false");
            World world = StartWorld();
            world.Strike(world.Greyling, new HitData.DamageTypes { m_slash = 5f });

            string diagnostics = Diagnostics();
            Assert.Equal(1, Counter(diagnostics, "VisualEvents"));
            Assert.Equal(0, Counter(diagnostics, "bodyMarks"));
        }

        [Fact]
        public void DismembermentsApiDecidesWhichWoundsOnCreaturesAreItsOwn()
        {
            // The fake plug-in's API, not Crimson Blood's own rule, decides which of the
            // creature's wounds are deferred.
            InstallDismemberment(new GameObject("Dismemberment").AddComponent<Dismemberment.DismembermentPlugin>());
            World world = StartWorld();
            // A pure slash on a creature is owned by Dismemberment, so no mark.
            Strike(world, world.Greyling, new HitData.DamageTypes { m_slash = 3f });
            Assert.Empty(Marks(world.Greyling));
            // Mostly blunt, so not a cut by Crimson Blood's own rule, but the API owns any slash.
            Strike(world, world.Greyling, new HitData.DamageTypes { m_blunt = 3f, m_slash = 1f });
            // Pure blunt is not owned and gets a mark.
            Strike(world, world.Greyling, new HitData.DamageTypes { m_blunt = 3f });
            // Deferring covers creatures only, so the player's slash is still marked.
            Strike(world, world.Player, new HitData.DamageTypes { m_slash = 3f });
            Assert.Contains("Dismemberment found; its wounds replace Crimson Blood body marks", Log);

            string diagnostics = Diagnostics();
            // Two marks (blunt on the greyling, slash on the player) and two deferred (the slash
            // and the blunt-slash mix).
            Assert.Equal(2, Counter(diagnostics, "bodyMarks"));
            Assert.Equal(2, Counter(diagnostics, "marksDeferred"));
            Assert.Single(Marks(world.Greyling));
            Assert.Single(Marks(world.Player));
        }

        [Theory]
        [InlineData(true, "fallback (API threw: no wound table)", "Dismemberment API threw (no wound table); deferring Slash/Chop wounds to it from now on.")]
        [InlineData(false, "fallback (Slash/Chop rule; DismembermentApi not found)", "Dismemberment is loaded but DismembermentApi.OwnsWoundsFor was not found")]
        public void WhenDismembermentsApiThrowsOrIsMissingItGetsTheSlashesAndChopsOnCreatures(bool throwing, string bridge, string warning)
        {
            // The throwing case registers the fake plug-in; the missing case registers an entry
            // with no instance, so no API is found through it.
            InstallDismemberment(throwing ? new GameObject("Dismemberment").AddComponent<Dismemberment.ThrowingDismembermentPlugin>() : null);
            World world = StartWorld();
            Strike(world, world.Greyling, new HitData.DamageTypes { m_slash = 3f });
            Strike(world, world.Greyling, new HitData.DamageTypes { m_blunt = 3f });
            Strike(world, world.Greyling, new HitData.DamageTypes { m_chop = 3f });

            string diagnostics = Diagnostics();
            // Both fallbacks apply the Slash/Chop rule: slash and chop are deferred, blunt is
            // marked.
            Assert.Equal(1, Counter(diagnostics, "bodyMarks"));
            Assert.Equal(2, Counter(diagnostics, "marksDeferred"));
            Assert.Contains("bridge=" + bridge, diagnostics);
            Assert.Contains(warning, Log);
        }

        [Fact]
        public void DeferringToDismembermentCanBeTurnedOff()
        {
            // This switch lives in the blood pack section; turned off, the slash is marked though
            // Dismemberment is registered.
            World.SetSetting("8 - Blood Pack", "DeferWoundMarksToDismemberment", "false");
            InstallDismemberment(new GameObject("Dismemberment").AddComponent<Dismemberment.DismembermentPlugin>());
            World world = StartWorld();
            Strike(world, world.Greyling, new HitData.DamageTypes { m_slash = 3f });

            string diagnostics = Diagnostics();
            Assert.Equal(1, Counter(diagnostics, "bodyMarks"));
            Assert.Equal(0, Counter(diagnostics, "marksDeferred"));
        }

        private static void InstallDismemberment(BepInEx.BaseUnityPlugin instance)
        {
            // Keyed by the bridge's GUID; HostTest clears PluginInfos before each test, so entries
            // never carry over.
            Chainloader.PluginInfos[DismembermentBridge.DismembermentGuid] = new BepInEx.PluginInfo { Instance = instance };
        }

        private static void Strike(World world, Character target, HitData.DamageTypes damage)
        {
            world.Strike(target, damage);
            // 0.1 s after each strike lets the mark appear before the next step.
            World.Run(0.1f);
        }

        private static List<CrimsonBloodBodyMark> Marks(Character target)
        {
            // Only active marks count, so pooled marks sent back inactive are left out.
            return new List<CrimsonBloodBodyMark>(target.gameObject.GetComponentsInChildren<CrimsonBloodBodyMark>(false));
        }

        private static float Alpha(CrimsonBloodBodyMark mark)
        {
            // The alpha the renderer last received through its property block, which is what
            // fades.
            return Block(mark).GetColor("_Color").a;
        }
    }
}

namespace Dismemberment
{
    /// <summary>An error-path fake: its assembly's DismembermentApi throws on every hit.</summary>
    [BepInEx.BepInPlugin("example.valheim.dismemberment", "Dismemberment", "0.1.0")]
    public class ThrowingDismembermentPlugin : BepInEx.BaseUnityPlugin
    {
    }

    /// <summary>
    /// Throws on every call so the bridge's error path runs; the bridge then reports the throw and
    /// defers Slash/Chop wounds from then on.
    /// </summary>
    public static class DismembermentApi
    {
        public static bool OwnsWoundsFor(Character target, HitData hit)
        {
            throw new System.InvalidOperationException("no wound table");
        }
    }
}
