/*
 * Turns a bundle model into a working bike prefab by reusing or adding each needed component and
 * setting its fields. It wires named child transforms into the controller and loads the engine
 * clips by asset name. If a saddlebag model is given, the bags become a child container whose root
 * override is the bike's ZNetView. BagSize and BagBounds are measured from the saddlebag model the
 * first time a measurement gives a nonzero size, then shared. A static cache of mesh vertices in
 * bike-local space, built on the first query for each prefab name, serves HalfWidthAt and
 * PointsInside.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace MotorMod;

/// <summary>
/// Everything the bike prefab needs to actually work: physics, networking, the controller, the buildable
/// piece, wear, health, fuel, saddlebags, trail, wake and engine audio.
/// </summary>
internal static class BikePrefabSetup
{
    /// <summary>
    /// While this stays zero, AddSaddlebags measures again; a model with no meshes measures as
    /// zero, so it is measured again on the next call.
    /// </summary>
    public static Vector3 BagSize;
    public static Bounds BagBounds;

    public static void Configure(GameObject prefab, AssetBundle bundle, BikeDefinition def, GameObject? saddlebag, Sprite? icon)
    {
        int vehicle = LayerMask.NameToLayer("vehicle");
        // Falls back to the "piece" layer when no "vehicle" layer exists.
        if (vehicle < 0) vehicle = LayerMask.NameToLayer("piece");

        // Every descendant, inactive ones included, moves to that layer.
        foreach (Transform t in prefab.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = vehicle;

        if (def.Scale.Value != 1f)
        {
            prefab.transform.localScale = Vector3.one * def.Scale.Value;
        }

        Rigidbody body = prefab.GetComponent<Rigidbody>() ?? prefab.AddComponent<Rigidbody>();
        body.mass = 320f;
        body.linearDamping = 0.05f;
        body.angularDamping = 5f;
        body.interpolation = RigidbodyInterpolation.Interpolate;
        body.collisionDetectionMode = CollisionDetectionMode.Continuous;
        // Physics cannot rotate the body, so collisions never tip or spin it, and any rotation
        // must come from code.
        body.constraints = RigidbodyConstraints.FreezeRotation;

        ZNetView nview = prefab.GetComponent<ZNetView>() ?? prefab.AddComponent<ZNetView>();
        nview.m_persistent = true;
        nview.m_distant = false;
        nview.m_type = ZDO.ObjectType.Default;

        ZSyncTransform sync = prefab.GetComponent<ZSyncTransform>() ?? prefab.AddComponent<ZSyncTransform>();
        sync.m_syncPosition = true;
        sync.m_syncRotation = true;
        sync.m_syncBodyVelocity = true;

        MotorcycleController bike = prefab.GetComponent<MotorcycleController>() ?? prefab.AddComponent<MotorcycleController>();
        // FindDeep searches inactive children too. A missing part stays null and shows as MISSING
        // in the summary log.
        bike.m_attachPoint = FindDeep(prefab.transform, "SeatAttach");
        // Transform.Find only looks one level down by this name, unlike FindDeep.
        bike.m_visual = prefab.transform.Find("Visual");
        bike.m_wheelFront = FindDeep(prefab.transform, "WheelFront");
        bike.m_wheelRear = FindDeep(prefab.transform, "WheelRear");
        bike.m_gripLeft = FindDeep(prefab.transform, "GripLeft");
        bike.m_gripRight = FindDeep(prefab.transform, "GripRight");
        bike.m_headlight = FindDeep(prefab.transform, "Headlight");
        bike.m_hoverText = def.DisplayName;
        bike.m_definition = def;

        Piece piece = prefab.GetComponent<Piece>() ?? prefab.AddComponent<Piece>();
        piece.m_name = def.DisplayName;
        piece.m_description = def.Description;
        piece.m_icon = icon!;
        piece.m_groundOnly = false;
        piece.m_allowedInDungeons = false;
        piece.m_clipGround = false;
        piece.m_noInWater = false;
        piece.m_canBeRemoved = true;

        WearNTear wear = prefab.GetComponent<WearNTear>() ?? prefab.AddComponent<WearNTear>();
        // The configured MaxHealth is copied at configure time, and BikeHealth.Max reads it back
        // from here.
        wear.m_health = MotorModPlugin.MaxHealth.Value;
        wear.m_noRoofWear = false;
        wear.m_noSupportWear = false;
        wear.m_supports = false;
        wear.m_staticPosition = false;
        wear.m_burnable = false;
        wear.m_snowDamageImmune = true;
        wear.m_ashDamageResist = true;
        wear.m_triggerPrivateArea = true;
        wear.m_autoCreateFragments = false;
        wear.m_materialType = WearNTear.MaterialType.Iron;

        // Each of these three is added only if absent, so a second Configure does not duplicate
        // them.
        if (prefab.GetComponent<BikeHealth>() == null) prefab.AddComponent<BikeHealth>();
        if (prefab.GetComponent<BikeFuel>() == null) prefab.AddComponent<BikeFuel>();
        if (prefab.GetComponent<BikeCondition>() == null) prefab.AddComponent<BikeCondition>();

        if (saddlebag != null)
            AddSaddlebags(prefab, bike, nview, saddlebag, vehicle);

        // A trail is added only when the definition names one.
        if (!string.IsNullOrEmpty(def.Trail))
            (prefab.GetComponent<BikeTrail>() ?? prefab.AddComponent<BikeTrail>()).m_kind = def.Trail;

        if (prefab.GetComponent<BikeWake>() == null) prefab.AddComponent<BikeWake>();

        EngineAudio audio = prefab.GetComponent<EngineAudio>() ?? prefab.AddComponent<EngineAudio>();
        audio.m_startupShort = bundle.LoadAsset<AudioClip>("startup_short");
        audio.m_startupFull = bundle.LoadAsset<AudioClip>("startup_full");
        audio.m_idle = bundle.LoadAsset<AudioClip>("idle_loop");
        audio.m_cruiseLow = bundle.LoadAsset<AudioClip>("cruise_low");
        audio.m_cruiseHigh = bundle.LoadAsset<AudioClip>("cruise_high");
        audio.m_cruiseFast = bundle.LoadAsset<AudioClip>("cruise_fast");
        audio.m_accel = bundle.LoadAsset<AudioClip>("accel");
        audio.m_revBlips = bundle.LoadAsset<AudioClip>("rev_blips");
        audio.m_shutoff = bundle.LoadAsset<AudioClip>("shutoff");

        Light? headlight = bike.m_headlight ? bike.m_headlight.GetComponent<Light>() : null;
        // One summary line per bike, naming which parts were found.
        MotorModPlugin.Log.LogInfo(def.DisplayName + " configured: seat=" + (bike.m_attachPoint ? "ok" : "MISSING")
            + " wheels=" + (bike.m_wheelFront ? "F" : "-") + (bike.m_wheelRear ? "R" : "-")
            + " grips=" + (bike.m_gripLeft && bike.m_gripRight ? "ok" : "MISSING")
            + " headlight=" + (headlight ? "ok" : "MISSING")
            + " idle=" + (audio.m_idle ? audio.m_idle.length.ToString("0.0") : "MISSING") + "s");
    }

    /// <summary>
    /// A container child with the bike's ZNetView as its root override, holding two bag models.
    /// </summary>
    private static void AddSaddlebags(GameObject prefab, MotorcycleController bike, ZNetView nview, GameObject saddlebag, int layer)
    {
        // Without a Visual child, no bags and no container are created.
        if (bike.m_visual == null) return;

        if (BagSize == Vector3.zero)
        {
            BagBounds = MeasureBag(saddlebag);
            BagSize = BagBounds.size;
        }

        GameObject root = new("Saddlebags") { layer = layer };
        root.transform.SetParent(bike.m_visual, worldPositionStays: false);
        // The root sits at the prefab's own position and rotation, under Visual.
        root.transform.SetPositionAndRotation(prefab.transform.position, prefab.transform.rotation);

        for (int i = 0; i < 2; i++)
        {
            GameObject bag = Object.Instantiate(saddlebag, root.transform, false);
            bag.name = i == 0 ? "BagLeft" : "BagRight";
            foreach (Transform t in bag.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = layer;

            // the bag model's own colliders go - a trigger box on the root is what gets interacted with
            foreach (Collider c in bag.GetComponentsInChildren<Collider>(true)) Object.DestroyImmediate(c, true);

            // Each bag adds one trigger box to the root, so the root ends up with two. No size or
            // centre is set here.
            BoxCollider trigger = root.AddComponent<BoxCollider>();
            trigger.isTrigger = true;
        }

        // Holds 2 by 1 slots, is open to anyone, does not check wards, and stays when empty. The
        // root override points at the bike's ZNetView, which Saddlebags.BikeOf uses to find the
        // bike.
        Container container = root.AddComponent<Container>();
        container.m_name = "Saddlebags";
        container.m_width = 2;
        container.m_height = 1;
        container.m_privacy = Container.PrivacySetting.Public;
        container.m_checkGuardStone = false;
        container.m_autoDestroyEmpty = false;
        container.m_rootObjectOverride = nview;

        bike.m_bags = root.transform;
    }

    /// <summary>Bounds of the saddlebag model's meshes in its own space, from the mesh bounds corners.</summary>
    private static Bounds MeasureBag(GameObject saddlebag)
    {
        Bounds bounds = default;
        bool any = false;
        foreach (MeshFilter filter in saddlebag.GetComponentsInChildren<MeshFilter>(true))
        {
            if (filter.sharedMesh == null) continue;

            // Maps the mesh's local space into the saddlebag root's local space.
            Matrix4x4 m = saddlebag.transform.worldToLocalMatrix * filter.transform.localToWorldMatrix;
            Bounds local = filter.sharedMesh.bounds;
            for (int i = 0; i < 8; i++)
            {
                Vector3 corner = local.center + Vector3.Scale(local.extents,
                    new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                Vector3 p = m.MultiplyPoint3x4(corner);
                // The first corner seeds the bounds, so the default origin is not included.
                if (!any) { bounds = new Bounds(p, Vector3.zero); any = true; }
                else bounds.Encapsulate(p);
            }
        }

        MotorModPlugin.Log.LogInfo($"Saddlebag model: {bounds.size.x:0.00} deep, {bounds.size.y:0.00} high, {bounds.size.z:0.00} wide (x {bounds.min.x:0.00} to {bounds.max.x:0.00})");
        // Returns default bounds when the model has no meshes.
        return any ? bounds : default;
    }

    // The bike's mesh vertices in bike-local space, gathered once per prefab, leaving out the bags and
    // the headlight.  Keyed by object name with "(Clone)" stripped.
    private static readonly Dictionary<string, Vector3[]> s_bikePoints = [];

    /// <summary>Widest distance from the centre line of any bike point within a box along the bike.</summary>
    public static float HalfWidthAt(MotorcycleController bike, float z0, float z1, float y0, float y1)
    {
        // Stripping "(Clone)" lets instances share their prefab's cache entry. Points are gathered
        // once per name, so later mesh or pose changes are not seen.
        string key = bike.gameObject.name.Replace("(Clone)", "");
        if (!s_bikePoints.TryGetValue(key, out Vector3[] points))
        {
            List<Vector3> pts = [];
            Matrix4x4 toBike = bike.transform.worldToLocalMatrix;
            foreach (MeshFilter filter in bike.m_visual.GetComponentsInChildren<MeshFilter>(true))
            {
                // Meshes that are not readable are skipped because their vertices cannot be read.
                if (filter.sharedMesh == null || !filter.sharedMesh.isReadable) continue;
                if (bike.m_bags != null && filter.transform.IsChildOf(bike.m_bags)) continue;
                if (bike.m_headlight != null && filter.transform.IsChildOf(bike.m_headlight)) continue;
                // Includes the child's transforms at the first call, expressed relative to the
                // bike root.
                Matrix4x4 m = toBike * filter.transform.localToWorldMatrix;
                foreach (Vector3 v in filter.sharedMesh.vertices) pts.Add(m.MultiplyPoint3x4(v));
            }

            s_bikePoints[key] = points = pts.ToArray();
        }

        // Returns 0 when no point falls in the box. For example, a point at x = -0.35, y = 0.5, z
        // = 0.4 inside z 0.2 to 0.6 and y 0.3 to 0.9 gives 0.35.
        float hx = 0f;
        foreach (Vector3 p in points)
            if (p.z >= z0 && p.z <= z1 && p.y >= y0 && p.y <= y1)
                hx = Mathf.Max(hx, Mathf.Abs(p.x));
        return hx;
    }

    /// <summary>Number of bike points inside a box, bike-local.</summary>
    public static int PointsInside(MotorcycleController bike, Bounds box)
    {
        // Called only to fill the cache for this bike; its result is ignored.
        HalfWidthAt(bike, 0, 0, 0, 0);
        return s_bikePoints.TryGetValue(bike.gameObject.name.Replace("(Clone)", ""), out Vector3[] points)
            ? points.Count(box.Contains) : 0;
    }

    private static Transform? FindDeep(Transform root, string name)
    {
        // The search includes the root itself and returns the first match in
        // GetComponentsInChildren order.
        foreach (Transform t in root.GetComponentsInChildren<Transform>(true))
            if (t.name == name) return t;
        return null;
    }
}
