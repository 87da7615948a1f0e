using System;
using System.IO;
using UnityEngine;

namespace CrimsonBlood.Example
{
    /// <summary>
    /// One scripted run, doing the host's part as BepInEx and Valheim would. With "--pack" it first writes
    /// a placeholder blood-pack bundle beside CrimsonBlood.dll and turns EnableScreenBlood on.
    /// </summary>
    internal static class Program
    {
        private static void Main(string[] args)
        {
            // Built from the folder of the assembly holding CrimsonBloodPlugin; BloodFxBundle
            // looks for this file name beside its own assembly.
            string bundlePath = Path.Combine(Path.GetDirectoryName(typeof(CrimsonBloodPlugin).Assembly.Location), "bradatro_bloodfx_v1");
            if (Array.IndexOf(args, "--pack") >= 0)
            {
                World.WriteBundle(bundlePath, World.PlaceholderPack());
                World.SetSetting("8 - Blood Pack", "EnableScreenBlood", "true");
            }
            else
            {
                // Without --pack, a bundle left by an earlier run is removed; File.Delete does
                // nothing if the file is absent.
                File.Delete(bundlePath);
            }

            World.LoadPlugin();
            World.Run(0.2f);
            World world = World.Start();
            World.Run(0.5f);

            System.Console.WriteLine("> A sword slash takes 12 health from the Greyling, 3 m away.");
            world.Strike(world.Greyling, new HitData.DamageTypes { m_slash = 12f }, Skills.SkillType.Swords);
            World.Run(1.5f);

            System.Console.WriteLine("> A Greyling's sword hit takes 20 health from the player.");
            world.Strike(world.Player, new HitData.DamageTypes { m_slash = 20f }, Skills.SkillType.Swords);
            World.Run(0.3f);

            System.Console.WriteLine("> The bleeding Greyling walks 6 m along the wall.");
            // 60 frames of 0.1 m give the 6 m walk, two seconds at 30 frames a second.
            for (int frame = 0; frame < 60; frame++)
            {
                world.Greyling.transform.position += Vector3.right * 0.1f;
                StandIn.Frame(World.FrameSeconds);
            }

            System.Console.WriteLine("> A club finishes the Greyling.");
            world.Strike(world.Greyling, new HitData.DamageTypes { m_blunt = 60f }, Skills.SkillType.Clubs);
            World.Run(3f);

            System.Console.WriteLine("> The player has 3 leather scraps and presses G to bandage.");
            world.Player.GetInventory().AddItem("$item_leatherscraps", 3);
            StandIn.Press(KeyCode.G);
            World.Run(0.5f);

            System.Console.WriteLine("> F11: diagnostics.");
            StandIn.Press(KeyCode.F11);
            StandIn.Frame(World.FrameSeconds);

            System.Console.WriteLine("> Leaving the world.");
            // Only _GameMain and its children (network, environment, HUD) are destroyed; the
            // player, Greyling, camera and boxes are separate roots and stay.
            UnityEngine.Object.Destroy(world.Root);
            StandIn.Frame(World.FrameSeconds);
            System.Console.WriteLine("> Done. The plug-in's log is in " + Path.GetFullPath("BepInEx/LogOutput.log")
                + " and its settings in " + Path.GetFullPath(World.ConfigPath) + ".");
        }
    }
}
