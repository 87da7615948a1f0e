/*
 * Exercises the blood-on-hit visuals end to end through the HostTest harness. Each test sets
 * configuration values with World.SetSetting before StartWorld, strikes a creature or the player
 * with world.Strike, and advances time with World.Run or StandIn.Frame. It then checks the pooled
 * visuals that are still active, the counters parsed from Diagnostics() and the lines written to
 * Log. Reload is called between rounds to change one setting in the same world. The private
 * helpers build slash damage, read a visual's colour from its property block, and check a visual's
 * placement against a plane or its orientation against its own on-screen motion.
 */
using BepInEx.Bootstrap;
using CrimsonBlood.Example;
using UnityEngine;
using Xunit;

namespace CrimsonBlood.Tests
{
    public class BloodOnHitTests : HostTest
    {
        /// <summary>
        /// Configuration section names passed to SetSetting and Reload by several tests.
        /// </summary>
        private const string Look = "4 - Look";
        private const string Trails = "6 - Hit Blood, Trails & Bandage";

        [Fact]
        public void ASlashNearThePlayerSpraysRedBurstsStreaksAndDroplets()
        {
            // Visual-event logging is switched on so the SPAWN line below can be checked in Log.
            World.SetSetting("7 - Debug", "LogVisualEvents", "true");
            World world = StartWorld();

            world.Strike(world.Greyling, Slash(12f));
            CrimsonBloodDroplet[] droplets = Active<CrimsonBloodDroplet>();

            // The 26 droplets agree with droplets=26 in the SPAWN line and with the Droplets
            // counter.
            Assert.Equal(26, droplets.Length);
            Assert.All(droplets, d => Assert.Equal(CrimsonBloodPlugin.RedBloodColor, Tint(d)));
            // Each call advances one frame, so the droplets are checked one frame after the
            // streaks.
            AssertStretchedAlongTheirFlight(world.Camera.transform, Active<CrimsonBloodStreak>());
            AssertStretchedAlongTheirFlight(world.Camera.transform, droplets);
            string diagnostics = Diagnostics();
            Assert.Contains("[Info   :Crimson Blood] Crimson Blood SPAWN target=Greyling loss=12 category=Slash lethal=False burst=3 streaks=5 droplets=26", Log);
            // A single strike counts as one visual event, even though it spawns 3 bursts, 5
            // streaks and 26 droplets.
            Assert.Equal(1, Counter(diagnostics, "VisualEvents"));
            Assert.Equal(3, Counter(diagnostics, "Bursts"));
            Assert.Equal(5, Counter(diagnostics, "Streaks"));
            Assert.Equal(26, Counter(diagnostics, "Droplets"));
        }

        [Fact]
        public void DropletsLandAsSplatsAndAMeaningfulHitMarksTheGroundAndTheNearWall()
        {
            // AssertOnSurface later expects every splat at exactly this height above the ground
            // plane.
            World.SetSetting(Look, "SurfaceOffset", "0.02");
            // With trails off, the only splats are the immediate one and one per landed droplet.
            World.SetSetting(Trails, "EnableBleedingTrails", "false");
            World world = StartWorld();
            world.Greyling.transform.position = new Vector3(0f, 0f, -3f);

            world.Strike(world.Greyling, Slash(12f));
            // One splat is already placed at the moment of the strike, before any droplet has
            // landed.
            Assert.Single(Active<CrimsonBloodSplat>());
            World.Run(2f);

            string diagnostics = Diagnostics();
            Assert.Empty(Active<CrimsonBloodDroplet>());
            // All 26 droplets found a surface, so the 27 splats are those 26 plus the immediate
            // one.
            Assert.Equal(26, Counter(diagnostics, "surfaceHit"));
            CrimsonBloodSplat[] splats = Active<CrimsonBloodSplat>();
            Assert.Equal(27, splats.Length);
            Assert.All(splats, s => AssertOnSurface(s, Vector3.up, 0.02f));

            world.Greyling.transform.position = new Vector3(0f, 0f, 3f);
            // No time passes after this strike, so only its immediate marks are added: 27 + 2 =
            // 29.
            world.Strike(world.Greyling, Slash(12f));
            splats = Active<CrimsonBloodSplat>();
            Assert.Equal(29, splats.Length);
            // The ground mark lands within 0.4 m of the creature, on the side towards the origin.
            AssertOnSurface(splats[27], Vector3.up, 0.02f);
            Assert.InRange(splats[27].transform.position.z, 2.6f, 3f);
            // Dot with Vector3.back is −z, so the wall mark sits at z = 3.98 with its forward
            // facing −z.
            AssertOnSurface(splats[28], Vector3.back, -3.98f);
        }

        [Fact]
        public void SplatsSpreadOverTheSettleTimeThenFadeAndGoByTheWorldClock()
        {
            World.SetSetting(Look, "SurfaceSplatSettleSeconds", "0.5");
            World world = StartWorld();
            // The world-clock reading at the strike is the base for the later expiry jumps.
            double struck = world.Net.GetTimeSeconds();
            world.Strike(world.Greyling, Slash(12f));
            CrimsonBloodSplat splat = Active<CrimsonBloodSplat>()[0];

            // A fresh splat starts at 0.09, grows during the 0.5 s settle time, and ends at 0.45
            // after 0.6 s in total.
            Assert.Equal(0.09f, splat.transform.localScale.x, 3);
            World.Run(0.2f);
            Assert.InRange(splat.transform.localScale.x, 0.1f, 0.4f);
            World.Run(0.4f);
            Assert.Equal(0.45f, splat.transform.localScale.x, 3);
            Assert.Equal(0.88f, Tint(splat).a, 3);

            // Two in-game days of EnvMan's 1200 s; the last 60 s fade out.
            world.Net.SetNetTime(struck + 2400d - 30d);
            // Thirty seconds into the 60 s fade is half-way, so alpha should be near half of 0.88,
            // about 0.44.
            World.Run(0.3f);
            Assert.InRange(Tint(splat).a, 0.43f, 0.441f);
            // Half a second past the 2400 s lifetime, the splat has been put back inactive.
            world.Net.SetNetTime(struck + 2400.5d);
            World.Run(0.3f);
            Assert.False(splat.gameObject.activeSelf);
        }

        [Fact]
        public void ALethalHitEndsInTheGroundedFinishUnlessItIsTurnedOff()
        {
            World.SetSetting("7 - Debug", "LogVisualEvents", "true");
            World world = StartWorld();

            // The SPAWN line reports loss=40 for 60 blunt damage, so loss is the health actually
            // taken, not the damage dealt.
            world.Strike(world.Greyling, new HitData.DamageTypes { m_blunt = 60f });

            string diagnostics = Diagnostics();
            Assert.Contains("SPAWN target=Greyling loss=40 category=Blunt lethal=True burst=0 streaks=0 droplets=12", Log);
            // The grounded finish replaces the burst and streaks and sends only 12 droplets.
            Assert.Equal(1, Counter(diagnostics, "groundedLethalFinishes"));
            Assert.Equal(0, Counter(diagnostics, "Bursts"));
            Assert.Equal(12, Counter(diagnostics, "Droplets"));

            Reload("5 - Player Compatibility", "UseGroundedLethalFinish", "false");
            // With the finish turned off, the same lethal blunt hit on a fresh creature gets the
            // full spray.
            world.Strike(World.SpawnCreature("Neck", new Vector3(2f, 0f, 2f)), new HitData.DamageTypes { m_blunt = 60f });
            Assert.Contains("SPAWN target=Neck loss=40 category=Blunt lethal=True burst=3 streaks=6 droplets=30", Log);
        }

        [Fact]
        public void WithYoureInjuredInstalledThePlayersImpactBloodIsLeftToIt()
        {
            World world = StartWorld();
            world.Strike(world.Player, Slash(20f));
            // Before the other plug-in is registered, a hit on the player produces its own visual
            // event.
            Assert.Equal(1, Counter(Diagnostics(), "VisualEvents"));

            // Registering this GUID in Chainloader.PluginInfos is all it takes to make the other
            // plug-in count as installed.
            Chainloader.PluginInfos["com.jalneto.youreinjured"] = new BepInEx.PluginInfo();
            World.Run(1f);
            world.Strike(world.Player, Slash(20f));
            world.Strike(world.Greyling, Slash(12f));

            string diagnostics = Diagnostics();
            Assert.Contains("YoureInjuredLoaded=True", diagnostics);
            // After registration, the player hit is skipped under playerCompatibility, while the
            // creature hit still adds a second visual event.
            Assert.Equal(1, Counter(diagnostics, "playerCompatibility"));
            Assert.Equal(2, Counter(diagnostics, "VisualEvents"));
        }

        [Fact]
        public void SmallLossesRepeatedHitsFarCreaturesAndTheMasterSwitchSpawnNothing()
        {
            // A 3-point loss falls under this minimum, and the creature at 25 m lies beyond the 20
            // m distance.
            World.SetSetting("1 - Safety", "MinimumActualHealthLoss", "5");
            World.SetSetting("1 - Safety", "VisualDistanceMetres", "20");
            World world = StartWorld();
            Character far = World.SpawnCreature("Neck", new Vector3(0f, 0f, 25f));

            world.Strike(world.Greyling, Slash(3f));
            world.Strike(far, Slash(12f));
            world.Strike(world.Greyling, Slash(12f));
            world.Strike(world.Greyling, Slash(12f));

            string diagnostics = Diagnostics();
            // The hook sees all four strikes, but only three reach observation.
            Assert.Equal(4, Counter(diagnostics, "ApplyDamageHookCalls"));
            Assert.Equal(3, Counter(diagnostics, "ObservedDamageCalls"));
            // The second 12-point strike on the same Greyling falls within the cooldown, so only
            // the first becomes a visual event.
            Assert.Equal(1, Counter(diagnostics, "cooldown"));
            Assert.Equal(1, Counter(diagnostics, "VisualEvents"));

            // With the master switch off, nothing is observed for either the player or a fresh
            // creature.
            Reload("0 - Master", "Enabled", "false");
            world.Strike(world.Player, Slash(20f));
            world.Strike(World.SpawnCreature("Boar", new Vector3(2f, 0f, 2f)), Slash(12f));
            diagnostics = Diagnostics();
            Assert.Equal(0, Counter(diagnostics, "ObservedDamageCalls"));
            Assert.Equal(0, Counter(diagnostics, "VisualEvents"));
            // Only one MonoBehaviour remains active, so no blood visual has been spawned.
            Assert.Single(Active<MonoBehaviour>());
        }

        [Fact]
        public void TheDamageCategoryShapesTheSprayAndUndeadBleedBlack()
        {
            World.SetSetting("7 - Debug", "LogVisualEvents", "true");
            World world = StartWorld();

            // A Fall hit is splat-only: it places a ground splat but throws no droplets.
            world.Strike(World.SpawnCreature("Deer", new Vector3(0f, 0f, -3f)), new HitData.DamageTypes { m_damage = 12f },
                Skills.SkillType.None, HitData.HitType.Fall);
            Assert.Empty(Active<CrimsonBloodDroplet>());
            Assert.NotEmpty(Active<CrimsonBloodSplat>());
            // Fire 12 plus slash 6 is reported as loss=18 with category Fire, the larger share.
            world.Strike(World.SpawnCreature("Skeleton", new Vector3(3f, 0f, 0f)), new HitData.DamageTypes { m_fire = 12f, m_slash = 6f });
            world.Strike(World.SpawnCreature("Ghost", new Vector3(-3f, 0f, 0f)), new HitData.DamageTypes { m_poison = 12f });
            // The Deer spawned no droplets, so every active droplet here comes from the Skeleton
            // or the Ghost.
            Assert.All(Active<CrimsonBloodDroplet>(), d => Assert.Equal(CrimsonBloodPlugin.BlackBloodColor, Tint(d)));
            world.Strike(World.SpawnCreature("Boar", new Vector3(3f, 0f, 3f)), new HitData.DamageTypes { m_blunt = 12f });
            // The same 12 blunt damage becomes BiteOrMonsterHit when the hit type is EnemyHit,
            // giving 26 droplets instead of Blunt's 30.
            world.Strike(World.SpawnCreature("Wolf", new Vector3(-3f, 0f, 3f)), new HitData.DamageTypes { m_blunt = 12f },
                Skills.SkillType.None, HitData.HitType.EnemyHit);

            string log = Log;
            Assert.Contains("SPAWN target=Deer loss=12 category=Fall splat-only", log);
            Assert.Contains("SPAWN target=Skeleton loss=18 category=Fire lethal=False burst=0 streaks=0 droplets=", log);
            Assert.Contains("SPAWN target=Ghost loss=12 category=Poison lethal=False burst=0 streaks=0 droplets=", log);
            Assert.Contains("SPAWN target=Boar loss=12 category=Blunt lethal=False burst=3 streaks=5 droplets=30", log);
            Assert.Contains("SPAWN target=Wolf loss=12 category=BiteOrMonsterHit lethal=False burst=3 streaks=5 droplets=26", log);
        }

        [Fact]
        public void CharactersRigidBodiesAndRagdollsNeverReceiveBlood()
        {
            World world = StartWorld();
            world.Greyling.transform.position = new Vector3(0f, 0f, -3f);
            // Five planks are stacked above the spray's landing area. One is under a Character,
            // one has a Rigidbody, one is under a ragdoll-named parent, and two have corpse and
            // shell names.
            GameObject stand = new GameObject("Stand");
            stand.AddComponent<Character>();
            Slab("Body", 0.2f).transform.SetParent(stand.transform, true);
            Slab("Crate", 0.35f).gameObject.AddComponent<Rigidbody>();
            Slab("Body", 0.5f).transform.SetParent(new GameObject("Troll_ragdoll").transform, true);
            Slab("BoarCorpse", 0.65f);
            Slab("CharacterShell", 0.8f);

            world.Strike(world.Greyling, Slash(12f));
            World.Run(2f);

            string diagnostics = Diagnostics();
            // Each kind of excluded surface must have turned away at least one droplet.
            Assert.InRange(Counter(diagnostics, "characterSurfaceSkipped"), 1, 1000);
            Assert.InRange(Counter(diagnostics, "rigidbodySurfaceSkipped"), 1, 1000);
            Assert.InRange(Counter(diagnostics, "invalidSurfaceSkipped"), 3, 1000);
            // Every splat lies on the ground at the default height of 0.006 and faces up, so none
            // landed on a plank.
            Assert.All(Active<CrimsonBloodSplat>(), s => AssertOnSurface(s, Vector3.up, 0.006f));
        }

        [Fact]
        public void DropletsThatFindNoSurfaceAreDiscardedUnlessAirborneFallbackSplatsAreOn()
        {
            // A 0.22 s lifetime ends each droplet's flight before it reaches a surface.
            World.SetSetting(Look, "DropletLifetimeSeconds", "0.22");
            World.SetSetting(Trails, "EnableBleedingTrails", "false");
            World world = StartWorld();
            world.Greyling.transform.position = new Vector3(0f, 0f, -3f);

            world.Strike(world.Greyling, Slash(12f));
            World.Run(1f);
            string diagnostics = Diagnostics();
            // All 26 droplets took the fallback path and were dropped, so the only splat is the
            // immediate one.
            Assert.Equal(26, Counter(diagnostics, "fallback"));
            Assert.Equal(26, Counter(diagnostics, "discardedFallback"));
            Assert.Equal(1, Counter(diagnostics, "Splats"));

            Reload(Look, "CreateFallbackSplatsWhenAirborne", "true");
            world.Strike(world.Greyling, Slash(12f));
            World.Run(1f);
            diagnostics = Diagnostics();
            Assert.Equal(0, Counter(diagnostics, "discardedFallback"));
            // One immediate splat, one for each droplet that ends within the fallback probe's reach of the ground.
            Assert.InRange(Counter(diagnostics, "Splats"), 10, 27);
        }

        [Fact]
        public void BeyondTheCapTheOldestSplatIsReused()
        {
            // The pool starts with 4 splats, but up to 6 may stay placed at once.
            World.SetSetting("3 - Safety Pools", "SurfaceSplatPoolSize", "4");
            World.SetSetting("3 - Safety Pools", "MaximumPersistentSurfaceSplats", "6");
            World.SetSetting(Trails, "EnableBleedingTrails", "false");
            World world = StartWorld();

            world.Strike(world.Greyling, Slash(12f));
            float struck = Time.time;
            World.Run(2f);

            string diagnostics = Diagnostics();
            Assert.Contains("splats=6, bodyMarks", diagnostics);
            // Every placement beyond the first six reuses an older splat; for example, 27 placed
            // means 21 recycled.
            Assert.Equal(Counter(diagnostics, "Splats") - 6, Counter(diagnostics, "splats")); // Recycled: ..., splats=
            CrimsonBloodSplat[] splats = Active<CrimsonBloodSplat>();
            Assert.Equal(6, splats.Length);
            // Time.time is read in the strike's frame, so every survivor was activated later, and
            // the strike's immediate splat has been reused.
            Assert.All(splats, s => Assert.True(s.ActivatedAt > struck, s.name));

            // A cap below the pre-warmed pool holds too.
            Reload("3 - Safety Pools", "SurfaceSplatPoolSize", "160");
            world.Strike(world.Greyling, Slash(12f));
            World.Run(2f);
            Assert.Equal(6, Active<CrimsonBloodSplat>().Length);
        }

        [Fact]
        public void WithoutAWorldClockSplatsAgeByWallTimeAndHideBeyondTheRenderDistance()
        {
            World world = StartWorld();
            // The world clock is destroyed, and one frame is advanced so the destruction takes
            // effect before the strike.
            Object.Destroy(world.Net);
            StandIn.Frame(World.FrameSeconds);
            world.Strike(world.Greyling, Slash(12f));
            CrimsonBloodSplat splat = Active<CrimsonBloodSplat>()[0];
            World.Run(1f);

            // At 30 m the splat's renderer is switched off, and it comes back on once the camera
            // returns to 2 m.
            world.Camera.transform.position = new Vector3(0f, 1.8f, -30f);
            World.Run(0.3f);
            Assert.False(splat.GetComponent<MeshRenderer>().enabled);
            world.Camera.transform.position = new Vector3(0f, 1.8f, -2f);
            World.Run(0.3f);
            Assert.True(splat.GetComponent<MeshRenderer>().enabled);

            // Two days of the default 1800 s in wall time; the last 90 s fade out.
            StandIn.Frame(3600f - 45f - Time.time);
            World.Run(0.3f);
            Assert.InRange(Tint(splat).a, 0.43f, 0.441f);
            // Another 60 s carries the splat past its lifetime, and it is deactivated.
            StandIn.Frame(60f);
            World.Run(0.3f);
            Assert.False(splat.gameObject.activeSelf);
        }

        private static HitData.DamageTypes Slash(float amount)
        {
            return new HitData.DamageTypes { m_slash = amount };
        }

        private static Color Tint(Component visual)
        {
            // Reads _Color through Block, the harness's accessor for the visual's renderer
            // properties.
            return Block(visual).GetColor("_Color");
        }

        private static void AssertOnSurface(Component splat, Vector3 normal, float plane)
        {
            // The projection of the position on the normal is the plane's signed offset. Forward
            // must equal the normal, so the mark faces out of the surface.
            Assert.Equal(plane, Vector3.Dot(splat.transform.position, normal), 3);
            Assert.Equal(1f, Vector3.Dot(splat.transform.forward, normal), 3);
        }

        // Streaks and droplets are long along their local up: on screen, that is the way they fly.
        private static void AssertStretchedAlongTheirFlight(Transform camera, Component[] visuals)
        {
            // Positions are sampled, one frame is advanced, and each visual's motion is compared
            // with its local up after both are projected onto the camera's right and up axes,
            // which drops depth. A cosine above 0.999 means within about 2.6 degrees, and pointing
            // opposite to the motion fails. If a visual did not move, the cosine is NaN and the
            // check fails.
            Assert.NotEmpty(visuals);
            Vector3[] before = new Vector3[visuals.Length];
            for (int i = 0; i < visuals.Length; i++)
            {
                before[i] = visuals[i].transform.position;
            }
            StandIn.Frame(World.FrameSeconds);
            for (int i = 0; i < visuals.Length; i++)
            {
                Vector3 flight = (visuals[i].transform.position - before[i]).normalized;
                Vector3 up = visuals[i].transform.up;
                float flightX = Vector3.Dot(flight, camera.right), flightY = Vector3.Dot(flight, camera.up);
                float upX = Vector3.Dot(up, camera.right), upY = Vector3.Dot(up, camera.up);
                float cosine = (flightX * upX + flightY * upY)
                    / Mathf.Sqrt((flightX * flightX + flightY * flightY) * (upX * upX + upY * upY));
                Assert.True(cosine > 0.999f, visuals[i].name + " cosine " + cosine);
            }
        }

        // A thin plank over the ground where the spray of a creature at (0, 0, -3) falls.
        private static BoxCollider Slab(string name, float height)
        {
            // The 8 × 8 m plank is centred at z = −5, so it spans x from −4 to 4 and z from −9 to
            // −1, and is 0.05 m thick.
            return World.AddBox(name, new Vector3(0f, height, -5f), new Vector3(8f, 0.05f, 8f));
        }
    }
}
