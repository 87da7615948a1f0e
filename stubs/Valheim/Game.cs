// Stand-in for Valheim's game classes (assembly_valheim) that the plug-in touches: characters and their
// damage path, hit data, effect lists, the world clock, the day length, the inventory, the hud message and
// the UI-focus checks, which the host sets. No game logic beyond what these members plainly do.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Object = UnityEngine.Object;

public class Character : MonoBehaviour
{
    public EffectList m_hitEffects = new EffectList();
    public EffectList m_deathEffects = new EffectList();
    private float health = 100f;
    private float maxHealth = 100f;

    public float GetHealth()
    {
        return health;
    }

    public void SetHealth(float value)
    {
        health = Mathf.Clamp(value, 0f, maxHealth);
    }

    public float GetMaxHealth()
    {
        return maxHealth;
    }

    public void SetMaxHealth(float value)
    {
        maxHealth = value;
        health = Mathf.Min(health, value);
    }

    public bool IsDead()
    {
        return health <= 0f;
    }

    // The stand-in's body centre is one metre above its feet.
    public Vector3 GetCenterPoint()
    {
        return transform.position + Vector3.up;
    }

    public float GetRadius()
    {
        return 0.5f;
    }

    public GameObject GetVisual()
    {
        for (int i = 0; i < transform.childCount; i++)
        {
            if (transform.GetChild(i).gameObject.name == "Visual")
            {
                return transform.GetChild(i).gameObject;
            }
        }
        return null;
    }

    public void Damage(HitData hit)
    {
        ApplyDamage(hit, true, true, HitData.DamageModifier.Normal);
    }

    // The patched method: takes the hit's total damage off the health, then plays the hit effects
    // (and the death effects when this hit kills).
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void ApplyDamage(HitData hit, bool showDamageText, bool triggerEffects, HitData.DamageModifier mod)
    {
        bool wasAlive = !IsDead();
        HitData.DamageTypes damage = hit.m_damage;
        float total = damage.m_damage + damage.m_blunt + damage.m_slash + damage.m_pierce + damage.m_chop + damage.m_fire + damage.m_poison;
        SetHealth(health - total);
        if (triggerEffects)
        {
            m_hitEffects.Create(hit.m_point, Quaternion.identity, transform, 1f, -1);
        }
        if (wasAlive && IsDead())
        {
            m_deathEffects.Create(transform.position, transform.rotation, transform, 1f, -1);
        }
    }
}

public class Player : Character
{
    public static Player m_localPlayer;
    private readonly Inventory inventory = new Inventory();
    private bool godMode;

    public bool InGodMode()
    {
        return godMode;
    }

    public void SetGodMode(bool enabled)
    {
        godMode = enabled;
    }

    public Inventory GetInventory()
    {
        return inventory;
    }

    /// <summary>
    /// This stub writes the message to standard output, while Valheim shows it on the HUD; the
    /// tests read the text from there.
    /// </summary>
    public void Message(MessageHud.MessageType type, string msg, int amount, object icon, bool showAll)
    {
        System.Console.WriteLine("[MessageHud " + type + "] " + msg);
    }
}

public class Inventory
{
    private readonly Dictionary<string, int> items = new Dictionary<string, int>(StringComparer.Ordinal);

    public void AddItem(string name, int amount)
    {
        items[name] = CountItems(name, -1, true) + amount;
    }

    /// <summary>
    /// The quality and world-level arguments are ignored here, so every quality counts. Valheim
    /// counts only the given quality when it is 0 or more.
    /// </summary>
    public int CountItems(string name, int quality, bool matchWorldLevel)
    {
        int count;
        return items.TryGetValue(name, out count) ? count : 0;
    }

    public void RemoveItem(string name, int amount, int itemQuality, bool matchWorldLevel)
    {
        items[name] = Math.Max(0, CountItems(name, itemQuality, matchWorldLevel) - amount);
    }
}

public class HitData
{
    public enum HitType
    {
        Undefined,
        EnemyHit,
        Fall
    }

    public enum DamageModifier
    {
        Normal
    }

    public struct DamageTypes
    {
        public float m_damage;
        public float m_blunt;
        public float m_slash;
        public float m_pierce;
        public float m_chop;
        public float m_fire;
        public float m_poison;
    }

    public DamageTypes m_damage;
    public Vector3 m_point;
    public Vector3 m_dir;
    public HitType m_hitType;
    public Skills.SkillType m_skill;
}

public class Skills
{
    public enum SkillType
    {
        None,
        Swords,
        Clubs,
        Axes,
        Bows,
        Crossbows
    }
}

public class EffectList
{
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
    }

    public EffectData[] m_effectPrefabs = new EffectData[0];

    /// <summary>
    /// The parent, scale and variant arguments are ignored in this stub. Valheim's EffectList uses
    /// them when it places the effects.
    /// </summary>
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent, float scale, int variant)
    {
        List<GameObject> created = new List<GameObject>();
        for (int i = 0; i < m_effectPrefabs.Length; i++)
        {
            EffectData data = m_effectPrefabs[i];
            if (data == null || !data.m_enabled || data.m_prefab == null)
            {
                continue;
            }
            GameObject instance = Object.Instantiate(data.m_prefab, null, false);
            instance.transform.position = basePos;
            instance.transform.rotation = baseRot;
            created.Add(instance);
        }
        return created.ToArray();
    }
}

public class Ragdoll : MonoBehaviour
{
}

public static class Utils
{
    public static string GetPrefabName(GameObject gameObject)
    {
        string name = gameObject.name;
        return name.EndsWith("(Clone)", StringComparison.Ordinal) ? name.Substring(0, name.Length - "(Clone)".Length) : name;
    }
}

// The world clock: it runs with the frames; the host may set it.
public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    private double netTime;

    public double GetTimeSeconds()
    {
        return netTime;
    }

    public void SetNetTime(double time)
    {
        netTime = time;
    }

    private void Awake()
    {
        instance = this;
    }

    private void Update()
    {
        netTime += Time.deltaTime;
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }
}

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public long m_dayLengthSec = 1200L;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }
}

public class MessageHud
{
    public enum MessageType
    {
        Center
    }
}

public class Hud : MonoBehaviour
{
    public static Hud instance;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }
}

// The UI-focus checks. The host sets what has focus or is open.
public class Chat
{
    public static Chat instance;
    public bool m_hasFocus;

    public bool HasFocus()
    {
        return m_hasFocus;
    }
}

public static class Console
{
    public static bool m_visible;

    public static bool IsVisible()
    {
        return m_visible;
    }
}

public static class TextInput
{
    public static bool m_visible;

    public static bool IsVisible()
    {
        return m_visible;
    }
}

public static class Menu
{
    public static bool m_visible;

    public static bool IsVisible()
    {
        return m_visible;
    }
}

public static class InventoryGui
{
    public static bool m_visible;

    public static bool IsVisible()
    {
        return m_visible;
    }
}
