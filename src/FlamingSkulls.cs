/*
 * Builds cosmetic helmet items by cloning the game's leather helmet, replacing its worn mesh with
 * a copy of the skeleton trophy's model, and adding particle flames, a point light and, for some
 * kinds, tinted eyes. Each Kind entry drives one clone: its texts go into the item data, its torch
 * effect into AddFlames, and its fuel into a Workbench recipe registered through Jotunn's
 * ItemManager. The name of each registered clone is collected in Prefabs. On a worn skull, a
 * SkullHead component rescales and places the skull every frame from plugin settings, shrinks the
 * wearer's head bone, and resets it on destroy. Create returns with a warning if either source
 * prefab cannot be found.
 */
using System.Collections.Generic;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace MotorMod
{
    internal static class FlamingSkulls
    {
        // One per recipe.
        private class Kind
        {
            /// <summary>
            /// Prefab becomes the clone's name and its entry in Prefabs. Effect is the name passed
            /// to BikeTrail.Effect. Fuel and FuelAmount form the second recipe ingredient.
            /// </summary>
            public string Prefab, Name, Description, Effect, Fuel;
            public int FuelAmount;
            /// <summary>
            /// Glow colours the point light. When TintEyes is set it also colours the eye
            /// materials, whose emission is set to 70% of Glow.
            /// </summary>
            public Color Glow;
            public bool TintEyes;
        }

        /// <summary>
        /// Every recipe also takes one TrophySkeleton and two LeatherScraps. The Hel Skull needs
        /// one SurtlingCore, while the other two need five of their fuel and tint the eyes.
        /// </summary>
        private static readonly Kind[] Kinds = {
            new Kind { Prefab = "HelmetHelSkull", Name = "Hel Skull",
                Effect = "fx_Torch_Basic", Fuel = "SurtlingCore", FuelAmount = 1,
                Glow = new Color(1f, 0.55f, 0.2f),
                Description = "A skull to wear over your own, wrapped in the Hel Cycle's fire. Only for looks: it gives no armour." },
            new Kind { Prefab = "HelmetWraithSkull", Name = "Wraith Skull",
                Effect = "fx_Torch_Blue", Fuel = "GreydwarfEye", FuelAmount = 5,
                Glow = new Color(0.22f, 0.42f, 1f), TintEyes = true,
                Description = "A skull to wear over your own, wrapped in the Wraith Cycle's blue flames. Only for looks: it gives no armour." },
            new Kind { Prefab = "HelmetDraugrSkull", Name = "Draugr Skull",
                Effect = "fx_Torch_Green", Fuel = "Guck", FuelAmount = 5,
                Glow = new Color(0.2f, 0.9f, 0.3f), TintEyes = true,
                Description = "A skull to wear over your own, wrapped in the Draugr Cycle's green flames. Only for looks: it gives no armour." },
        };

        public static readonly List<string> Prefabs = new List<string>();

        public static void Create()
        {
            GameObject leather = PrefabManager.Instance.GetPrefab("HelmetLeather");
            GameObject trophy = PrefabManager.Instance.GetPrefab("TrophySkeleton");
            // The model child is looked up at "attach/model". A missing trophy and a missing child
            // both give null, which ends Create before any kind is built.
            Transform skeleton = trophy != null ? trophy.transform.Find("attach/model") : null;
            if (leather == null || skeleton == null) { MotorModPlugin.Log.LogWarning("Flaming skulls: the game's leather helmet or skeleton trophy is missing"); return; }
            // These are only a fallback, used when rendering a kind's own icon returns null.
            Sprite[] skullIcons = trophy.GetComponent<ItemDrop>().m_itemData.m_shared.m_icons;

            foreach (Kind k in Kinds)
            {
            // A kind whose clone comes back null is skipped entirely and never reaches Prefabs.
            GameObject skull = PrefabManager.Instance.CreateClonedPrefab(k.Prefab, leather);
            if (skull == null) continue;
            var shared = skull.GetComponent<ItemDrop>().m_itemData.m_shared;
            shared.m_name = k.Name;
            shared.m_description = k.Description;
            // From here to the movement modifier the leather helmet's stats are cleared: no
            // armour, durability, upgrades, set bonus, status effect or speed penalty. Hair and
            // beard are hidden so they do not show through the skull.
            shared.m_armor = 0f;
            shared.m_armorPerLevel = 0f;
            shared.m_maxQuality = 1;
            shared.m_weight = 1f;
            shared.m_useDurability = false;
            shared.m_helmetHideHair = ItemDrop.ItemData.HelmetHairType.Hidden;
            shared.m_helmetHideBeard = ItemDrop.ItemData.HelmetHairType.Hidden;
            shared.m_setName = "";
            shared.m_setSize = 0;
            shared.m_setStatusEffect = null;
            shared.m_equipStatusEffect = null;
            shared.m_movementModifier = 0f;

            Transform attach = skull.transform.Find("attach");
            var oldChildren = new List<GameObject>();
            // The children are gathered into a list before any are destroyed, because destroying
            // while enumerating the transform would change the collection being walked.
            foreach (Transform child in attach) oldChildren.Add(child.gameObject);
            foreach (var child in oldChildren) Object.DestroyImmediate(child);
            // With attach reset to identity, the skull's placement comes only from what SkullHead
            // sets on the holder.
            attach.localPosition = Vector3.zero;
            attach.localRotation = Quaternion.identity;

            // The name "skull" matters: SkullIcon.Render finds the model through "attach/skull".
            var holder = new GameObject("skull"); holder.transform.SetParent(attach, false);
            GameObject skullModel = Object.Instantiate(skeleton.gameObject, holder.transform, false);
            skullModel.name = "model";
            skullModel.transform.localPosition = Vector3.zero; skullModel.transform.localRotation = Quaternion.identity;
            // The trophy's colliders are removed from the copy; a single box collider is added
            // beside the holder further down.
            foreach (var col in skullModel.GetComponentsInChildren<Collider>(true)) Object.DestroyImmediate(col);

            if (k.TintEyes)
                foreach (var mr in skullModel.GetComponentsInChildren<MeshRenderer>(true))
                    if (mr.gameObject.name.StartsWith("eye"))
                    {
                        // Copying the material keeps the tint off the trophy's shared material,
                        // which the game's own trophy still uses.
                        Material m = new Material(mr.sharedMaterial); m.color = k.Glow;
                        if (m.HasProperty("_EmissionColor")) { m.EnableKeyword("_EMISSION"); m.SetColor("_EmissionColor", k.Glow * 0.7f); }
                        mr.sharedMaterial = m;
                    }

            AddFlames(holder.transform, k);

            var glow = new GameObject("glow").AddComponent<Light>();
            glow.transform.SetParent(holder.transform, false);
            glow.transform.localPosition = new Vector3(0f, 0.12f, 0.05f);
            glow.type = LightType.Point; glow.color = k.Glow; glow.range = 2.6f; glow.intensity = 0.9f; glow.shadows = LightShadows.None;

            // The collider sits under attach rather than under the holder, so SkullHead's
            // per-frame scaling does not resize it. It takes over from the colliders removed from
            // the model.
            var collider = new GameObject("collider") { layer = skull.layer };
            collider.transform.SetParent(attach, false);
            collider.AddComponent<BoxCollider>().size = new Vector3(0.24f, 0.3f, 0.3f);

            // On a skull that is not worn, SkullHead finds no VisEquipment and leaves the head and
            // wearer unset.
            holder.AddComponent<SkullHead>();

            // Rendering happens only after the flames and light exist, because Render copies the
            // whole holder. If both the render and the trophy icons fail, m_icons keeps the
            // leather helmet's icons.
            Sprite icon = SkullIcon.Render(skull, 128)
                ?? (skullIcons != null && skullIcons.Length > 0 ? skullIcons[0] : null);
            if (icon != null) shared.m_icons = new[] { icon };

            ItemManager.Instance.AddItem(new CustomItem(skull, false, new ItemConfig
            {
                Name = k.Name, Description = k.Description,
                CraftingStation = CraftingStations.Workbench,
                Requirements = new[]
                {
                    new RequirementConfig("TrophySkeleton", 1, 0, true),
                    new RequirementConfig(k.Fuel, k.FuelAmount, 0, true),
                    new RequirementConfig("LeatherScraps", 2, 0, true),
                },
                Icons = icon != null ? new[] { icon } : null,
            }));
            // A prefab is listed only after its item has been handed to ItemManager.
            Prefabs.Add(k.Prefab);
            }

            MotorModPlugin.Log.LogInfo("Flaming skulls: " + string.Join(", ", Prefabs));
        }

        // Each kind's own burst, cloned from the game's torch effect and
        // stripped of everything but its particles.
        private static void AddFlames(Transform holder, Kind k)
        {
            // When the lookup returns null, the skull keeps its light and model but gets no
            // flames.
            GameObject burstPrefab = BikeTrail.Effect(k.Effect);
            if (burstPrefab == null) { MotorModPlugin.Log.LogWarning(k.Name + ": torch effect " + k.Effect + " missing"); return; }
            // One burst lives in the head's frame, where it moves with the
            // wearer; one is left in the world so it can trail behind them.
            foreach (bool trail in new[] { false, true })
            {
                // The flag is on only for this one Instantiate. The finally block clears it even
                // if instantiation throws, so later spawns initialise their ZNetView as usual.
                ZNetView.m_forceDisableInit = true;
                GameObject burst;
                try { burst = Object.Instantiate(burstPrefab); }
                finally { ZNetView.m_forceDisableInit = false; }

                // The ParticleSystem reference is taken before stripping. The strip keeps
                // ParticleSystem components, so the reference stays valid.
                ParticleSystem ps = burst.GetComponent<ParticleSystem>();
                // Keep only the particle system and its renderer.
                foreach (Component c in burst.GetComponentsInChildren<Component>(true))
                    if (!(c is Transform) && !(c is ParticleSystem) && !(c is ParticleSystemRenderer))
                        Object.DestroyImmediate(c);
                // Child objects go too: light, sound and any secondary bursts.
                var children = new List<GameObject>();
                // Gathered into a list first for the same reason as the helmet's attach children:
                // destroying while enumerating changes the collection.
                foreach (Transform child in burst.transform) children.Add(child.gameObject);
                foreach (var child in children) Object.DestroyImmediate(child);
                burst.name = trail ? "flames_trail" : "flames";
                burst.transform.SetParent(holder, false);
                // Both bursts start at the same spot, slightly above and behind the holder's
                // origin.
                burst.transform.localPosition = new Vector3(0f, 0.06f, -0.03f);
                burst.transform.localRotation = Quaternion.identity;
                burst.transform.localScale = Vector3.one;

                if (ps != null)
                {
                    var main = ps.main;
                    // In Local space the head burst's particles move with the head. In World space
                    // the trail burst's particles stay where they were emitted as the wearer moves
                    // on.
                    main.loop = true; main.playOnAwake = true; main.simulationSpace = trail ? ParticleSystemSimulationSpace.World : ParticleSystemSimulationSpace.Local;
                    // Small and short-lived.
                    main.startSize = new ParticleSystem.MinMaxCurve(trail ? 0.2f : 0.26f, trail ? 0.34f : 0.46f);
                    // Trail particles live 0.25–0.4 s against 0.5–0.8 s for the head burst, so the
                    // trail fades sooner.
                    main.startLifetime = new ParticleSystem.MinMaxCurve(trail ? 0.25f : 0.5f, trail ? 0.4f : 0.8f);
                    main.startSpeed = new ParticleSystem.MinMaxCurve(0.15f, 0.35f);
                    // A negative gravity modifier makes the particles drift upward like flame.
                    main.gravityModifier = new ParticleSystem.MinMaxCurve(-0.35f);
                    var shape = ps.shape; shape.enabled = true; shape.shapeType = ParticleSystemShapeType.Sphere; shape.radius = 0.1f;
                    // A rate over distance of 0 makes emission purely time-based: 55 particles a
                    // second on the head and 30 on the trail, whether or not the wearer moves.
                    var emission = ps.emission; emission.enabled = true; emission.rateOverDistance = 0f; emission.rateOverTime = trail ? 30f : 55f;
                    // No inherited velocity: the world burst stays where it
                    // was dropped instead of drifting off with the wearer.
                    var inherit = ps.inheritVelocity; inherit.enabled = false;
                }
            }
        }
    }

    /// <summary>
    /// Sits on the holder of each skull. While the skull is worn, it keeps the skull sized to the
    /// wearer and the wearer's head shrunk.
    /// </summary>
    public class SkullHead : MonoBehaviour
    {
        /// <summary>
        /// m_head is the bone three levels above the holder. m_wearer is the transform of the
        /// VisEquipment found in the parents. Both stay null when the skull is not worn.
        /// </summary>
        private Transform m_head, m_wearer;

        /// <summary>
        /// The current scale of the wearer's head bone, or 1 when the skull is not worn.
        /// </summary>
        public float HeadScale { get { return m_head != null ? m_head.localScale.x : 1f; } }

        void Start()
        {
            // Returning here leaves both fields null. LateUpdate then skips the head shrink and
            // uses a wearer scale of 1, and OnDestroy changes nothing.
            VisEquipment ve = GetComponentInParent<VisEquipment>();
            if (ve == null) return;
            m_wearer = ve.transform;
            // The bone above the attach point's parent is taken as the head.
            Transform anchor = transform.parent != null ? transform.parent.parent : null;
            m_head = anchor != null ? anchor.parent : null;
            if (MotorModPlugin.Verbose)
                MotorModPlugin.Log.LogInfo("Flaming skull worn on "
                    + (anchor != null ? anchor.name : "?") + " under " + (m_head != null ? m_head.name : "?"));
        }

        void LateUpdate()
        {
            // Shrink the wearer's own head so it stays inside the skull.
            if (m_head != null)
                m_head.localScale = Vector3.one * Mathf.Clamp(MotorModPlugin.SkullHeadShrink.Value, 0.2f, 1f);
            // Undo the scale of the bones above, so the skull follows the
            // wearer's size rather than the head bone's.
            float wearer = m_wearer != null ? m_wearer.lossyScale.x : 1f;
            // The 0.001 floor keeps the division below finite if the parent bone is scaled to
            // zero.
            float parent = transform.parent != null ? Mathf.Max(0.001f, transform.parent.lossyScale.x) : 1f;
            // With wearer scale 1 and a parent of lossy scale 0.5, correction is 2: the skull doubles
            // its local scale and offset to cancel the bone.
            float correction = wearer / parent;
            // Example: with SkullScale 1.5, wearer scale 1 and parent lossy scale 0.5, the local
            // scale is 1.5 × 2 = 3. SkullScale is clamped to 0.3–3 before the correction is
            // applied.
            transform.localScale = Vector3.one * Mathf.Clamp(MotorModPlugin.SkullScale.Value, 0.3f, 3f) * correction;
            // The offsets are multiplied by the same correction, so SkullUp and SkullForward stay
            // in wearer-sized units whatever the bone's scale.
            transform.localPosition = new Vector3(0f, MotorModPlugin.SkullUp.Value, MotorModPlugin.SkullForward.Value) * correction;
            // Rotation needs no correction; tilt turns about the x axis and turn about the y axis.
            transform.localRotation = Quaternion.Euler(MotorModPlugin.SkullTilt.Value, MotorModPlugin.SkullTurn.Value, 0f);
        }

        void OnDestroy()
        {
            // Put the head back when the helmet comes off, or it stays the size
            // the skull made it.
            if (m_head != null) m_head.localScale = Vector3.one;
        }
    }
}
