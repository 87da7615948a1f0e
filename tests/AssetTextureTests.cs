using System;
using System.Collections.Generic;
using System.IO;
using CrimsonBlood.Example;
using UnityEngine;
using Xunit;

namespace CrimsonBlood.Tests
{
    public class AssetTextureTests : HostTest
    {
        /// <summary>
        /// The default asset root is the "assets" folder beside the loaded plug-in assembly, so the
        /// start-up log must name this path.
        /// </summary>
        private static readonly string DllAssets = Path.Combine(Path.GetDirectoryName(BundlePath), "assets");

        /// <summary>A 5x4 RGBA PNG: every pixel dark red (120, 10, 10) with alpha 20 + 40 x.</summary>
        private static readonly byte[] Mask = Convert.FromBase64String(
            "iVBORw0KGgoAAAANSUhEUgAAAAUAAAAECAYAAABGM/VAAAAAGklEQVR42mOo4OISAWIbIE4B4h4g3sJAmSAA/UoSwRgfoN4AAAAASUVORK5CYII=");

        [Fact]
        public void StartUpLoadsTheAssetsBesideTheDllAsNamedMasks()
        {
            World world = StartWorld();
            Dictionary<string, Texture2D> seen = TexturesAfterAHeavyHit(world);

            // With no settings changed, each group holds one external texture and each one is in
            // use.
            Assert.Contains("Crimson Blood: assetMode=EXTERNAL | root=" + DllAssets
                + " | externalBurst=1 | externalTrail=1 | externalSplat=1 | activeBurst=1 | activeTrail=1 | activeSplat=1", Log);
            Assert.Contains("CrimsonBloodBurst:CrimsonBlood_burst_placeholder", seen.Keys);
            Assert.Contains("CrimsonBloodDroplet:CrimsonBlood_trail_placeholder", seen.Keys);
            Assert.Contains("CrimsonBloodSplat:CrimsonBlood_splat_placeholder", seen.Keys);
        }

        [Fact]
        public void MasksAreWhiteKeepTheirAlphaInsideAClearBorderAndAreCappedInNameOrder()
        {
            // The burst files are written out of name order (c, a, b). With the cap of 2 below,
            // only a and b are kept, so the files are sorted by name before the cap applies.
            string root = Assets("sprays/blood_splash_frames/c.png", "sprays/blood_splash_frames/a.png",
                "sprays/blood_splash_frames/b.png", "trails/t.png", "ground_splats/kenney_256/s.png");
            // A file that is not a PNG is skipped on its own; the good s.png still loads, which
            // gives externalSplat=1.
            File.WriteAllText(Path.Combine(root, "ground_splats/kenney_256/bad.png"), "not a png");
            World.SetSetting("2 - Asset Loading", "AssetRootFolder", root);
            World.SetSetting("2 - Asset Loading", "MaximumBurstTextures", "2");
            World world = StartWorld();
            Dictionary<string, Texture2D> seen = TexturesAfterAHeavyHit(world);

            Assert.Contains("Crimson Blood: skipped splat texture 'bad.png'. Unity rejected this PNG.", Log);
            Assert.Contains("assetMode=EXTERNAL | root=" + root + " | externalBurst=2 | externalTrail=1 | externalSplat=1", Log);
            Assert.Contains("CrimsonBloodBurst:CrimsonBlood_burst_a", seen.Keys);
            Assert.Contains("CrimsonBloodBurst:CrimsonBlood_burst_b", seen.Keys);
            Assert.DoesNotContain("CrimsonBloodBurst:CrimsonBlood_burst_c", seen.Keys);
            Assert.Contains("CrimsonBloodDroplet:CrimsonBlood_trail_t", seen.Keys);
            // GetPixels32 runs row by row, five pixels wide, so index 5 + x is row 1, column x.
            // The colour becomes white. With alpha 20 + 40 x, x = 1 gives 60 and x = 2 gives 100.
            // The border pixels at x = 0 and x = 4 are cleared to 0.
            Color32[] pixels = seen["CrimsonBloodSplat:CrimsonBlood_splat_s"].GetPixels32();
            Assert.Equal(new Color32(255, 255, 255, 0), pixels[0]);
            Assert.Equal(new Color32(255, 255, 255, 60), pixels[5 + 1]);
            Assert.Equal(new Color32(255, 255, 255, 100), pixels[5 + 2]);
            Assert.Equal(0, pixels[5 + 4].a);
        }

        [Fact]
        public void EachGroupFallsBackAloneTheHdFolderIsTakenWhenThereAndARootMissingOrSwitchedOffFallsBackWhole()
        {
            // No trails folder is written. Only the trail group falls back to the built-in
            // droplet, and the mode becomes PARTIAL instead of FALLBACK.
            string root = Assets("sprays/blood_splash_frames/a.png", "ground_splats/kenney_256/s1.png",
                "ground_splats/kenney_256/s2.png", "ground_splats/kenney_512/hd.png");
            World.SetSetting("2 - Asset Loading", "AssetRootFolder", root);
            World.SetSetting("2 - Asset Loading", "UseHighDefinitionGroundSplats", "true");
            World world = StartWorld();
            Dictionary<string, Texture2D> seen = TexturesAfterAHeavyHit(world);

            Assert.Contains("Crimson Blood: missing trail asset folder: " + Path.Combine(root, "trails"), Log);
            Assert.Contains("assetMode=PARTIAL | root=" + root + " | externalBurst=1 | externalTrail=0 | externalSplat=1 | activeBurst=1 | activeTrail=1", Log);
            Assert.Contains("CrimsonBloodDroplet:CrimsonBlood_FallbackDroplet", seen.Keys);
            Assert.Contains("CrimsonBloodSplat:CrimsonBlood_splat_hd", seen.Keys);

            // Without kenney_512 the loader warns and loads both kenney_256 splats, which gives
            // externalSplat=2.
            Directory.Delete(Path.Combine(root, "ground_splats", "kenney_512"), true);
            Reload("2 - Asset Loading", "AssetRootFolder", root);
            Assert.Contains("Crimson Blood: UseHighDefinitionGroundSplats is on but " + Path.Combine(root, "ground_splats", "kenney_512")
                + " does not exist; using the kenney_256 splats instead.", Log);
            Assert.Contains("externalTrail=0 | externalSplat=2", Log);

            // A root that does not exist drops every group back at once, and all three counts
            // become 0.
            Reload("2 - Asset Loading", "AssetRootFolder", Path.Combine(root, "gone"));
            Assert.Contains("Crimson Blood: assets folder missing: " + Path.Combine(root, "gone"), Log);
            Assert.Contains("assetMode=FALLBACK | root=" + Path.Combine(root, "gone") + " | externalBurst=0 | externalTrail=0 | externalSplat=0", Log);

            // With external textures switched off, no root is looked at, so the log shows
            // "not-requested".
            Reload("2 - Asset Loading", "UseExternalAssetTextures", "false");
            Assert.Contains("assetMode=FALLBACK | root=not-requested | externalBurst=0", Log);
        }

        /// <summary>A heavy slash on the Greyling, then every texture the plug-in's visuals show for a second,
        /// keyed "Component:TextureName".</summary>
        private static Dictionary<string, Texture2D> TexturesAfterAHeavyHit(World world)
        {
            Dictionary<string, Texture2D> seen = new Dictionary<string, Texture2D>();
            MaterialPropertyBlock block = new MaterialPropertyBlock();
            world.Strike(world.Greyling, new HitData.DamageTypes { m_slash = 12f });
            for (int frame = 0; frame < 30; frame++)
            {
                StandIn.Frame(World.FrameSeconds);
                // Only active visuals are read. The dictionary key merges repeats, so a texture
                // shown on many frames counts once.
                foreach (MonoBehaviour visual in CrimsonBloodPlugin.Instance.gameObject.GetComponentsInChildren<MonoBehaviour>(false))
                {
                    Renderer renderer = visual.GetComponent<Renderer>();
                    if (renderer != null)
                    {
                        // The textures are set through property blocks, not shared materials, so
                        // they are read back the same way.
                        renderer.GetPropertyBlock(block);
                        Texture2D texture = block.GetTexture("_MainTex") as Texture2D;
                        if (texture != null)
                        {
                            seen[visual.GetType().Name + ":" + texture.name] = texture;
                        }
                    }
                }
            }
            return seen;
        }

        /// <summary>A fresh asset folder in the temp dir holding the mask under each given name.</summary>
        private static string Assets(params string[] files)
        {
            // The folder has a fixed name and is emptied first, so files from an earlier test
            // cannot raise the counts.
            string root = Path.Combine(Path.GetTempPath(), "crimson-blood-test-assets");
            if (Directory.Exists(root))
            {
                Directory.Delete(root, true);
            }
            foreach (string file in files)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(root, file)));
                File.WriteAllBytes(Path.Combine(root, file), Mask);
            }
            return root;
        }
    }
}
