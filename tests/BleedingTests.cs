using System.Collections.Generic;
using System.IO;
using CrimsonBlood.Example;
using UnityEngine;
using Xunit;

namespace CrimsonBlood.Tests
{
    public class BleedingTests : HostTest
    {
        private const string Section = "6 - Hit Blood, Trails & Bandage";

        [Fact]
        public void AWoundedCreatureDripsUnderItselfAsItWalksUntilItDies()
        {
            World world = StartWorld();
            world.Strike(world.Greyling, new HitData.DamageTypes { m_slash = 12f });
            World.Run(2f);
            // The splats from the hit itself are taken out, so only the drips laid during the walk
            // are counted.
            HashSet<CrimsonBloodSplat> before = ActiveSplats();
            int drips = Counter(Diagnostics(), "trailDrips");

            // Sixty frames of 0.1 m move the creature 6 m along x while z stays put. So every drip
            // must lie on that line at ground height.
            Walk(world.Greyling, 60);

            HashSet<CrimsonBloodSplat> trail = ActiveSplats();
            trail.ExceptWith(before);
            Assert.True(trail.Count >= 3, "drips: " + trail.Count);
            // Each new splat from the walk counts as exactly one trail drip.
            Assert.Equal(drips + trail.Count, Counter(Diagnostics(), "trailDrips"));
            foreach (CrimsonBloodSplat drip in trail)
            {
                Vector3 position = drip.transform.position;
                Assert.InRange(position.x, 0.1f, 6.05f);
                Assert.InRange(position.y, -0.01f, 0.05f);
                Assert.InRange(position.z, 2.95f, 3.05f);
            }

            // After this blow the creature counts as dead. It is pruned, and when it walks again
            // it lays no drip.
            world.Strike(world.Greyling, new HitData.DamageTypes { m_blunt = 60f });
            World.Run(0.5f);
            string dead = Diagnostics();
            Walk(world.Greyling, 30);

            Assert.Equal(1, Counter(dead, "pruned"));
            Assert.Equal(0, Counter(dead, "bleedingActive"));
            Assert.Equal(Counter(dead, "trailDrips"), Counter(Diagnostics(), "trailDrips"));
        }

        [Fact]
        public void TheBleederCapRefusesNewCreaturesUntilADeathFreesAPlace()
        {
            // With a cap of one, the Neck's first hit is refused. Its second hit starts only
            // because the Greyling's death freed the place, which gives started=2.
            World.SetSetting(Section, "MaxBleedingActors", "1");
            World world = StartWorld();
            Character neck = World.SpawnCreature("Neck", new Vector3(2f, 0f, 3f));

            world.Strike(world.Greyling, new HitData.DamageTypes { m_slash = 12f });
            world.Strike(neck, new HitData.DamageTypes { m_slash = 12f });
            StandIn.Frame(World.FrameSeconds);
            Assert.Equal(1, Counter(Diagnostics(), "started"));

            world.Strike(world.Greyling, new HitData.DamageTypes { m_blunt = 60f });
            World.Run(0.5f);
            world.Strike(neck, new HitData.DamageTypes { m_slash = 12f });
            StandIn.Frame(World.FrameSeconds);

            string diagnostics = Diagnostics();
            Assert.Equal(2, Counter(diagnostics, "started"));
            Assert.Equal(1, Counter(diagnostics, "pruned"));
            Assert.Equal(1, Counter(diagnostics, "bleedingActive"));
        }

        [Fact]
        public void WithTrailsOffNothingBleeds()
        {
            World.SetSetting(Section, "EnableBleedingTrails", "false");
            World world = StartWorld();
            world.Strike(world.Greyling, new HitData.DamageTypes { m_slash = 12f });
            // The stub takes the raw 20 off 100. If the health stays at 80, no bleed tick has
            // landed.
            world.Strike(world.Player, new HitData.DamageTypes { m_slash = 20f });

            Walk(world.Greyling, 30);
            World.Run(3f);

            string diagnostics = Diagnostics();
            Assert.Equal(0, Counter(diagnostics, "started"));
            Assert.Equal(0, Counter(diagnostics, "trailDrips"));
            Assert.Equal(0, Counter(diagnostics, "ticks"));
            Assert.Equal(80f, world.Player.GetHealth());
        }

        [Fact]
        public void ThePlayerStartsBleedingOnlyOnASingleLossAboveTheThreshold()
        {
            World world = StartWorld();
            // Each hit is judged alone: 10 and 15 are both refused even though they add up to 25,
            // and only the single loss of 20 starts the bleed.
            world.Strike(world.Player, new HitData.DamageTypes { m_slash = 10f });
            world.Strike(world.Player, new HitData.DamageTypes { m_slash = 15f });
            string refused = Diagnostics();

            world.Strike(world.Player, new HitData.DamageTypes { m_slash = 20f });
            string diagnostics = Diagnostics();

            Assert.Equal(2, Counter(refused, "startsRefused"));
            Assert.Equal(0, Counter(refused, "started"));
            Assert.Equal(2, Counter(diagnostics, "startsRefused"));
            Assert.Equal(1, Counter(diagnostics, "started"));
            Assert.Equal(1, Counter(diagnostics, "bleedingActive"));
        }

        [Fact]
        public void BleedTicksTakeHealthAfterTheFirstDelayAndSpawnNoBlood()
        {
            // The first tick waits one full interval, so at 0.9 s the health is untouched. By 3.4
            // s, ticks at 1, 2 and 3 s take 3 × 2 = 6, so the health goes from 80 to 74.
            World.SetSetting(Section, "PlayerBleedTickSeconds", "1");
            World.SetSetting(Section, "PlayerBleedDamagePerTick", "2");
            World world = StartWorld();
            world.Strike(world.Player, new HitData.DamageTypes { m_slash = 20f });
            World.Run(0.9f);
            Assert.Equal(80f, world.Player.GetHealth());
            string first = Diagnostics();

            World.Run(2.5f);

            string diagnostics = Diagnostics();
            Assert.Equal(74f, world.Player.GetHealth());
            Assert.Equal(3, Counter(diagnostics, "ticks"));
            // Ticks pass through the damage path but are recognised, so they add no health-loss
            // event, visual or droplet.
            Assert.Equal(3, Counter(diagnostics, "tickHitsIgnored"));
            Assert.Equal(Counter(first, "RealHealthLossEvents"), Counter(diagnostics, "RealHealthLossEvents"));
            Assert.Equal(Counter(first, "VisualEvents"), Counter(diagnostics, "VisualEvents"));
            Assert.Equal(Counter(first, "Droplets"), Counter(diagnostics, "Droplets"));
        }

        [Fact]
        public void GodModeHoldsTheBleedAndWithoutKillingItStopsAtOneHealth()
        {
            World.SetSetting(Section, "PlayerBleedCanKill", "false");
            World.SetSetting(Section, "PlayerBleedTickSeconds", "1");
            World.SetSetting(Section, "PlayerBleedDamagePerTick", "5");
            World world = StartWorld();
            world.Strike(world.Player, new HitData.DamageTypes { m_slash = 20f });
            // While god mode is on, no tick counts or takes health.
            world.Player.SetGodMode(true);
            World.Run(3f);
            Assert.Equal(80f, world.Player.GetHealth());

            world.Player.SetGodMode(false);
            // With ticks of 5 from 3 health, the first tick stops at 1. Once at 1, no further tick
            // counts, which gives ticks=1.
            world.Player.SetHealth(3f);
            World.Run(3f);

            Assert.Equal(1f, world.Player.GetHealth());
            Assert.Equal(1, Counter(Diagnostics(), "ticks"));
        }

        [Fact]
        public void TheBandageKeyStopsTheBleedingForOneScrap()
        {
            World world = StartWorld();
            world.Strike(world.Player, new HitData.DamageTypes { m_slash = 20f });
            // Three scraps are added, and the bandage uses one, which leaves 2.
            world.Player.GetInventory().AddItem("$item_leatherscraps", 3);

            string output = PressBandage();
            World.Run(3f);

            Assert.Contains("[MessageHud Center] Bleeding treated.", output);
            Assert.Equal(2, world.Player.GetInventory().CountItems("$item_leatherscraps", -1, true));
            Assert.Equal(80f, world.Player.GetHealth());
            string diagnostics = Diagnostics();
            Assert.Equal(1, Counter(diagnostics, "bandagesApplied"));
            Assert.Equal(0, Counter(diagnostics, "bleedingActive"));
            Assert.Equal(new[] { new KeyValuePair<string, float>("CrimsonBlood_Bandage", 0.9f) }, Sound().Played);
        }

        [Fact]
        public void TheBandageKeyDoesNothingWithoutABleedOrWithChatFocusAndSaysWhatIsMissing()
        {
            World world = StartWorld();
            // With no bleed, the key writes no message at all.
            Assert.DoesNotContain("MessageHud", PressBandage());

            world.Strike(world.Player, new HitData.DamageTypes { m_slash = 20f });
            // While chat has focus, the key is ignored, even with a bleed running.
            Chat.instance = new Chat { m_hasFocus = true };
            Assert.DoesNotContain("MessageHud", PressBandage());
            Chat.instance.m_hasFocus = false;
            // Without a scrap, the bandage fails with a message, and the bleed keeps ticking.
            Assert.Contains("[MessageHud Center] Need 1x $item_leatherscraps to bandage.", PressBandage());
            World.Run(2.5f);
            string failed = Diagnostics();

            world.Player.GetInventory().AddItem("$item_leatherscraps", 1);
            Assert.Contains("Bleeding treated.", PressBandage());

            Assert.Equal(1, Counter(failed, "bandageFailures"));
            Assert.Equal(1, Counter(failed, "bleedingActive"));
            Assert.Equal(1, Counter(failed, "ticks"));
            Assert.Equal(0, world.Player.GetInventory().CountItems("$item_leatherscraps", -1, true));
            // Only the bandage that succeeded plays a sound.
            Assert.Single(Sound().Played);
        }

        [Fact]
        public void HitSoundsFollowTheSkillKeepTheirGapAndAMissingFileIsLogged()
        {
            World.SetSetting(Section, "AxeHitSoundFile", "missing.mp3");
            World.LoadPlugin();
            World world = World.Start();
            // Before the first frame the clips are still loading: this hit plays nothing.
            world.Strike(world.Player, new HitData.DamageTypes { m_pierce = 5f }, Skills.SkillType.Bows);
            // This gives the clips time to load and the missing file time to be logged.
            World.Run(0.2f);
            string missing = Path.Combine(Path.GetDirectoryName(BundlePath), "assets", "audio", "missing.mp3");
            Assert.Contains("[Warning:Crimson Blood] Crimson Blood: audio file not found at " + missing, Log);

            world.Strike(world.Player, new HitData.DamageTypes { m_slash = 5f }, Skills.SkillType.Swords);
            World.Run(0.2f);
            // The axe clip is missing: that hit plays nothing and starts no gap, the next arrow does.
            world.Strike(world.Player, new HitData.DamageTypes { m_chop = 5f }, Skills.SkillType.Axes);
            world.Strike(world.Player, new HitData.DamageTypes { m_pierce = 5f }, Skills.SkillType.Bows);
            world.Strike(world.Player, new HitData.DamageTypes { m_pierce = 5f }, Skills.SkillType.Bows);
            world.Strike(world.Player, new HitData.DamageTypes { m_blunt = 5f }, Skills.SkillType.Clubs);

            List<KeyValuePair<string, float>> played = Sound().Played;
            Assert.Equal(2, played.Count);
            Assert.Equal(new KeyValuePair<string, float>("CrimsonBlood_SwordHit", 0.9f), played[0]);
            // The first arrow plays and starts the gap. The second arrow and the club land inside
            // it and stay silent.
            Assert.Equal("CrimsonBlood_ArrowHit", played[1].Key);
            Assert.Equal(3, Counter(Diagnostics(), "playerHitSoundsSkipped"));
        }

        [Fact]
        public void SwitchesTurnOffBleedDamageHitSoundsAndTheBandageCost()
        {
            World.SetSetting(Section, "EnablePlayerBleedDamage", "false");
            World.SetSetting(Section, "EnablePlayerHitSounds", "false");
            World.SetSetting(Section, "RequireBandageMaterial", "false");
            World world = StartWorld();
            world.Strike(world.Player, new HitData.DamageTypes { m_slash = 20f }, Skills.SkillType.Swords);
            World.Run(5f);
            Assert.Equal(80f, world.Player.GetHealth());

            // With the material cost off, the bandage succeeds with an empty inventory.
            Assert.Contains("Bleeding treated.", PressBandage());

            string diagnostics = Diagnostics();
            Assert.Equal(0, Counter(diagnostics, "ticks"));
            Assert.Equal(0, Counter(diagnostics, "playerHitSoundsPlayed"));
            Assert.Equal(1, Counter(diagnostics, "bandagesApplied"));
            Assert.Equal("CrimsonBlood_Bandage", Assert.Single(Sound().Played).Key);
        }

        private static void Walk(Character creature, int frames)
        {
            for (int frame = 0; frame < frames; frame++)
            {
                creature.transform.position += Vector3.right * 0.1f;
                StandIn.Frame(World.FrameSeconds);
            }
        }

        private static HashSet<CrimsonBloodSplat> ActiveSplats()
        {
            return new HashSet<CrimsonBloodSplat>(Active<CrimsonBloodSplat>());
        }

        private static AudioSource Sound()
        {
            return CrimsonBloodPlugin.Instance.GetComponent<AudioSource>();
        }

        /// <summary>Presses the bandage key for one frame and returns what was written to standard output.</summary>
        private static string PressBandage()
        {
            // The stub Console class hides System.Console here, so the full name is needed. The
            // finally block always restores the writer, so later tests never write into this
            // buffer.
            TextWriter original = System.Console.Out;
            StringWriter output = new StringWriter();
            System.Console.SetOut(output);
            try
            {
                StandIn.Press(KeyCode.G);
                StandIn.Frame(World.FrameSeconds);
            }
            finally
            {
                System.Console.SetOut(original);
            }
            return output.ToString();
        }
    }
}
