// Stand-in for The Dead Remain (example.valheim.thedeadremain), another Valheim plug-in that leaves
// carcasses which rot in stages. Crimson Blood finds it by GUID in Chainloader.PluginInfos and binds
// DeadRemainApi by reflection: the CarcassCreated event, TryGetCarcassCenter and GetStage. The host
// reports a carcass with Report and rots it by setting the carcass's Stage, as the mod would.
using System;
using BepInEx;
using UnityEngine;

namespace TheDeadRemain
{
    [BepInPlugin("example.valheim.thedeadremain", "The Dead Remain", "1.0.0")]
    public class DeadRemainPlugin : BaseUnityPlugin
    {
    }

    public sealed class Carcass
    {
        public Vector3 Center;
        public int Stage;
    }

    public static class DeadRemainApi
    {
        public static event Action<object> CarcassCreated;

        public static bool TryGetCarcassCenter(object carcass, out Vector3 center)
        {
            Carcass known = carcass as Carcass;
            center = known != null ? known.Center : Vector3.zero;
            return known != null;
        }

        public static int GetStage(object carcass)
        {
            return ((Carcass)carcass).Stage;
        }

        /// <summary>A fresh carcass now lies at a point.</summary>
        public static Carcass Report(Vector3 center)
        {
            Carcass carcass = new Carcass { Center = center };
            if (CarcassCreated != null)
            {
                CarcassCreated(carcass);
            }
            return carcass;
        }
    }
}
