/*
 * Checks how the plug-in treats the game's own hit and death effects spawned through
 * EffectList.Create: a matching effect keeps its GameObject active but has its renderers disabled,
 * while others are only recorded as observed. Tests strike a creature with World.Strike, spawn
 * further effects through a one-entry EffectList built by Play, then read visibility with Shows
 * and counts from the F11 block. Settings in the player-compatibility section change the token
 * list, the time window and whether muting happens at all; they are set before StartWorld so the
 * plug-in reads them at load.
 */
using System.Collections.Generic;
using CrimsonBlood.Example;
using UnityEngine;
using Xunit;

namespace CrimsonBlood.Tests
{
    public class VanillaBloodTests : HostTest
    {
        private const string Section = "5 - Player Compatibility";

        [Fact]
        public void TheGreylingsBloodEffectIsSwitchedOffAndOtherEffectsAreRecorded()
        {
            World world = StartWorld();
            HitData hit = world.Strike(world.Greyling, new HitData.DamageTypes { m_slash = 12f });
            // Spawning the greyling's hit list again after the strike shows muting applies to each
            // spawn, not only the one the strike made.
            GameObject[] again = world.Greyling.m_hitEffects.Create(hit.m_point, Quaternion.identity, null, 1f, -1);

            // The clone is muted by switching off its MeshRenderer while the object itself stays
            // active.
            Assert.True(again[0].activeSelf);
            Assert.False(again[0].GetComponent<MeshRenderer>().enabled);
            string diagnostics = Diagnostics();
            // Both spawns of the hit list count: the blood clone twice as muted, with one renderer
            // each, and the thud clone twice as unmatched.
            Assert.Equal(2, Counter(diagnostics, "muted"));
            Assert.Equal(2, Counter(diagnostics, "unmatched"));
            Assert.Equal(2, Counter(diagnostics, "mutedRenderers"));
            Assert.Contains("MUTED vfx_blood_hit(Clone)", diagnostics);
            Assert.Contains("OBSERVED sfx_hit_thud(Clone)", diagnostics);
        }

        [Fact]
        public void TheCreaturesOwnVisualHitEffectsAndTokenMatchesAreMutedWhateverTheirName()
        {
            // The list has stray spaces and mixed case, so tokens are trimmed and matched without
            // case: ICHOR catches vfx_Ichor_impact, and splash catches the Splash_Drops child
            // though the root vfx_hit holds no token.
            World.SetSetting(Section, "VanillaBloodEffectTokens", "splash, ICHOR ,blood");
            World world = StartWorld();
            // A sparks prefab in the creature's own hit list holds no blood token, yet it is muted
            // because it belongs to that list.
            world.Greyling.m_hitEffects.m_effectPrefabs = new EffectList.EffectData[]
            {
                new EffectList.EffectData { m_prefab = Prefab("vfx_hit_sparks", "Sparks") }
            };
            HitData hit = world.Strike(world.Greyling, new HitData.DamageTypes { m_slash = 5f });
            GameObject ichor = Play(Prefab("vfx_Ichor_impact", "Drops"), hit.m_point);
            GameObject splash = Play(Prefab("vfx_hit", "Splash_Drops"), hit.m_point);
            GameObject gore = Play(Prefab("vfx_gore_hit", "Chunks"), hit.m_point);

            Assert.False(Shows(ichor));
            Assert.False(Shows(splash));
            // vfx_gore_hit matches no token and is not in the creature's list, so it stays visible
            // and is only observed.
            Assert.True(Shows(gore));
            string diagnostics = Diagnostics();
            Assert.Contains("MUTED vfx_hit_sparks(Clone) / Sparks", diagnostics);
            Assert.Contains("MUTED vfx_Ichor_impact(Clone) / Drops", diagnostics);
            Assert.Contains("OBSERVED vfx_gore_hit(Clone) / Chunks", diagnostics);
        }

        [Fact]
        public void EffectsOutsideTheWindowOnBodiesOrOwnedByModsAreLeftAlone()
        {
            // With a 0.5 s window, effects spawned more than 0.5 s after the hit are no longer
            // tied to it.
            World.SetSetting(Section, "VanillaEffectWindowSeconds", "0.5");
            World world = StartWorld();
            HitData hit = world.Strike(world.Greyling, new HitData.DamageTypes { m_slash = 5f });
            Vector3 centre = world.Greyling.GetCenterPoint();
            GameObject ragdoll = Prefab("blood_ragdoll", "Body");
            // A Ragdoll or Character component on the effect root makes it a body, and such
            // effects stay visible even at the hit point.
            ragdoll.AddComponent<Ragdoll>();
            GameObject corpse = Prefab("blood_corpse", "Body");
            corpse.AddComponent<Character>();
            // Muted at 24.5 units from the centre but left alone at 25.5, so the reach around a
            // hit ends between the two.
            GameObject edge = Play(Prefab("vfx_blood_edge", "Drops"), centre + Vector3.forward * 24.5f);
            List<GameObject> leftAlone = new List<GameObject>
            {
                Play(Prefab("vfx_blood_far", "Drops"), centre + Vector3.forward * 25.5f),
                Play(ragdoll, hit.m_point),
                Play(corpse, hit.m_point),
                Play(Prefab("CrimsonBlood_Blood", "Drops"), hit.m_point),
                Play(Prefab("Dismemberment_Blood", "Drops"), hit.m_point),
                Play(Prefab("MBF_Blood", "Drops"), hit.m_point)
            };
            // 0.6 s passes the 0.5 s window, so the late effect spawns outside it.
            World.Run(0.6f);
            leftAlone.Add(Play(Prefab("vfx_blood_late", "Drops"), hit.m_point));

            Assert.False(Shows(edge));
            Assert.All(leftAlone, effect => Assert.True(Shows(effect), effect.name));
            Assert.Equal(3, Counter(Diagnostics(), "observed"));
        }

        [Fact]
        public void ADeathWithARagdollMutesTheDeathEffectsToo()
        {
            World world = StartWorld();
            Character neck = World.SpawnCreature("Neck", new Vector3(-2f, 0f, 3f));
            // Only the second entry of the Neck's death list is kept, so its death spawns a single
            // effect.
            neck.m_deathEffects.m_effectPrefabs = new EffectList.EffectData[] { neck.m_deathEffects.m_effectPrefabs[1] };
            world.Strike(world.Greyling, new HitData.DamageTypes { m_blunt = 60f });
            world.Strike(neck, new HitData.DamageTypes { m_blunt = 60f });

            string diagnostics = Diagnostics();
            // The greyling's death effect is muted while the Neck's is only observed, so the two
            // deaths are told apart.
            Assert.Contains("MUTED vfx_greyling_death(Clone)", diagnostics);
            Assert.Contains("OBSERVED vfx_neck_death(Clone)", diagnostics);
            Assert.Equal(6, Counter(diagnostics, "observed"));
        }

        [Fact]
        public void NothingIsMutedWhenHideVanillaBloodIsOff()
        {
            World.SetSetting(Section, "HideVanillaBlood", "false");
            World world = StartWorld();
            HitData hit = world.Strike(world.Greyling, new HitData.DamageTypes { m_slash = 5f });
            GameObject again = world.Greyling.m_hitEffects.Create(hit.m_point, Quaternion.identity, null, 1f, -1)[0];

            // With HideVanillaBlood off the repeat spawn stays visible and nothing is observed,
            // yet the strike still counts as one visual event.
            Assert.True(Shows(again));
            string diagnostics = Diagnostics();
            Assert.Equal(1, Counter(diagnostics, "VisualEvents"));
            Assert.Equal(0, Counter(diagnostics, "observed"));
        }

        /// <summary>
        /// The only renderer sits on a named child, so tests can match on either the root name or
        /// the child name.
        /// </summary>
        private static GameObject Prefab(string name, string child)
        {
            GameObject prefab = new GameObject(name);
            GameObject visual = new GameObject(child);
            visual.transform.SetParent(prefab.transform, false);
            visual.AddComponent<ParticleSystemRenderer>();
            return prefab;
        }

        /// <summary>
        /// A one-entry EffectList goes through the same patched Create as the game's lists; the
        /// first returned object is the spawned clone.
        /// </summary>
        private static GameObject Play(GameObject prefab, Vector3 position)
        {
            EffectList effects = new EffectList();
            effects.m_effectPrefabs = new EffectList.EffectData[] { new EffectList.EffectData { m_prefab = prefab } };
            return effects.Create(position, Quaternion.identity, null, 1f, -1)[0];
        }

        private static bool Shows(GameObject effect)
        {
            // Inactive children are searched too, and enabled is the flag muting switches off.
            return effect.GetComponentInChildren<Renderer>(true).enabled;
        }
    }
}
