// Stand-in for the game's own content (see README.md): only the prefabs and items the plug-in asks for by name, as blank prefabs.
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

// Blank objects carrying the components the code reads (ItemDrop with its shared name, WearNTear, Container, Floating,
// ParticleSystem parts under the paths the code names, Character for a creature); built once, never awake.
// ZNetScene.Awake registers them and ObjectDB.Awake lists the items.
public static class Vanilla
{
    private static readonly object s_lock = new object();
    private static bool s_built;
    private static readonly List<GameObject> s_net = new List<GameObject>();
    private static readonly List<GameObject> s_nonNet = new List<GameObject>();
    private static readonly List<GameObject> s_items = new List<GameObject>();
    private static readonly Dictionary<string, GameObject> s_byName = new Dictionary<string, GameObject>();

    // Prefabs with a ZNetView (ZNetScene.m_prefabs), including the items.
    public static IReadOnlyList<GameObject> NetPrefabs { get { Build(); return s_net; } }

    // Prefabs without one (ZNetScene.m_nonNetViewPrefabs): local effects and the piece table.
    public static IReadOnlyList<GameObject> NonNetPrefabs { get { Build(); return s_nonNet; } }

    // The item prefabs (ObjectDB.m_items).
    public static IReadOnlyList<GameObject> Items { get { Build(); return s_items; } }

    private static void Build()
    {
        lock (s_lock)
        {
            // Built again when the engine's objects were all destroyed (EngineLoop.Reset).
            if (s_built && s_net.Count > 0 && s_net[0] != null) return;
            s_built = true;
            s_net.Clear();
            s_nonNet.Clear();
            s_items.Clear();
            s_byName.Clear();
            BuildItems();
            BuildEffects();
            BuildPieces();
            BuildCreatures();
        }
    }

    // ---- items ----

    private static void BuildItems()
    {
        Material("Wood", 50, 2f, new Color(0.55f, 0.4f, 0.25f));
        Material("Stone", 50, 2f, new Color(0.5f, 0.5f, 0.5f));
        Material("Coal", 50, 2f, new Color(0.1f, 0.1f, 0.1f));
        Material("Iron", 30, 1f, new Color(0.45f, 0.45f, 0.5f));
        Material("Silver", 30, 1f, new Color(0.85f, 0.85f, 0.9f));
        Material("Chain", 50, 1f, new Color(0.35f, 0.35f, 0.4f));
        Material("BoneFragments", 50, 0.5f, new Color(0.9f, 0.88f, 0.8f));
        Material("SurtlingCore", 20, 1f, new Color(1f, 0.45f, 0.1f));
        Material("GreydwarfEye", 50, 0.2f, new Color(0.9f, 0.9f, 0.2f));
        Material("Guck", 50, 1f, new Color(0.3f, 0.6f, 0.2f));
        Material("LeatherScraps", 50, 0.5f, new Color(0.5f, 0.35f, 0.2f));

        Trophy("TrophySkeleton", "$item_trophy_skeleton", new Color(0.9f, 0.9f, 0.85f));
        Trophy("TrophyWraith", "$item_trophy_wraith", new Color(0.6f, 0.7f, 0.9f));
        Trophy("TrophyDraugr", "$item_trophy_draugr", new Color(0.5f, 0.65f, 0.5f));

        // The leather helmet: what the flaming skulls are cloned from; its model hangs under "attach".
        GameObject helmet = Item("HelmetLeather", "$item_helmet_leather", ItemDrop.ItemData.ItemType.Helmet, 1, 1f, new Color(0.5f, 0.35f, 0.2f));
        Renderer(Part(helmet, "attach/model"), new Color(0.5f, 0.35f, 0.2f));
        ItemDrop.ItemData.SharedData leather = helmet.GetComponent<ItemDrop>().m_itemData.m_shared;
        leather.m_armor = 2f;
        leather.m_armorPerLevel = 2f;
        leather.m_maxQuality = 4;
        leather.m_useDurability = true;
        leather.m_setName = "leather";
        leather.m_setSize = 3;
        leather.m_movementModifier = 0f;
        leather.m_helmetHideHair = ItemDrop.ItemData.HelmetHairType.Default;
        leather.m_description = "$item_helmet_leather_description";
        Done(helmet, true, item: true);

        // The hammer: a tool carrying the piece table the modding library adds pieces to.
        GameObject tableGo = Prefab("_HammerPieceTable");
        PieceTable table = tableGo.AddComponent<PieceTable>();
        Done(tableGo, false);
        GameObject hammer = Item("Hammer", "$item_hammer", ItemDrop.ItemData.ItemType.Tool, 1, 2f, new Color(0.6f, 0.5f, 0.4f));
        ItemDrop.ItemData.SharedData tool = hammer.GetComponent<ItemDrop>().m_itemData.m_shared;
        tool.m_buildPieces = table;
        tool.m_useDurability = true;
        Renderer(Part(hammer, "attach/model"), new Color(0.6f, 0.5f, 0.4f));
        Done(hammer, true, item: true);
    }

    private static void Material(string name, int stack, float weight, Color colour)
    {
        GameObject go = Item(name, "$item_" + name.ToLowerInvariant(), ItemDrop.ItemData.ItemType.Material, stack, weight, colour);
        Done(go, true, item: true);
    }

    private static void Trophy(string name, string sharedName, Color colour)
    {
        GameObject go = Item(name, sharedName, ItemDrop.ItemData.ItemType.Trophy, 20, 2f, colour);
        GameObject model = Part(go, "attach/model");
        Renderer(Part(model, "skull"), colour);
        Renderer(Part(model, "eye_left"), new Color(0.1f, 0.1f, 0.1f));
        Renderer(Part(model, "eye_right"), new Color(0.1f, 0.1f, 0.1f));
        BoxCollider box = model.AddComponent<BoxCollider>();
        box.size = new Vector3(0.25f, 0.3f, 0.3f);
        Done(go, true, item: true);
    }

    private static GameObject Item(string name, string sharedName, ItemDrop.ItemData.ItemType type, int stack, float weight, Color colour)
    {
        GameObject go = Prefab(name);
        go.layer = Layer("item");
        ZNetView view = go.AddComponent<ZNetView>();
        view.m_persistent = true;
        Rigidbody body = go.AddComponent<Rigidbody>();
        body.mass = Mathf.Max(0.1f, weight);
        BoxCollider box = go.AddComponent<BoxCollider>();
        box.size = new Vector3(0.3f, 0.3f, 0.3f);
        box.center = new Vector3(0f, 0.15f, 0f);
        ItemDrop drop = go.AddComponent<ItemDrop>();
        ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
        shared.m_name = sharedName;
        shared.m_description = sharedName + "_description";
        shared.m_itemType = type;
        shared.m_maxStackSize = stack;
        shared.m_weight = weight;
        shared.m_icons = new[] { Icon(name, colour) };
        return go;
    }

    // ---- effects ----

    private static void BuildEffects()
    {
        GameObject sparks = Prefab("vfx_HitSparks");
        Particles(sparks, new Color(1f, 0.7f, 0.3f), 0f, 0.4f, 0.08f, burst: 30);
        Timed(sparks, 5f);
        Done(sparks, false);

        Sound("sfx_metalbars_hit", 0.6f, 5f);
        Sound("sfx_metalbars_break", 1.5f, 5f);
        Sound("sfx_bombdynamite_explosion", 3f, 5f);

        // The damaged ship's smoke (BikeCondition copies the first particle system below the root).
        GameObject damaged = Prefab("vfx_Damaged_Karve");
        Particles(Part(damaged, "smoke"), new Color(0.3f, 0.3f, 0.3f, 0.6f), 10f, 3f, 1.2f);
        Particles(Part(damaged, "splinters"), new Color(0.45f, 0.32f, 0.2f), 0f, 1f, 0.1f, burst: 12);
        Timed(damaged, 5f);
        Done(damaged, false);

        GameObject blast = Prefab("fx_dynamite_explosion");
        blast.AddComponent<ZNetView>();
        Particles(blast, new Color(1f, 0.55f, 0.15f), 0f, 0.8f, 2f, burst: 40);
        Particles(Part(blast, "smoke"), new Color(0.2f, 0.2f, 0.2f, 0.7f), 0f, 3f, 3f, burst: 20);
        Light(Part(blast, "Point light"), new Color(1f, 0.6f, 0.2f), 8f, 12f);
        Timed(blast, 10f);
        Done(blast, true);

        Torch("fx_Torch_Basic", new Color(1f, 0.6f, 0.2f), null);
        Torch("fx_Torch_Blue", new Color(0.3f, 0.5f, 1f), new Vector2(0.5f, 1f));
        Torch("fx_Torch_Green", new Color(0.3f, 1f, 0.4f), new Vector2(0.4f, 1f));

        // Water hits: the root itself is the particle system for the small one, a child named "GameObject" for the big.
        GameObject hit = Prefab("fx_float_hitwater");
        Particles(hit, new Color(0.85f, 0.92f, 1f, 0.8f), 0f, 0.8f, 0.15f, burst: 15);
        Timed(hit, 5f);
        Done(hit, false);

        GameObject impact = Prefab("fx_WaterImpact_Big");
        Particles(Part(impact, "GameObject"), new Color(0.9f, 0.95f, 1f, 0.7f), 0f, 1.2f, 0.5f, burst: 30);
        Particles(Part(impact, "splash"), new Color(0.9f, 0.95f, 1f, 0.5f), 0f, 0.6f, 0.3f, burst: 10);
        Timed(impact, 5f);
        Done(impact, false);

        // The Karve: a boat whose surface effects the bike's wake copies.
        GameObject karve = Prefab("Karve");
        karve.layer = Layer("vehicle");
        karve.AddComponent<ZNetView>().m_persistent = true;
        karve.AddComponent<Rigidbody>().mass = 200f;
        karve.AddComponent<Floating>().m_waterLevelOffset = 0.5f;
        BoxCollider hull = karve.AddComponent<BoxCollider>();
        hull.size = new Vector3(2.5f, 1f, 8f);
        hull.center = new Vector3(0f, 0.5f, 0f);
        ParticleSystem trail = Particles(Part(karve, "SurfaceEffects/SpeedWake/Trail"), new Color(0.95f, 0.97f, 1f, 0.7f), 0f, 2f, 0.6f);
        ParticleSystem.EmissionModule trailEmission = trail.emission;
        trailEmission.rateOverDistance = 2f;
        Particles(Part(karve, "SurfaceEffects/SpeedWake/aft_particles"), new Color(0.9f, 0.95f, 1f, 0.6f), 8f, 1f, 0.4f);
        ParticleSystem surface = Particles(Part(karve, "SurfaceEffects/WaterSurface/vfx_water_surface"), new Color(0.8f, 0.9f, 1f, 0.5f), 3f, 1.5f, 0.8f);
        ParticleSystem.ShapeModule shape = surface.shape;
        shape.enabled = true;
        shape.shapeType = ParticleSystemShapeType.Sphere;
        shape.radius = 2f;
        Done(karve, true);
    }

    private static void Torch(string name, Color colour, Vector2? custom2)
    {
        GameObject go = Prefab(name);
        ParticleSystem ps = Particles(go, colour, 20f, 0.6f, 0.3f);
        ParticleSystem.ColorOverLifetimeModule lifetime = ps.colorOverLifetime;
        lifetime.enabled = true;
        lifetime.color = new ParticleSystem.MinMaxGradient(colour, new Color(colour.r, colour.g, colour.b, 0f));
        ParticleSystem.CustomDataModule data = ps.customData;
        data.enabled = true;
        data.SetMode(ParticleSystemCustomData.Custom1, ParticleSystemCustomDataMode.Color);
        data.SetColor(ParticleSystemCustomData.Custom1, colour * 1.5f);
        if (custom2.HasValue)
        {
            data.SetMode(ParticleSystemCustomData.Custom2, ParticleSystemCustomDataMode.Vector);
            data.SetVectorComponentCount(ParticleSystemCustomData.Custom2, 2);
            data.SetVector(ParticleSystemCustomData.Custom2, 0, custom2.Value.x);
            data.SetVector(ParticleSystemCustomData.Custom2, 1, custom2.Value.y);
        }
        Particles(Part(go, "sparks"), colour, 5f, 0.8f, 0.05f);
        Light(Part(go, "Point light"), colour, 1.2f, 4f);
        Done(go, false);
    }

    private static void Sound(string name, float seconds, float timeout)
    {
        GameObject go = Prefab(name);
        AudioSource source = go.AddComponent<AudioSource>();
        // The clip is silence of the given length, at 44100 samples a second (1.5 s gives 66150
        // samples, and never fewer than 1), where the game's effect plays a recorded sound.
        source.clip = AudioClip.Create(name, Mathf.Max(1, Mathf.RoundToInt(seconds * 44100f)), 1, 44100, false);
        source.playOnAwake = true;
        source.spatialBlend = 1f;
        Timed(go, timeout);
        Done(go, false);
    }

    // ---- pieces ----

    private static void BuildPieces()
    {
        GameObject sparks = s_byName["vfx_HitSparks"];

        GameObject grate = Building("iron_grate", "$piece_irongrate", WearNTear.MaterialType.Iron, 1000f, new Vector3(2f, 2f, 0.2f),
            Req("Iron", 2));
        WearNTear iron = grate.GetComponent<WearNTear>();
        iron.m_hitNoise = 40f;
        iron.m_destroyNoise = 60f;
        iron.m_hitEffect = Effects(sparks, s_byName["sfx_metalbars_hit"]);
        iron.m_destroyedEffect = Effects(sparks, s_byName["sfx_metalbars_break"]);
        Done(grate, true);

        GameObject wall = Building("woodwall", "$piece_woodwall", WearNTear.MaterialType.Wood, 400f, new Vector3(2f, 2f, 0.25f), Req("Wood", 2));
        Done(wall, true);

        GameObject chest = Building("piece_chest_wood", "$piece_chestwood", WearNTear.MaterialType.Wood, 200f, new Vector3(1.5f, 0.8f, 0.8f),
            Req("Wood", 10));
        Container box = chest.AddComponent<Container>();
        box.m_name = "$piece_chestwood";
        box.m_width = 5;
        box.m_height = 2;
        box.m_bkg = Icon("chest_bkg", new Color(0.3f, 0.2f, 0.1f));
        Done(chest, true);

        GameObject bench = Building("piece_workbench", "$piece_workbench", WearNTear.MaterialType.Wood, 400f, new Vector3(2f, 1f, 1f), Req("Wood", 10));
        bench.AddComponent<CraftingStation>().m_name = "$piece_workbench";
        Done(bench, true);

        GameObject forge = Building("forge", "$piece_forge", WearNTear.MaterialType.Stone, 1000f, new Vector3(2f, 1.5f, 1.5f),
            Req("Stone", 4), Req("Coal", 4), Req("Wood", 10));
        forge.AddComponent<CraftingStation>().m_name = "$piece_forge";
        Done(forge, true);

        // The campfire: its flames (the child "flames (1)") are what the bike's fire trail copies.
        GameObject fire = Building("fire_pit", "$piece_firepit", WearNTear.MaterialType.Stone, 100f, new Vector3(1.5f, 0.4f, 1.5f),
            Req("Stone", 5), Req("Wood", 2));
        fire.AddComponent<Fireplace>();
        GameObject enabled = Part(fire, "_enabled_high");
        Particles(Part(enabled, "flames"), new Color(1f, 0.5f, 0.1f), 12f, 0.8f, 0.5f);
        Particles(Part(enabled, "flames (1)"), new Color(1f, 0.65f, 0.2f), 16f, 0.7f, 0.35f);
        Particles(Part(enabled, "sparks"), new Color(1f, 0.8f, 0.4f), 4f, 1.5f, 0.04f);
        Light(Part(enabled, "Point light"), new Color(1f, 0.6f, 0.25f), 1.5f, 8f);
        Part(fire, "SmokeSpawner").AddComponent<SmokeSpawner>();
        Done(fire, true);

        // The cargo crate a sunk ship leaves: a floating loot container that goes away once emptied.
        GameObject crate = Prefab("CargoCrate");
        crate.layer = Layer("item");
        crate.AddComponent<ZNetView>().m_persistent = true;
        crate.AddComponent<Rigidbody>().mass = 20f;
        crate.AddComponent<Floating>().m_waterLevelOffset = 0.3f;
        Container cargo = crate.AddComponent<Container>();
        cargo.m_name = "$ship_cargo";
        cargo.m_width = 4;
        cargo.m_height = 2;
        cargo.m_autoDestroyEmpty = true;
        cargo.m_privacy = Container.PrivacySetting.Public;
        crate.AddComponent<LODGroup>();
        Renderer(Part(crate, "crate"), new Color(0.45f, 0.33f, 0.2f));
        BoxCollider crateBox = Part(crate, "collider").AddComponent<BoxCollider>();
        crateBox.size = new Vector3(0.8f, 0.6f, 0.8f);
        crateBox.center = new Vector3(0f, 0.3f, 0f);
        Done(crate, true);
    }

    private static GameObject Building(string name, string pieceName, WearNTear.MaterialType material, float health, Vector3 size,
        params Piece.Requirement[] resources)
    {
        GameObject go = Prefab(name);
        go.layer = Layer("piece");
        go.AddComponent<ZNetView>().m_persistent = true;
        Piece piece = go.AddComponent<Piece>();
        piece.m_name = pieceName;
        piece.m_description = pieceName + "_description";
        piece.m_icon = Icon(name, new Color(0.5f, 0.5f, 0.5f));
        piece.m_resources = resources;
        BoxCollider box = go.AddComponent<BoxCollider>();
        box.size = size;
        box.center = new Vector3(0f, size.y / 2f, 0f);
        WearNTear wear = go.AddComponent<WearNTear>();
        wear.m_health = health;
        wear.m_materialType = material;
        wear.m_new = Part(go, "new");
        wear.m_worn = Part(go, "worn");
        wear.m_broken = Part(go, "broken");
        Renderer(wear.m_new, new Color(0.6f, 0.6f, 0.6f));
        Renderer(wear.m_worn, new Color(0.45f, 0.45f, 0.45f));
        Renderer(wear.m_broken, new Color(0.3f, 0.3f, 0.3f));
        wear.m_worn.SetActive(false);
        wear.m_broken.SetActive(false);
        return go;
    }

    private static Piece.Requirement Req(string item, int amount) => new Piece.Requirement
    {
        m_resItem = s_byName[item].GetComponent<ItemDrop>(),
        m_amount = amount,
        m_amountPerLevel = 0,
        m_recover = true
    };

    private static EffectList Effects(params GameObject[] prefabs)
    {
        var list = new List<EffectList.EffectData>();
        foreach (GameObject p in prefabs) list.Add(new EffectList.EffectData { m_prefab = p });
        return new EffectList { m_effectPrefabs = list.ToArray() };
    }

    // ---- creatures ----

    private static void BuildCreatures()
    {
        Creature<Character>("Boar", "$enemy_boar", 10f, 0.5f);
    }

    private static void Creature<T>(string name, string displayName, float health, float radius) where T : Character
    {
        GameObject go = Prefab(name);
        go.layer = Layer("character");
        go.AddComponent<ZNetView>();
        Rigidbody body = go.AddComponent<Rigidbody>();
        body.mass = 50f;
        body.constraints = RigidbodyConstraints.FreezeRotation;
        CapsuleCollider capsule = go.AddComponent<CapsuleCollider>();
        capsule.radius = radius;
        capsule.height = 1f;
        capsule.center = new Vector3(0f, 0.5f, 0f);
        T character = go.AddComponent<T>();
        character.m_name = displayName;
        character.m_health = health;
        // The creature gets a bare BaseAI, where the game's boar uses the MonsterAI subclass.
        go.AddComponent<BaseAI>();
        Renderer(Part(go, "Visual"), new Color(0.4f, 0.3f, 0.25f));
        Done(go, true);
    }

    // ---- building blocks ----

    // A new prefab root, inactive while it is put together so nothing on it wakes.
    private static GameObject Prefab(string name)
    {
        var go = new GameObject(name);
        go.SetActive(false);
        return go;
    }

    private static void Done(GameObject go, bool net, bool item = false)
    {
        Object.MarkAsPrefab(go);
        go.SetActive(true);
        (net ? s_net : s_nonNet).Add(go);
        if (item) s_items.Add(go);
        s_byName[go.name] = go;
    }

    // The part at a '/' path below the root, made as needed.
    private static GameObject Part(GameObject root, string path)
    {
        Transform t = root.transform;
        foreach (string name in path.Split('/'))
        {
            Transform next = t.Find(name);
            if (next == null)
            {
                var child = new GameObject(name);
                child.layer = root.layer;
                child.transform.SetParent(t, false);
                next = child.transform;
            }
            t = next;
        }
        return t.gameObject;
    }

    private static ParticleSystem Particles(GameObject go, Color colour, float rate, float lifetime, float size, int burst = 0)
    {
        ParticleSystem ps = go.AddComponent<ParticleSystem>();
        ParticleSystem.MainModule main = ps.main;
        main.startColor = colour;
        main.startLifetime = lifetime;
        main.startSize = size;
        main.startSpeed = 1f;
        main.loop = burst == 0;
        main.playOnAwake = true;
        ParticleSystem.EmissionModule emission = ps.emission;
        emission.enabled = true;
        emission.rateOverTime = rate;
        if (burst > 0) emission.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)burst) });
        ParticleSystemRenderer r = go.GetComponent<ParticleSystemRenderer>();
        if (r != null) r.sharedMaterial = NewMaterial(go.name, colour);
        return ps;
    }

    private static void Light(GameObject go, Color colour, float intensity, float range)
    {
        Light light = go.AddComponent<Light>();
        light.type = LightType.Point;
        light.color = colour;
        light.intensity = intensity;
        light.range = range;
        light.shadows = LightShadows.None;
    }

    private static void Renderer(GameObject go, Color colour)
    {
        go.AddComponent<MeshFilter>();
        go.AddComponent<MeshRenderer>().sharedMaterial = NewMaterial(go.name, colour);
    }

    private static Material NewMaterial(string name, Color colour)
    {
        var m = new Material(Shader.Find("Standard")) { name = name };
        m.SetColor("_Color", colour);
        m.SetFloat("_Glossiness", 0.5f);
        return m;
    }

    private static void Timed(GameObject go, float seconds) => go.AddComponent<TimedDestruction>().m_timeout = seconds;

    // A blank icon of one colour.
    private static Sprite Icon(string name, Color colour)
    {
        var tex = new Texture2D(8, 8) { name = name };
        var pixels = new Color[64];
        for (int i = 0; i < pixels.Length; i++) pixels[i] = colour;
        tex.SetPixels(pixels);
        tex.Apply();
        Sprite sprite = Sprite.Create(tex, new Rect(0f, 0f, 8f, 8f), new Vector2(0.5f, 0.5f));
        sprite.name = name;
        return sprite;
    }

    private static int Layer(string name)
    {
        int layer = LayerMask.NameToLayer(name);
        return layer < 0 ? 0 : layer;
    }
}
