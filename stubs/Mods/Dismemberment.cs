// Stand-in for Dismemberment (example.valheim.dismemberment), another Valheim plug-in that cuts its own
// wounds into creatures. Crimson Blood finds it by GUID in Chainloader.PluginInfos and binds
// DismembermentApi.OwnsWoundsFor by reflection. The rule here is the one Crimson Blood's bridge assumes
// of it: Dismemberment owns the wounds of cutting hits (slash or chop).
using BepInEx;

namespace Dismemberment
{
    [BepInPlugin("example.valheim.dismemberment", "Dismemberment", "1.0.0")]
    public class DismembermentPlugin : BaseUnityPlugin
    {
    }

    public static class DismembermentApi
    {
        public static bool OwnsWoundsFor(Character target, HitData hit)
        {
            return hit.m_damage.m_slash > 0f || hit.m_damage.m_chop > 0f;
        }
    }
}
