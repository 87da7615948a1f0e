using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

namespace CrimsonBlood.Example
{
    /// <summary>
    /// The host's part: what BepInEx and Valheim do around the plug-in, for one scripted run or a test.
    /// </summary>
    public sealed class World
    {
        /// <summary>
        /// One simulated frame at 30 frames a second; Run and the scripted walk step time by this
        /// amount.
        /// </summary>
        public const float FrameSeconds = 1f / 30f;
        public const string ConfigPath = "BepInEx/config/" + CrimsonBloodPlugin.PluginGuid + ".cfg";

        public GameObject Root;
        public ZNet Net;
        public Camera Camera;
        public BoxCollider Ground;
        public BoxCollider Wall;
        public Player Player;
        public Character Greyling;

        /// <summary>As BepInEx's chainloader does: the plug-in on a manager GameObject, its PluginInfo registered.</summary>
        public static CrimsonBloodPlugin LoadPlugin()
        {
            GameObject manager = new GameObject("BepInEx_Manager");
            CrimsonBloodPlugin plugin = manager.AddComponent<CrimsonBloodPlugin>();
            // Keyed by the plug-in's GUID, so a lookup in Chainloader.PluginInfos finds this
            // instance; a second call replaces the entry.
            Chainloader.PluginInfos[CrimsonBloodPlugin.PluginGuid] = new PluginInfo { Instance = plugin };
            return plugin;
        }

        /// <summary>As Valheim does when a world starts: the network clock, the day length, the HUD under its
        /// screen-space canvas, a main camera, ground and a stone wall, the local player at the origin and a
        /// Greyling 3 m in front of it.</summary>
        public static World Start()
        {
            World world = new World();
            world.Root = new GameObject("_GameMain");
            world.Net = world.Root.AddComponent<ZNet>();
            world.Root.AddComponent<EnvMan>();
            GameObject gui = new GameObject("GUI");
            gui.transform.SetParent(world.Root.transform, false);
            gui.AddComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;
            GameObject hud = new GameObject("hud");
            hud.transform.SetParent(gui.transform, false);
            hud.AddComponent<Hud>();
            GameObject camera = new GameObject("Main Camera");
            // With no rotation the camera faces +z, so from 2 m behind the origin it looks past
            // the player toward the Greyling at z 3 and the wall beyond it.
            camera.transform.position = new Vector3(0f, 1.8f, -2f);
            world.Camera = camera.AddComponent<Camera>();
            // A 1 m thick box centred at y -0.5 spans y -1 to 0, so its top is the floor the
            // creatures stand on.
            world.Ground = AddBox("Terrain", new Vector3(0f, -0.5f, 0f), new Vector3(60f, 1f, 60f));
            // Centred at z 4.25 with 0.5 m depth, the wall's near face is at z 4, 1 m behind the
            // Greyling; centred at y 1.5 with 3 m height, it rises from the floor at y 0 to y 3.
            world.Wall = AddBox("StoneWall", new Vector3(0f, 1.5f, 4.25f), new Vector3(8f, 3f, 0.5f));
            world.Player = new GameObject("Player").AddComponent<Player>();
            Player.m_localPlayer = world.Player;
            world.Greyling = SpawnCreature("Greyling", new Vector3(0f, 0f, 3f));
            return world;
        }

        public static BoxCollider AddBox(string name, Vector3 position, Vector3 size)
        {
            GameObject box = new GameObject(name);
            box.transform.position = position;
            BoxCollider collider = box.AddComponent<BoxCollider>();
            collider.size = size;
            return collider;
        }

        /// <summary>A creature with a skinned body ("Visual": a sphere around its centre over three bones),
        /// a blood hit effect, a non-blood hit effect, and death effects with a ragdoll.</summary>
        public static Character SpawnCreature(string name, Vector3 position)
        {
            Character creature = new GameObject(name).AddComponent<Character>();
            creature.transform.position = position;
            creature.SetMaxHealth(40f);
            GameObject visual = new GameObject("Visual");
            visual.transform.SetParent(creature.transform, false);
            // Offsets are local to each parent, so the bones sit 0.7 m (hips), 1.1 m (spine) and
            // 1.4 m (head) above the creature's origin.
            Transform hips = AddBone("Hips", visual.transform, new Vector3(0f, 0.7f, 0f));
            Transform spine = AddBone("Spine", hips, new Vector3(0f, 0.4f, 0f));
            Transform head = AddBone("Head", spine, new Vector3(0f, 0.3f, 0f));
            SkinnedMeshRenderer skin = visual.AddComponent<SkinnedMeshRenderer>();
            // The sphere's centre is 1 m up with radius 0.4, so the body spans 0.6 to 1.4 m, the
            // span the bones cover.
            skin.sharedMesh = Sphere(new Vector3(0f, 1f, 0f), 0.4f);
            skin.bones = new Transform[] { hips, spine, head };
            skin.rootBone = hips;
            GameObject bloodHit = Prefab("vfx_blood_hit");
            bloodHit.AddComponent<MeshRenderer>();
            // For "Greyling" the names become "Greyling_ragdoll" and "vfx_greyling_death"; only
            // these and the blood hit get renderers, while the thud prefab has none.
            GameObject ragdoll = Prefab(name + "_ragdoll");
            ragdoll.AddComponent<Ragdoll>();
            ragdoll.AddComponent<SkinnedMeshRenderer>();
            GameObject death = Prefab("vfx_" + name.ToLowerInvariant() + "_death");
            death.AddComponent<MeshRenderer>();
            // The blood hit comes first in the hit list, ahead of the sound-only thud.
            creature.m_hitEffects.m_effectPrefabs = new EffectList.EffectData[] { Effect(bloodHit), Effect(Prefab("sfx_hit_thud")) };
            creature.m_deathEffects.m_effectPrefabs = new EffectList.EffectData[] { Effect(ragdoll), Effect(death) };
            return creature;
        }

        /// <summary>A hit as the game makes it: on the target's side facing its attacker, pointing away from it.</summary>
        public HitData Strike(Character target, HitData.DamageTypes damage, Skills.SkillType skill = Skills.SkillType.None,
            HitData.HitType hitType = HitData.HitType.Undefined)
        {
            // The Greyling is the attacker only when the player is hit; any other target is struck
            // by the player.
            Character attacker = target == Player ? Greyling : Player;
            Vector3 direction = target.transform.position - attacker.transform.position;
            direction.y = 0f;
            // The direction is flattened to the ground plane; when attacker and target stand
            // within 1 cm horizontally (squared length 0.0001), +z is used instead of normalizing
            // a near-zero vector.
            direction = direction.sqrMagnitude > 0.0001f ? direction.normalized : Vector3.forward;
            HitData hit = new HitData();
            hit.m_damage = damage;
            // 0.4 m from the target's centre back toward the attacker: for the player striking the
            // Greyling at z 3, direction is +z and the point lies 0.4 m short of its centre along
            // z.
            hit.m_point = target.GetCenterPoint() - direction * 0.4f;
            hit.m_dir = direction;
            hit.m_hitType = hitType;
            hit.m_skill = skill;
            // The target processes the hit before it is returned, so the caller sees the HitData
            // as Damage left it.
            target.Damage(hit);
            return hit;
        }

        public static void Run(float seconds)
        {
            // Counts 1/30 s steps while the float sum stays below seconds, so 0.5 s gives about 15
            // frames; zero or negative seconds run none.
            for (float elapsed = 0f; elapsed < seconds; elapsed += FrameSeconds)
            {
                StandIn.Frame(FrameSeconds);
            }
        }

        /// <summary>Edits one setting in the plug-in's config file, as a user does before starting the game.</summary>
        public static void SetSetting(string section, string key, string value)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
            File.AppendAllText(ConfigPath, "\n[" + section + "]\n" + key + " = " + value + "\n");
        }

        /// <summary>The placeholder blood pack: two splashes, two static decals, one 4x4 sprite sheet, one
        /// screen-blood prefab, the pack shader and the catalog that lists them.</summary>
        public static Dictionary<string, string> PlaceholderPack()
        {
            return new Dictionary<string, string>
            {
                ["TextAsset/catalog"] = "# kind name key=value ...\n"
                    + "splash MBF_Splash_Burst duration=1.2\n"
                    + "splash MBF_Splash_Spray duration=1.5\n"
                    + "decalstatic MBF_BP_Decal_01\n"
                    + "decalstatic MBF_BP_Decal_02\n"
                    + "decalsheet MBF_Pool_Sheet tilesX=4 tilesY=4 lifetime=2\n"
                    + "screen MBF_Screen_Blood_01\n",
                ["GameObject/MBF_Splash_Burst"] = "ParticleSystem\nParticleSystemRenderer",
                ["GameObject/MBF_Splash_Spray"] = "ParticleSystem\nParticleSystemRenderer",
                ["Material/BP_Decal_01"] = string.Empty,
                ["Material/BP_Decal_02"] = string.Empty,
                ["Material/Pool_Sheet"] = string.Empty,
                ["GameObject/MBF_Screen_Blood_01"] = "RectTransform\nCanvasGroup\nGraphic",
                ["Shader/BloodFX_PBR"] = string.Empty
            };
        }

        public static void WriteBundle(string path, Dictionary<string, string> entries)
        {
            // ZipFile.Open in Create mode fails on an existing file, so any old bundle is removed
            // first.
            File.Delete(path);
            using (ZipArchive archive = ZipFile.Open(path, ZipArchiveMode.Create))
            {
                foreach (KeyValuePair<string, string> entry in entries)
                {
                    // Disposing the writer flushes and closes this entry before the next one is
                    // created.
                    using (StreamWriter writer = new StreamWriter(archive.CreateEntry(entry.Key).Open()))
                    {
                        writer.Write(entry.Value);
                    }
                }
            }
        }

        private static Transform AddBone(string name, Transform parent, Vector3 localPosition)
        {
            Transform bone = new GameObject(name).transform;
            // worldPositionStays is false and localPosition is set afterwards, so each offset is
            // relative to the parent bone.
            bone.SetParent(parent, false);
            bone.localPosition = localPosition;
            return bone;
        }

        private static EffectList.EffectData Effect(GameObject prefab)
        {
            return new EffectList.EffectData { m_prefab = prefab, m_enabled = true };
        }

        // Prefabs live under an inactive root, as assets do: never hit, never updated.
        private static GameObject Prefab(string name)
        {
            // Each call makes its own inactive _Prefabs root, so two spawns give separate roots.
            GameObject prefabs = new GameObject("_Prefabs");
            prefabs.SetActive(false);
            GameObject prefab = new GameObject(name);
            prefab.transform.SetParent(prefabs.transform, false);
            return prefab;
        }

        private static Mesh Sphere(Vector3 centre, float radius)
        {
            // 8 rings by 12 segments: (8+1)×(12+1) = 117 vertices, with the seam column and pole
            // rows repeated so every grid cell has its own corners, and 8×12×2 = 192 triangles.
            const int Rings = 8;
            const int Segments = 12;
            List<Vector3> vertices = new List<Vector3>();
            List<Vector3> normals = new List<Vector3>();
            List<int> triangles = new List<int>();
            for (int ring = 0; ring <= Rings; ring++)
            {
                float polar = ring * 180f / Rings;
                for (int segment = 0; segment <= Segments; segment++)
                {
                    // Tilting up by the polar angle about x, then turning by the segment angle
                    // about y, gives a unit normal; ring 0 is the top pole (0°) and ring 8 the
                    // bottom (180°).
                    Vector3 normal = Quaternion.Euler(0f, segment * 360f / Segments, 0f) * (Quaternion.Euler(polar, 0f, 0f) * Vector3.up);
                    vertices.Add(centre + normal * radius);
                    normals.Add(normal);
                }
            }
            for (int ring = 0; ring < Rings; ring++)
            {
                for (int segment = 0; segment < Segments; segment++)
                {
                    // a is this ring's vertex and b the one below it in the next ring; each cell
                    // becomes triangles (a, b, a+1) and (a+1, b, b+1). For ring 0, segment 0 that
                    // gives a 0 and b 13.
                    int a = ring * (Segments + 1) + segment;
                    int b = a + Segments + 1;
                    triangles.AddRange(new int[] { a, b, a + 1, a + 1, b, b + 1 });
                }
            }
            Mesh mesh = new Mesh();
            mesh.name = "GreylingBody";
            mesh.SetVertices(vertices);
            mesh.SetNormals(normals);
            mesh.SetTriangles(triangles, 0);
            return mesh;
        }
    }
}
