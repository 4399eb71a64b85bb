/*
 * Runs a rideable, networked motorcycle: mounting, simulation, syncing, visuals and lamp. Mounting
 * goes through the "RequestControl" RPC to the current owner, which writes the rider id and engine
 * flag into the ZDO, answers with "RequestRespons" and then hands ownership to the requester,
 * whose reply handler attaches the player. From then on the owner's FixedUpdate turns packed
 * inputs (from ApplyControlls directly or the "Controls" RPC) into a scalar speed and yaw, runs
 * the wheelie spring and the sinking model, drives the Rigidbody and writes speed, pitch,
 * throttle, steer and the water flag into the ZDO. Every other client reads those values back and
 * only animates wheels, bars, lean and pitch. Update, on every client, follows the synced engine
 * flag for the headlight and the synced rider id for the rider pose. ApplySeatOffset and PlaceBags
 * position the seat, grips, feet and saddlebags from base positions captured in Awake plus
 * per-bike and global offsets.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MotorMod
{
    /// <summary>
    /// Interactable and Hoverable serve use and hover text; as an IDoodadController it receives the
    /// attached player's movement through ApplyControlls.
    /// </summary>
    public class MotorcycleController : MonoBehaviour, Interactable, Hoverable, IDoodadController
    {
        /// <summary>
        /// Rider attach transform; Awake records its local position as the seat base, and
        /// ApplySeatOffset moves it from there.
        /// </summary>
        public Transform m_attachPoint;
        public Transform m_visual;
        public Transform m_wheelFront;
        public Transform m_wheelRear;
        public Transform m_gripLeft;
        public Transform m_gripRight;
        public Transform m_headlight;
        public Transform m_seatMarker;
        public Transform m_footLeft;
        public Transform m_footRight;
        /// <summary>
        /// Spot light found on the headlight, its glow renderer and that renderer's own material
        /// instance; m_lampOn is the last state passed to SetLamp.
        /// </summary>
        private Light m_lamp;
        private Renderer m_glow;
        private Material m_glowMat;
        private bool m_lampOn;
        /// <summary>
        /// Point fill light created once by AimHeadlight and switched together with the main lamp.
        /// </summary>
        private Light m_fill;

        public BikeDefinition m_definition;
        /// <summary>
        /// Resolved from the game object's name on first use and cached; a null result is looked up
        /// again on the next access, and every caller falls back to built-in defaults while it
        /// stays null.
        /// </summary>
        private BikeDefinition Definition => m_definition ?? (m_definition = BikeDefinition.ForObject(gameObject.name));
        public Container Storage { get; private set; }
        /// <summary>
        /// True when the container is in use locally or the synced in-use flag is 1, so a bag
        /// opened on another client also blocks mounting.
        /// </summary>
        public bool BagsOpen => Storage != null && (Storage.IsInUse() || (m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetInt(ZDOVars.s_inUse, 0) == 1));
        public string m_hoverText = "Motorcycle";

        /// <summary>
        /// Interaction reach in metres, measured from the seat; a rider counts as present up to
        /// twice this distance.
        /// </summary>
        public float m_maxUseRange = 4f;
        /// <summary>
        /// Offset handed to AttachStart for where the player is put on dismount.
        /// </summary>
        public Vector3 m_detachOffset = new Vector3(1.1f, 0.4f, 0f);
        /// <summary>
        /// Per-renderer material instances whose names match the lamp pattern; SetLamp drives their
        /// emission.
        /// </summary>
        private readonly List<Material> m_lampMats = new List<Material>();

        private static readonly Color LampColour = new Color(1f, 0.93f, 0.78f);

        /// <summary>
        /// ZDO keys are hashed from fixed names so every client reads and writes the same slots.
        /// </summary>
        private static readonly int s_speedHash    = "mm_speed".GetStableHashCode();
        private static readonly int s_throttleHash = "mm_throttle".GetStableHashCode();
        private static readonly int s_waterHash    = "mm_onwater".GetStableHashCode();
        private static readonly int s_engineHash   = "mm_engine".GetStableHashCode();
        private static readonly int s_steerHash    = "mm_steer".GetStableHashCode();
        private static readonly int s_pitchHash    = "mm_pitch".GetStableHashCode();

        /// <summary>
        /// Layers the downward ground ray in FixedUpdate can hit.
        /// </summary>
        internal static readonly int s_groundMask =
            LayerMask.GetMask("terrain", "Default", "static_solid", "piece", "Default_small");

        /// <summary>
        /// Blocked test threshold: with a shown speed of 10 the bike counts as blocked while its
        /// measured speed stays under 4.
        /// </summary>
        public static float BlockedFraction = 0.4f;

        private ZNetView m_nview;
        private Rigidbody m_body;
        private EngineAudio m_audio;
        private BikeFuel m_fuel;
        /// <summary>
        /// Player that currently has the rider pose attached; Update swaps it when the synced rider
        /// changes.
        /// </summary>
        private Player m_riderWithIK;

        /// <summary>
        /// Signed speed along the heading in m/s, positive forward; m_yaw is the heading in degrees
        /// integrated from steering.
        /// </summary>
        private float m_speed;
        private float m_yaw;
        private float m_throttle;
        private float m_steer;
        private bool m_boost;
        /// <summary>
        /// Previous state of the blip bit, kept so only a rising edge sends the Blip RPC.
        /// </summary>
        private bool m_blip;
        private float m_lean;
        private float m_steerSmoothed;
        /// <summary>
        /// Time before which the verbose ride log stays quiet, giving at most one line per half
        /// second.
        /// </summary>
        private float m_nextLog;
        /// <summary>
        /// Ground normal from the previous physics tick, used to spot bumps.
        /// </summary>
        private Vector3 m_lastNormal = Vector3.up;

        /// <summary>
        /// Default radius; Awake replaces it with the front wheel renderer's half height, at least
        /// 0.1.
        /// </summary>
        public float m_wheelRadius = 0.36f;
        private Quaternion m_frontBaseRot;
        private Quaternion m_rearBaseRot;
        private Quaternion m_visualBaseRotation = Quaternion.identity;
        private Vector3 m_visualBasePos;
        /// <summary>
        /// Rear axle in the bike's local space; the wheelie pitch swings the visual about this
        /// point.
        /// </summary>
        private Vector3 m_pivot;
        private Vector3 m_frontAxle = Vector3.right;
        private Vector3 m_rearAxle  = Vector3.right;
        private float m_wheelAngle;
        /// <summary>
        /// Time of the last input; FixedUpdate drops inputs older than one second.
        /// </summary>
        private float m_lastInputTime;
        /// <summary>
        /// Refreshed by CalculateHaveValidUser; gates forced inputs, fuel burn and wheelies.
        /// </summary>
        private bool m_haveValidUser;

        /// <summary>
        /// Seat and grip positions captured once in Awake, so repeated ApplySeatOffset calls add
        /// offsets to the same base and never accumulate.
        /// </summary>
        private Vector3 m_seatBase;
        private Vector3 m_gripLeftBase;
        private Vector3 m_gripRightBase;
        public Transform m_bags;

        /// <summary>
        /// Handlebar part plus its pivot and axis, both in the bar parent's local space, and its
        /// rest pose; m_barAngle is the current turn in degrees and m_barLock the speed-dependent
        /// limit.
        /// </summary>
        private Transform m_steerPart;
        private Vector3 m_steerPivot;
        private Vector3 m_steerAxis;
        private Vector3 m_steerBasePos;
        private Quaternion m_steerBaseRot;
        private float m_barAngle;
        private float m_barLock;

        /// <summary>
        /// Wheelie spring constants in degrees per second squared, damping per second, and the
        /// pitch limit in degrees.
        /// </summary>
        private const float WheelieLift = 560f;
        private const float WheelieGravity = 430f;
        private const float WheelieDamping = 3.2f;
        private const float WheelieMax = 62f;
        private float m_pitch;
        private float m_pitchVel;
        private float m_wheelieUp;
        private bool m_wheelieHeld;
        private bool m_wheelieRecover;
        /// <summary>
        /// Longest reported wheelie in seconds, shared by every bike in this process.
        /// </summary>
        private static float s_bestWheelie;

        public bool m_noSink;
        /// <summary>
        /// Sink depth at which the bike counts as fully sunk.
        /// </summary>
        private const float SwampDepth = 1.25f;
        private float m_sink;
        /// <summary>
        /// -1 while afloat, the swamp time once swamped, and float.MaxValue after the break-apart
        /// has fired.
        /// </summary>
        private float m_swampedAt = -1f;

        /// <summary>
        /// Blocked-against-something tracking; m_frontContactAt starts at -10 so no contact looks
        /// recent at start-up.
        /// </summary>
        private float m_blockedTime;
        private float m_actualSpeed;
        private Vector3 m_lastPos;
        private float m_frontContactAt = -10f;

        // Automation hooks: when set, used instead of the keyboard. NaN (or -1 for
        // the wheelie) means no override.
        public float m_forceThrottle = float.NaN;
        /// <summary>
        /// m_forceWheelie 1 holds a wheelie and 0 forbids one, overriding the key.
        /// </summary>
        public bool m_forceBoost;
        public int m_forceWheelie = -1;
        public float m_forceSteer = float.NaN;

        /// <summary>
        /// Limits in degrees on how far the bars may turn right and left.
        /// </summary>
        public float m_barReachRight = 90f;
        public float m_barReachLeft  = 90f;

        public BikeFuel Fuel => m_fuel;

        /// <summary>
        /// Reads the owner's synced speed, 0 without a valid net view.
        /// </summary>
        public float SyncedSpeed
        {
            get {
                if (m_nview == null || !m_nview.IsValid()) {
                    return 0f;
                }
                return m_nview.GetZDO().GetFloat(s_speedHash, 0f);
            }
        }

        /// <summary>
        /// Water flag as written by the owner.
        /// </summary>
        public bool OnWaterSynced => m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetBool(s_waterHash, false);

        public float SyncedThrottle
        {
            get {
                if (m_nview == null || !m_nview.IsValid()) {
                    return 0f;
                }
                return m_nview.GetZDO().GetFloat(s_throttleHash, 0f);
            }
        }

        /// <summary>
        /// Synced engine flag; the lamp on every client follows it.
        /// </summary>
        public bool EngineOn => m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetBool(s_engineHash, false);

        /// <summary>
        /// Set on every client by the Blip RPC and left true until ConsumeBlip clears it.
        /// </summary>
        public bool BlipRequested { get; private set; }

        /// <summary>
        /// Based on the synced rider id alone, not on whether that player is nearby.
        /// </summary>
        public bool HasRider => GetUser() != 0L;

        public bool IsOnWater { get; private set; }

        public float BarAngle => m_barAngle;

        public float BarLock => m_barLock;

        public Transform SteerPart => m_steerPart;

        /// <summary>
        /// World-space rotation of the current bar turn, with the steering axis taken from parent
        /// space into world space.
        /// </summary>
        public Quaternion BarTurn
        {
            get {
                if (m_steerPart == null || m_steerPart.parent == null) {
                    return Quaternion.identity;
                }
                return Quaternion.AngleAxis(m_barAngle, m_steerPart.parent.TransformDirection(m_steerAxis));
            }
        }

        /// <summary>
        /// Where a point riding on the bars would be with the bars turned to the given angle.
        /// </summary>
        public Vector3 BarPointAt(Vector3 point, float angle)
        {
            // Rotates the point about the steering pivot by the difference from the current bar
            // angle, so passing the current angle returns the point unchanged; without a bar the
            // point comes back as given.
            if (m_steerPart == null || m_steerPart.parent == null) {
                return point;
            }
            Transform parent = m_steerPart.parent;
            Vector3 pivot = parent.TransformPoint(m_steerPivot);
            return pivot + Quaternion.AngleAxis(angle - m_barAngle, parent.TransformDirection(m_steerAxis)) * (point - pivot);
        }

        public float Pitch => m_pitch;

        public static float BestWheelie => s_bestWheelie;

        public float Speed => m_speed;

        /// <summary>
        /// Uses both the local and the synced speed, so owner and remote clients agree on standing
        /// only below 0.5 m/s on both.
        /// </summary>
        public bool Standing => Mathf.Abs(m_speed) < 0.5f && Mathf.Abs(SyncedSpeed) < 0.5f;

        public float SinkDepth => m_sink;

        public bool Swamped => m_swampedAt >= 0f;

        /// <summary>
        /// Owner only: records the time of a contact whose normal pushes back against travel, so
        /// FixedUpdate can detect riding into a wall.
        /// </summary>
        private void OnCollisionStay(Collision info)
        {
            if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) {
                return;
            }
            // Remember when something stood in the way of the direction of travel.
            Vector3 travel = transform.forward * (m_speed >= 0f ? 1f : -1f);
            for (int i = 0; i < info.contactCount; i++) {
                // A dot below -0.5 means the normal is more than 120 degrees from the travel
                // direction, a head-on push rather than a scrape.
                if (Vector3.Dot(info.GetContact(i).normal, travel) < -0.5f) {
                    m_frontContactAt = Time.time;
                    return;
                }
            }
        }

        public Transform BikeFrame { get; private set; }

        /// <summary>
        /// Moves seat marker, attach point, grips, feet and bags from the Awake base positions;
        /// called when a ride is granted and when Update attaches a new rider pose.
        /// </summary>
        public void ApplySeatOffset()
        {
            BikeDefinition d = Definition;
            if (d == null) {
                return;
            }
            // Put the bars back to straight before anything is measured off them.
            if (m_steerPart != null) {
                m_steerPart.localRotation = m_steerBaseRot;
                m_steerPart.localPosition = m_steerBasePos;
            }
            PlaceBags();
            // Seat offsets are per-bike config values on top of the captured seat base, in
            // bike-local side, up, forward.
            Vector3 seat = m_seatBase + new Vector3(d.SeatOffsetSide.Value, d.SeatOffsetUp.Value, d.SeatOffsetForward.Value);
            // Seat and foot markers are created on demand under the visual so they lean and pitch
            // with it.
            if (m_seatMarker == null && m_visual != null) {
                m_seatMarker = new GameObject("SeatMarker").transform;
                m_seatMarker.SetParent(m_visual, false);
            }
            if (m_seatMarker != null) {
                m_seatMarker.position = transform.TransformPoint(seat);
            }
            // The attach transform carries the rider: every per-bike seat fit rides here.
            if (m_attachPoint != null) {
                m_attachPoint.position = transform.TransformPoint(seat);
            }
            // The grips get the global hand fit plus the per-bike offset on top.
            Vector3 grip = new Vector3(MotorModPlugin.GripOffsetSide.Value + d.GripOffsetSide.Value,
                MotorModPlugin.GripOffsetUp.Value + d.GripOffsetUp.Value, MotorModPlugin.GripOffsetForward.Value + d.GripOffsetForward.Value);
            if (m_gripLeft != null) {
                m_gripLeft.position = transform.TransformPoint(m_gripLeftBase + new Vector3(-grip.x, grip.y, grip.z));
            }
            if (m_gripRight != null) {
                m_gripRight.position = transform.TransformPoint(m_gripRightBase + new Vector3(grip.x, grip.y, grip.z));
            }
            if (m_visual != null) {
                if (m_footLeft == null) {
                    m_footLeft = new GameObject("FootLeft").transform;
                    m_footLeft.SetParent(m_visual, false);
                }
                if (m_footRight == null) {
                    m_footRight = new GameObject("FootRight").transform;
                    m_footRight.SetParent(m_visual, false);
                }
                Vector3 f = new Vector3(d.FootSide.Value, d.FootUp.Value, d.FootForward.Value);
                // Feet sit FootSide either side of the seat and FootForward ahead of it, but at an
                // absolute FootUp height: seat x 0 and FootSide 0.25 gives x -0.25 and +0.25.
                m_footLeft.position = transform.TransformPoint(new Vector3(seat.x - f.x, f.y, seat.z + f.z));
                m_footRight.position = transform.TransformPoint(new Vector3(seat.x + f.x, f.y, seat.z + f.z));
            }
        }

        /// <summary>
        /// Sizes and hangs both saddlebag meshes and their colliders over the rear wheel, outside
        /// the bike's measured width, and records the placement in BagsAt.
        /// </summary>
        public void PlaceBags()
        {
            // A zero BagSize leaves the bags where they are.
            if (m_bags == null || BikePrefabSetup.BagSize == Vector3.zero) {
                return;
            }
            BikeDefinition d = Definition;
            // Saddlebag scale is per bike, 0.3 smallest to 2 biggest.
            float scale = d != null && d.BagScale != null ? Mathf.Clamp(d.BagScale.Value, 0.3f, 2f) : 0.85f;
            Vector3 size = BikePrefabSetup.BagSize * scale;
            // Hung over the rear wheel, clear of it, with the inner face against the
            // bike's measured width.
            Vector3 axle = m_wheelRear != null ? transform.InverseTransformPoint(m_wheelRear.position)
                : new Vector3(0f, 0.35f, -1f);
            // Bags sit just under a wheel radius above the axle: axle y 0.35 and radius 0.36 give
            // 0.674, plus the per-bike BagUp.
            float bagUp = axle.y + m_wheelRadius * 0.9f + (d != null && d.BagUp != null ? d.BagUp.Value : 0f);
            float bagFwd = axle.z + (d != null && d.BagForward != null ? d.BagForward.Value : 0f);
            // Half width is measured only over the box the bag will occupy, plus a 12 mm gap.
            float baseHalf = BikePrefabSetup.HalfWidthAt(this, bagFwd - size.z / 2f, bagFwd + size.z / 2f, bagUp - size.y / 2f, bagUp + size.y / 2f) + 0.012f;
            BoxCollider[] cols = m_bags.GetComponents<BoxCollider>();
            // Pass 0 places the left bag (dir -1), pass 1 the right.
            for (int i = 0; i < 2; i++) {
                float dir = i == 0 ? -1f : 1f;
                Transform mesh = m_bags.Find(i == 0 ? "BagLeft" : "BagRight");
                // Turns the mesh 180 degrees when the bag model's bounds sit on the other side
                // from the bag being placed, for example the right bag with a negative bounds
                // centre.
                bool flip = (dir > 0f) == (BikePrefabSetup.BagBounds.center.x < 0f);
                if (mesh != null) {
                    mesh.localPosition = new Vector3(dir * baseHalf, bagUp, bagFwd);
                    mesh.localRotation = Quaternion.Euler(0f, flip ? 180f : 0f, 0f);
                    mesh.localScale = Vector3.one * scale;
                }
                // The collider centre moves out by half the bag width so its inner face lands on
                // the bike's side; only the first two box colliders are used.
                if (cols.Length > i) {
                    cols[i].center = new Vector3(dir * (baseHalf + size.x / 2f), bagUp, bagFwd);
                    cols[i].size = size;
                }
            }
            // Inner-face half width, height and forward position in bike-local space.
            BagsAt = new Vector3(baseHalf, bagUp, bagFwd);
        }
        public Vector3 BagsAt { get; private set; }
        /// <summary>
        /// Records the requested state even when the Headlights setting keeps the lamp hidden, and
        /// reapplies intensity, range, glow size and strength from config each time.
        /// </summary>
        private void SetLamp(bool on)
        {
            m_lampOn = on;
            bool show = on && MotorModPlugin.Headlights.Value;
            if (m_lamp) {
                m_lamp.enabled = show;
                m_lamp.intensity = MotorModPlugin.HeadlightIntensity.Value;
                m_lamp.range = MotorModPlugin.HeadlightRange.Value;
            }
            if (m_fill) {
                m_fill.enabled = show;
            }
            if (m_glow) {
                m_glow.enabled = show && MotorModPlugin.Glow.Value;
                m_glow.transform.localScale = Vector3.one * MotorModPlugin.GlowSize.Value;
                if (m_glowMat && m_glowMat.HasProperty("_TintColor")) {
                    m_glowMat.SetColor("_TintColor", new Color(LampColour.r, LampColour.g, LampColour.b, MotorModPlugin.GlowStrength.Value));
                }
            }
            // Destroyed materials are skipped; turning off sets the emission to black and leaves
            // the keyword enabled.
            for (int i = m_lampMats.Count - 1; i >= 0; i--) {
                Material mat = m_lampMats[i];
                if (!mat) {
                    continue;
                }
                if (show) {
                    mat.EnableKeyword("_EMISSION");
                }
                mat.SetColor("_EmissionColor", show ? LampColour * 1.3f : Color.black);
            }
        }

        /// <summary>
        /// Picks up the lamp-lens materials from the model, by material name, using the
        /// configurable pattern. Matching renderers get their own material instances so
        /// the emission doesn't leak onto other objects sharing the material.
        /// </summary>
        private void FindLampMaterials()
        {
            // An invalid pattern is logged and leaves the list empty, so the lamp then works
            // without lens emission.
            m_lampMats.Clear();
            if (m_visual == null) {
                return;
            }
            System.Text.RegularExpressions.Regex re;
            try {
                re = new System.Text.RegularExpressions.Regex(MotorModPlugin.LampMaterials.Value,
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            } catch (System.Exception ex) {
                MotorModPlugin.Log.LogWarning($"lamp materials: {ex.Message}");
                return;
            }
            foreach (Renderer rend in m_visual.GetComponentsInChildren<Renderer>()) {
                // The glow quad is driven separately by SetLamp, so it stays out of the emission
                // list.
                if (rend == m_glow) {
                    continue;
                }
                // Check the shared materials first so renderers without a lamp
                // material keep their shared ones.
                Material[] shared = rend.sharedMaterials;
                bool hasLampMaterial = false;
                foreach (Material sm in shared) {
                    if (sm && re.IsMatch(sm.name)) {
                        hasLampMaterial = true;
                        break;
                    }
                }
                if (!hasLampMaterial) {
                    continue;
                }
                // Reading materials gives this renderer its own copies, so only renderers that
                // actually carry a lamp material get copies.
                foreach (Material mat in rend.materials) {
                    if (mat && re.IsMatch(mat.name)) {
                        m_lampMats.Add(mat);
                    }
                }
            }
        }

        /// <summary>
        /// Resets the headlight mount, aims the spot 9 degrees below the bike's forward direction,
        /// sets its cone and colour, places the glow 4 cm ahead of the lamp, and creates the fill
        /// light once.
        /// </summary>
        private void AimHeadlight()
        {
            if (m_headlight == null) {
                return;
            }
            m_headlight.localRotation = Quaternion.identity;
            if (m_lamp) {
                m_lamp.transform.rotation = Quaternion.LookRotation(Quaternion.AngleAxis(9f, transform.right) * transform.forward, transform.up);
                m_lamp.type = LightType.Spot;
                m_lamp.spotAngle = 70f;
                m_lamp.innerSpotAngle = 35f;
                m_lamp.renderMode = LightRenderMode.ForcePixel;
                m_lamp.color = LampColour;
            }
            if (m_glow) {
                Transform g = m_glow.transform;
                // The glow's forward axis points back along the bike.
                g.rotation = Quaternion.LookRotation(-transform.forward, transform.up);
                g.position = m_headlight.position + transform.forward * 0.04f;
            }
            // A dim point light just ahead of the lamp lights the bike and the rider,
            // which the forward beam barely reaches.
            if (m_fill == null) {
                GameObject fillGo = new GameObject("HeadlightFill");
                fillGo.transform.SetParent(m_headlight, false);
                fillGo.transform.localPosition = new Vector3(0f, 0f, 0.6f);
                m_fill = fillGo.AddComponent<Light>();
                m_fill.type = LightType.Point;
                m_fill.range = 4f;
                m_fill.intensity = 1.2f;
                m_fill.color = LampColour;
                m_fill.renderMode = LightRenderMode.ForcePixel;
                m_fill.shadows = LightShadows.None;
                m_fill.enabled = false;
            }
        }

        /// <summary>
        /// Takes ownership first and then destroys the bike through the net scene; with no valid
        /// view it does nothing.
        /// </summary>
        public void Remove()
        {
            if (m_nview == null || !m_nview.IsValid()) {
                return;
            }
            m_nview.ClaimOwnership();
            ZNetScene.instance.Destroy(gameObject);
        }

        /// <summary>
        /// Order matters here: base positions are captured before any offsets, lamp materials are
        /// found before SetLamp(false) turns them off, the wheel radius is known before PlaceBags
        /// uses it, and RPCs are only registered with a valid net view.
        /// </summary>
        private void Awake()
        {
            m_nview = GetComponent<ZNetView>();
            m_audio = GetComponent<EngineAudio>();
            m_fuel = GetComponent<BikeFuel>();
            // Saddlebag storage is the container on the bags object, if any.
            Storage = m_bags != null ? m_bags.GetComponent<Container>() : null;
            if (m_attachPoint != null) {
                m_seatBase = transform.InverseTransformPoint(m_attachPoint.position);
            }
            if (m_gripLeft != null) {
                m_gripLeftBase = transform.InverseTransformPoint(m_gripLeft.position);
            }
            // The grips should sit mirrored about the centreline. If they don't,
            // mirror the outer one onto both sides.
            if (m_gripLeft != null && m_gripRight != null) {
                Vector3 rightBase = transform.InverseTransformPoint(m_gripRight.position);
                // The grips count as mismatched if height, fore-aft or distance from the
                // centreline differ by more than 2 cm.
                if (Mathf.Abs(m_gripLeftBase.y - rightBase.y) > 0.02f || Mathf.Abs(m_gripLeftBase.z - rightBase.z) > 0.02f
                    || Mathf.Abs(Mathf.Abs(m_gripLeftBase.x) - Mathf.Abs(rightBase.x)) > 0.02f) {
                    // Example: left x -0.30 and right x 0.33 differ by 3 cm, so the right end is
                    // outer and both grips take its height, fore-aft position and 0.33 width.
                    Vector3 outer = Mathf.Abs(m_gripLeftBase.x) >= Mathf.Abs(rightBase.x) ? m_gripLeftBase : rightBase;
                    MotorModPlugin.Log.LogWarning($"{gameObject.name}: grips asymmetric (L {m_gripLeftBase} R {rightBase}); mirroring the outer end");
                    m_gripLeftBase = new Vector3(-Mathf.Abs(outer.x), outer.y, outer.z);
                    m_gripRight.position = transform.TransformPoint(new Vector3(Mathf.Abs(outer.x), outer.y, outer.z));
                }
            }
            if (m_gripRight != null) {
                // Right base is taken after any mirroring so it matches the corrected position.
                m_gripRightBase = transform.InverseTransformPoint(m_gripRight.position);
            }
            if (m_headlight != null) {
                m_lamp = m_headlight.GetComponent<Light>();
                Transform glowT = m_headlight.Find("Glow");
                m_glow = glowT ? glowT.GetComponent<Renderer>() : null;
                if (m_glow) {
                    m_glowMat = m_glow.material;
                }
                FindLampMaterials();
                if (m_lamp) {
                    m_lamp.enabled = false;
                }
                SetLamp(false);
            }
            Renderer frontRend = m_wheelFront ? m_wheelFront.GetComponent<Renderer>() : null;
            if (frontRend != null) {
                // World-space bounds half height of the front wheel, never under 0.1.
                m_wheelRadius = Mathf.Max(0.1f, frontRend.bounds.extents.y);
            }
            m_body = GetComponent<Rigidbody>();
            // Heading starts from the spawned rotation so the bike doesn't snap round on the first
            // tick.
            m_yaw = transform.eulerAngles.y;
            if (m_visual) {
                m_visualBaseRotation = m_visual.localRotation;
                m_visualBasePos = m_visual.localPosition;
                // BikeFrame sits at the root's pose but under the visual, so it follows lean and
                // pitch.
                Transform frame = new GameObject("BikeFrame").transform;
                frame.SetParent(m_visual, false);
                frame.SetPositionAndRotation(transform.position, transform.rotation);
                BikeFrame = frame;
            }
            m_pivot = m_wheelRear != null ? transform.InverseTransformPoint(m_wheelRear.position) : new Vector3(0f, 0.35f, -1f);
            SetupSteering();
            if (m_wheelFront) {
                m_frontBaseRot = m_wheelFront.localRotation;
                // Spin axis is the bike's right direction expressed in each wheel's parent space.
                m_frontAxle = m_wheelFront.parent
                    ? m_wheelFront.parent.InverseTransformDirection(transform.right).normalized
                    : Vector3.right;
            }
            if (m_wheelRear) {
                m_rearBaseRot = m_wheelRear.localRotation;
                m_rearAxle = m_wheelRear.parent
                    ? m_wheelRear.parent.InverseTransformDirection(transform.right).normalized
                    : Vector3.right;
            }
            AimHeadlight();
            PlaceBags();
            if (m_nview == null || !m_nview.IsValid()) {
                return;
            }
            m_nview.Register<long>("RequestControl", RPC_RequestControl);
            m_nview.Register<long>("ReleaseControl", RPC_ReleaseControl);
            m_nview.Register<bool>("RequestRespons", RPC_RequestRespons);
            m_nview.Register<Vector3>("Controls", RPC_Controls);
            m_nview.Register("Blip", RPC_Blip);
        }

        /// <summary>
        /// A held use does nothing. Alternate use fills the tank when fuel is enabled, otherwise it
        /// asks to ride; only that path returns true. A plain use asks to ride unless the bags are
        /// open.
        /// </summary>
        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            if (hold || m_nview == null || !m_nview.IsValid()) {
                return false;
            }
            if (!InUseDistance(user)) {
                return false;
            }
            if (!(user is Player player)) {
                return false;
            }
            if (alt) {
                if (m_fuel != null && BikeFuel.Enabled) {
                    m_fuel.Fill(player);
                } else {
                    m_nview.InvokeRPC("RequestControl", player.GetZDOID().UserID);
                }
                return true;
            }
            // Refused here as well as on the owner, so the player gets the reason.
            if (BagsOpen) {
                player.Message(MessageHud.MessageType.Center, "Someone has the saddlebags open");
                return false;
            }
            m_nview.InvokeRPC("RequestControl", player.GetZDOID().UserID);
            return false;
        }

        /// <summary>
        /// Using an item on the bike hands it to the fuel tank.
        /// </summary>
        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            // Only within reach, and only when the bike has a fuel component.
            if (m_fuel != null && user is Player player && InUseDistance(player)) {
                return m_fuel.UseItem(player, item);
            }
            return false;
        }

        public string GetHoverText()
        {
            // Out of reach shows a greyed notice instead of the options.
            if (!InUseDistance(Player.m_localPlayer)) {
                return Localization.instance.Localize("<color=#888888>$piece_toofar</color>");
            }
            var sb = new System.Text.StringBuilder(m_hoverText);
            if (m_fuel != null && BikeFuel.Enabled) {
                sb.Append("\nFuel ").Append(m_fuel.Percent);
            }
            BikeHealth hp = GetComponent<BikeHealth>();
            if (hp != null) {
                // Condition rounds up: a fraction of 0.421 shows 43%.
                sb.Append($"\nCondition {Mathf.CeilToInt(hp.Fraction * 100f)}%");
            }
            sb.Append("\n[<color=yellow><b>$KEY_Use</b></color>] Ride");
            // Fill hints appear only while the bike stands still.
            if (m_fuel != null && BikeFuel.Enabled && Standing) {
                sb.Append(m_fuel.FillHint).Append(m_fuel.HotbarHint);
            }
            return Localization.instance.Localize(sb.ToString());
        }

        public string GetHoverName()
        {
            return m_hoverText;
        }


        public float GetHoverOffset()
        {
            return 0f;
        }

        /// <summary>
        /// Unity's object truth test, so this becomes false once the component is destroyed.
        /// </summary>
        public bool IsValid()
        {
            return this;
        }

        public Component GetControlledComponent()
        {
            return this;
        }

        public Vector3 GetPosition()
        {
            // Reach and the doodad position are taken from the seat when there is one.
            return m_attachPoint != null ? m_attachPoint.position : transform.position;
        }

        /// <summary>
        /// Packs steer into x, throttle into y and flags into z as bits: run 1 (boost), block 2
        /// (blip), wheelie 4; run plus wheelie gives 5. The owner applies them directly, anyone
        /// else sends them to the owner. The wheelie key is ignored in harness mode.
        /// </summary>
        public void ApplyControlls(Vector3 moveDir, Vector3 lookDir, bool run, bool autoRun, bool block)
        {
            bool wheelie = !MotorMod.Harness.HarnessMode.Enabled && MotorModPlugin.WheelieKey != null && ZInput.GetKey(MotorModPlugin.WheelieKey.Value, false);
            Vector3 packed = new Vector3(moveDir.x, moveDir.z,
                (run ? 1f : 0f) + (block ? 2f : 0f) + (wheelie ? 4f : 0f));
            if (m_nview.IsOwner()) {
                SetInputs(packed);
                return;
            }
            m_nview.InvokeRPC("Controls", packed);
        }

        /// <summary>
        /// Asks the owner to clear the rider, then detaches the player locally.
        /// </summary>
        public void OnUseStop(Player player)
        {
            if (m_nview == null || !m_nview.IsValid()) {
                return;
            }
            m_nview.InvokeRPC("ReleaseControl", player.GetZDOID().UserID);
            if (m_attachPoint != null) {
                player.AttachStop();
            }
        }

        /// <summary>
        /// Only the owner decides. It grants the ride to the current rider again or when no rider
        /// is present and near, and never while the bags are open.
        /// </summary>
        private void RPC_RequestControl(long sender, long playerID)
        {
            if (!m_nview.IsOwner()) {
                return;
            }
            CalculateHaveValidUser();
            // Nobody may mount while the saddlebags are open.
            if ((GetUser() == playerID || !m_haveValidUser) && !BagsOpen) {
                ZDO zdo = m_nview.GetZDO();
                zdo.Set(ZDOVars.s_user, playerID);
                // The engine starts on mounting unless the tank is empty.
                zdo.Set(s_engineHash, m_fuel == null || !m_fuel.Empty);
                ResetInputs();
                // Ownership moves to the requester after the reply, so the physics then runs on
                // the rider's machine.
                m_nview.InvokeRPC(sender, "RequestRespons", true);
                zdo.SetOwner(sender);
                return;
            }
            m_nview.InvokeRPC(sender, "RequestRespons", false);
        }

        /// <summary>
        /// Ignored unless sent for the current rider; clearing the engine flag turns the lamp off
        /// on every client through Update.
        /// </summary>
        private void RPC_ReleaseControl(long sender, long playerID)
        {
            if (!m_nview.IsOwner() || GetUser() != playerID) {
                return;
            }
            ZDO zdo = m_nview.GetZDO();
            zdo.Set(ZDOVars.s_user, 0L);
            zdo.Set(s_engineHash, false);
            ResetInputs();
        }

        /// <summary>
        /// Runs on the requester. On success it takes doodad control, places the seat before
        /// attaching so the attach point is already in place, and uses the bike's pose or
        /// "attach_lox" without a definition.
        /// </summary>
        private void RPC_RequestRespons(long sender, bool granted)
        {
            Player pl = Player.m_localPlayer;
            if (!pl) {
                return;
            }
            if (!granted) {
                pl.Message(MessageHud.MessageType.Center, "$msg_inuse");
                return;
            }
            pl.StartDoodadControl(this);
            ApplySeatOffset();
            if (m_fuel != null && m_fuel.Empty) {
                pl.Message(MessageHud.MessageType.Center, "Out of fuel: get off and fill the tank (Shift+E)");
            }
            if (m_attachPoint != null) {
                pl.AttachStart(m_attachPoint, gameObject, true, false, false, Definition != null ? Definition.CfgPose.Value : "attach_lox", m_detachOffset, null);
            }
        }

        /// <summary>
        /// Inputs reaching a client that isn't the owner are dropped.
        /// </summary>
        private void RPC_Controls(long sender, Vector3 packed)
        {
            if (m_nview.IsOwner()) {
                SetInputs(packed);
            }
        }

        private void RPC_Blip(long sender)
        {
            BlipRequested = true;
        }

        /// <summary>
        /// Clamps steer and throttle to -1..1 and rounds z to recover the bits; blip is sent to
        /// everyone only on its rising edge, and every call renews the input timestamp.
        /// </summary>
        private void SetInputs(Vector3 packed)
        {
            m_steer = Mathf.Clamp(packed.x, -1f, 1f);
            m_throttle = Mathf.Clamp(packed.y, -1f, 1f);
            int bits = Mathf.RoundToInt(packed.z);
            m_boost = (bits & 1) != 0;
            bool blip = (bits & 2) != 0;
            if (blip && !m_blip) {
                m_nview.InvokeRPC(ZNetView.Everybody, "Blip");
            }
            m_blip = blip;
            m_wheelieHeld = (bits & 4) != 0;
            m_lastInputTime = Time.time;
        }

        /// <summary>
        /// The input timestamp is left untouched.
        /// </summary>
        private void ResetInputs()
        {
            m_steer = 0f;
            m_throttle = 0f;
            m_boost = false;
            m_blip = false;
            m_wheelieHeld = false;
        }

        /// <summary>
        /// Non-owners copy the synced speed, ease pitch toward the synced value at up to 400
        /// degrees per second and animate with the synced steer, running no physics.
        /// </summary>
        private void FixedUpdate()
        {
            if (m_nview == null || !m_nview.IsValid()) {
                return;
            }
            float dt = Time.fixedDeltaTime;
            if (!m_nview.IsOwner()) {
                m_speed = SyncedSpeed;
                m_pitch = Mathf.MoveTowards(m_pitch, m_nview.GetZDO().GetFloat(s_pitchHash, 0f), 400f * dt);
                UpdateVisuals(dt, m_nview.GetZDO().GetFloat(s_steerHash, 0f));
                return;
            }
            CalculateHaveValidUser();

            // Without a living rider the bike coasts to a stop instead of hanging on
            // to the last throttle.
            if (!m_haveValidUser || Time.time - m_lastInputTime > 1f) {
                ResetInputs();
            }
            // Forced values apply only with a rider present and renew the timestamp so the
            // stale-input reset doesn't wipe them.
            if (!float.IsNaN(m_forceThrottle) && m_haveValidUser) {
                m_throttle = m_forceThrottle;
                m_lastInputTime = Time.time;
            }
            if (m_forceBoost && m_haveValidUser) {
                m_boost = true;
            }
            if (!float.IsNaN(m_forceSteer) && m_haveValidUser) {
                m_steer = m_forceSteer;
                m_lastInputTime = Time.time;
            }

            // Track the ground under the wheels. Water is taken from the water surface,
            // not from ground that happens to be below it.
            bool grounded = Physics.Raycast(transform.position + Vector3.up * 0.6f, Vector3.down, out RaycastHit belowHit, 1.4f, s_groundMask);
            Vector3 normal = grounded ? belowHit.normal : Vector3.up;
            float water = Floating.GetLiquidLevel(transform.position + Vector3.up * 0.3f, 0.5f, LiquidType.Water);
            // A level of -9000 or below is treated as no water. Water wins when there's no ground
            // hit or its surface is over 0.3 above the hit: ground at 10 and water at 10.5 means
            // on water.
            bool onWater = water > -9000f && (!grounded || water > belowHit.point.y + 0.3f);
            IsOnWater = onWater;
            // Water counts as ground with a flat normal, so throttle and steering keep working
            // there.
            if (onWater) {
                grounded = true;
                normal = Vector3.up;
            }
            // An empty tank zeroes throttle every tick, but switches the engine off and messages
            // the rider only once.
            if (m_fuel != null && m_fuel.Empty) {
                m_throttle = 0f;
                if (EngineOn) {
                    m_nview.GetZDO().Set(s_engineHash, false);
                    RiderMessage(MessageHud.MessageType.Center, "Out of fuel");
                }
            }
            UpdateWheelie(dt, grounded);
            UpdateSinking(onWater, water);

            // Sinking may have broken the bike apart. Nothing below may use it once
            // it's gone.
            if (!m_nview.IsValid()) {
                return;
            }
            if (Swamped) {
                m_throttle = 0f;
            }
            BikeDefinition d = Definition;

            // Defaults used when the bike has no definition.
            float top = d != null ? d.CfgTopSpeed.Value : 16f;
            float accel = d != null ? d.CfgAcceleration.Value : 5f;
            float brake = d != null ? d.CfgBrakeForce.Value : 9f;
            float slow = d != null ? d.CfgTurnRateSlow.Value : 60f;
            float fast = d != null ? d.CfgTurnRateFast.Value : 28f;
            float boost = d != null ? d.CfgBoostMultiplier.Value : 1.2f;
            float terrain = d != null ? Mathf.Clamp01(d.CfgTerrain.Value) : 0.5f;

            // Speed actually made along the heading this frame, whatever the throttle
            // was doing.
            Vector3 heading = m_body.rotation * Vector3.forward;
            // Seeds the last position on the first tick so the measured speed doesn't spike.
            if (m_lastPos == Vector3.zero) {
                m_lastPos = m_body.position;
            }
            float measured = Vector3.Dot(m_body.position - m_lastPos, heading) / dt;
            // Horizontal distance covered this frame, in any direction.
            Vector3 moved = m_body.position - m_lastPos;
            moved.y = 0f;
            // Distance for fuel burn is capped at 40 m/s: with a 0.02 s tick at most 0.8 m.
            float movedM = Mathf.Min(moved.magnitude, 40f * dt);
            m_lastPos = m_body.position;
            // Forward speed actually made, clamped to ±40 and smoothed with a 0.25 blend per tick.
            m_actualSpeed = Mathf.Lerp(m_actualSpeed, Mathf.Clamp(measured, -40f, 40f), 0.25f);

            // Pushing against something that won't give: after a moment, pull the
            // speed down to what the bike is really making.
            float shown = Mathf.Abs(m_speed);
            // Counts as blocked when a head-on contact is under 0.1 s old, the shown speed is over
            // 3 and the measured speed is under BlockedFraction of it.
            if (Time.time - m_frontContactAt < 0.1f && shown > 3f && Mathf.Abs(m_actualSpeed) < shown * BlockedFraction) {
                m_blockedTime += dt;
            } else {
                m_blockedTime = 0f;
            }
            // After 0.15 s blocked, the shown speed is pulled toward the measured one at up to 40
            // m/s².
            if (m_blockedTime > 0.15f) {
                m_speed = Mathf.MoveTowards(m_speed, m_actualSpeed, 40f * dt);
            }

            float target = top * (m_boost ? boost : 1f);
            float longForce;
            // Sinking cuts drive by up to 60%: accel 5 with boost is 6.25, and half-sunk (0.625)
            // leaves 4.375.
            if (m_throttle > 0.5f) {
                // A sinking bike loses power.
                longForce = accel * (m_boost ? 1.25f : 1f) * (1f - 0.6f * Mathf.Clamp01(m_sink / SwampDepth));
            } else if (m_throttle < -0.5f) {
                // Reverse brakes while still rolling forward above 0.3, otherwise accelerates
                // backward at 60% of accel.
                longForce = m_speed > 0.3f ? -brake : -accel * 0.6f;
            } else {
                // Coasting deceleration is capped so one tick can't carry the speed past zero.
                longForce = -Mathf.Sign(m_speed) * Mathf.Min(MotorModPlugin.Coasting.Value, Mathf.Abs(m_speed) / dt);
            }
            // In the air throttle and brake do nothing; the slope term below still applies.
            if (!grounded) {
                longForce = 0f;
            }
            // Hills slow the bike; terrain handling softens how much.
            float slope = Mathf.Clamp01(Vector3.Dot(m_body.rotation * Vector3.forward, Vector3.up) * Mathf.Sign(m_speed));
            longForce -= slope * 6f * (1f - 0.7f * terrain) * Mathf.Sign(m_speed == 0f ? 1f : m_speed);

            // A sharp change in the ground normal at speed is a bump and costs speed,
            // less so with better terrain handling.
            float change = grounded && !onWater ? Vector3.Angle(m_lastNormal, normal) : 0f;
            m_lastNormal = normal;
            if (change > 6f && Mathf.Abs(m_speed) > 3f) {
                // A 20 degree change with terrain 0.5 keeps 1 - 0.5 × 0.5 × 0.35 = 0.9125 of the
                // speed.
                m_speed *= 1f - Mathf.Clamp01(change / 40f) * (1f - terrain) * 0.35f;
            }

            // Clamped between the configured reverse speed and the target, so releasing boost
            // drops speed above plain top speed at once.
            m_speed = Mathf.Clamp(m_speed + longForce * dt, -MotorModPlugin.ReverseSpeed.Value, target);
            // Tiny speeds snap to zero unless throttle or brake is held.
            if (Mathf.Abs(m_speed) < 0.05f && Mathf.Abs(m_throttle) < 0.5f) {
                m_speed = 0f;
            }
            // Fuel burns by horizontal distance while throttle or brake is held; boost multiplies
            // it by at least 1.
            if (m_fuel != null && m_haveValidUser && Mathf.Abs(m_throttle) > 0.1f) {
                m_fuel.Burn(movedM * (m_boost ? Mathf.Max(1f, MotorModPlugin.BoostBurn.Value) : 1f));
            }

            // Smoothed steering keeps the visuals easing over instead of snapping.
            m_steerSmoothed = Mathf.MoveTowards(m_steerSmoothed, m_steer, MotorModPlugin.SteerResponse.Value * dt);

            // Steering only turns a moving, grounded bike. Turn rate blends from slow to fast with
            // speed: 60 and 28 at half speed give 44 degrees per second, cut by up to 60% at 40
            // degrees of wheelie, and reversed when rolling backward.
            if (Mathf.Abs(m_speed) > 0.3f && grounded) {
                float speedFraction = Mathf.Clamp01(Mathf.Abs(m_speed) / top);
                float turnRate = Mathf.Lerp(slow, fast, speedFraction);
                // Steering loses grip while the front wheel is up.
                turnRate *= 1f - 0.6f * Mathf.Clamp01(m_pitch / 40f);
                m_yaw += m_steerSmoothed * turnRate * dt * Mathf.Sign(m_speed);
            }

            if (MotorModPlugin.Verbose && Time.time >= m_nextLog) {
                if (Mathf.Abs(m_throttle) > 0.1f || Mathf.Abs(m_steer) > 0.1f || Mathf.Abs(m_speed) > 0.1f) {
                    m_nextLog = Time.time + 0.5f;
                    MotorModPlugin.Log.LogInfo($"ride[{(d != null ? d.Key : "?")}]: throttle {m_throttle:+0.00} steer {m_steer:+0.00} boost {m_boost} speed {m_speed:+0.00} (moved {m_actualSpeed:+0.00}) grounded {grounded} water {onWater} yaw {m_yaw:0} audio {(m_audio ? m_audio.Audible() : "-")}");
                }
            }

            // Target attitude stands the bike on the ground normal at the integrated yaw; angular
            // velocity is zeroed so physics doesn't spin it, and better terrain handling settles
            // faster (5 to 12 per second).
            Quaternion align = Quaternion.FromToRotation(Vector3.up, normal) * Quaternion.Euler(0f, m_yaw, 0f);
            m_body.angularVelocity = Vector3.zero;
            m_body.MoveRotation(Quaternion.Slerp(m_body.rotation, align, Mathf.Lerp(5f, 12f, terrain) * dt));

            // Velocity is set directly each tick along the bike's forward axis.
            Vector3 vel = m_body.rotation * Vector3.forward * m_speed;
            if (onWater) {
                // On water the vertical speed steers toward the surface less 0.1 and the sink
                // depth: water 10, sink 0.5 and y 9.6 give -1.0, clamped to -3..4.
                vel.y = Mathf.Clamp((water - 0.1f - m_sink - transform.position.y) * 5f, -3f, 4f);
            } else if (grounded) {
                // Hold the bike down onto the ground, except over a sharp bump at
                // speed, where a poorly sprung bike gets a small hop instead.
                vel.y += change > 10f && terrain < 0.6f && Mathf.Abs(m_speed) > 4f
                    ? 0.6f * (1f - terrain) : -1.5f;
            } else {
                // In the air the physics vertical speed is kept, so the bike falls.
                vel.y = m_body.linearVelocity.y;
            }
            m_body.linearVelocity = vel;

            // Written after the integration so remote clients show this tick's state.
            ZDO sync = m_nview.GetZDO();
            sync.Set(s_speedHash, m_speed);
            sync.Set(s_waterHash, IsOnWater);
            sync.Set(s_pitchHash, m_pitch);
            sync.Set(s_throttleHash, m_throttle);
            sync.Set(s_steerHash, m_steerSmoothed);
            UpdateVisuals(dt, m_steerSmoothed);
        }

        /// <summary>
        /// Riding on water drags the bike down. Once she's swamped she breaks apart
        /// a moment later.
        /// </summary>
        private void UpdateSinking(bool onWater, float water)
        {
            float dt = Time.fixedDeltaTime;
            // Off water, with sinking disabled or on a bike marked not to sink, the depth recovers
            // at 1 per second.
            if (!onWater || m_noSink || !MotorModPlugin.Sinking.Value) {
                m_sink = Mathf.MoveTowards(m_sink, 0f, dt);
                return;
            }
            if (!Swamped) {
                // Boosting at speed or riding a wheelie lifts her; otherwise she sinks,
                // slower the faster she goes.
                BikeDefinition d = Definition;
                float top = d != null ? d.CfgTopSpeed.Value : 16f;
                float sinkSeconds = Mathf.Max(0.5f, MotorModPlugin.SinkSeconds.Value);
                float shown = Mathf.Abs(m_speed);
                // The AND terms bind first: either boosting at full throttle above 60% of top
                // speed, or a wheelie over 8 degrees, lifts the bike at 0.5 per second.
                if (m_boost && m_throttle > 0.5f && shown > 0.6f * top || m_pitch > 8f) {
                    m_sink -= 0.5f * dt;
                } else {
                    // Sinks SwampDepth per SinkSeconds at rest, scaled down to CruiseSinkRate at
                    // top speed: 10 s and 0.4 at half speed give 0.125 × 0.7 = 0.0875 per second.
                    m_sink += (SwampDepth / sinkSeconds) * (1f - (1f - Mathf.Clamp01(MotorModPlugin.CruiseSinkRate.Value)) * Mathf.Clamp01(shown / top)) * dt;
                }
                m_sink = Mathf.Clamp(m_sink, 0f, SwampDepth);
                // Swamped when nearly full and the bike sits at least 1.15 below the surface; the
                // engine flag is cleared.
                if (m_sink >= 1.24f && water - transform.position.y >= 1.15f) {
                    m_swampedAt = Time.time;
                    m_nview.GetZDO().Set(s_engineHash, false);
                    RiderMessage(MessageHud.MessageType.Center, "Your bike is swamped!");
                }
            } else if (Time.time - m_swampedAt > 1.5f) {
                m_swampedAt = float.MaxValue;
                BikeHealth hp = GetComponent<BikeHealth>();
                if (hp != null) {
                    hp.BreakApart("sank");
                }
            }
        }

        /// <summary>
        /// Shows the message only on the client whose local player is the synced rider.
        /// </summary>
        internal void RiderMessage(MessageHud.MessageType type, string text)
        {
            Player pl = Player.m_localPlayer;
            if (pl != null && GetUser() == pl.GetZDOID().UserID) {
                pl.Message(type, text);
            }
        }

        private void UpdateWheelie(float dt, bool grounded)
        {
            // The bike's own lift, gravity and damping, scaled by her wheelie ease.
            BikeDefinition d = Definition;
            // Ease is clamped to 0.5..2; forces scale by (1/ease)² and damping by 1/ease, so an
            // ease of 2 quarters lift and gravity.
            float ease = d != null && d.CfgWheelieEase != null ? Mathf.Clamp(d.CfgWheelieEase.Value, 0.5f, 2f) : 1f;
            float t = 1f / ease;
            // A forced value replaces the key; a wheelie also needs ground, throttle over 0.3, a
            // present rider and no recovery in progress.
            bool wanted = ((m_forceWheelie >= 0 ? m_forceWheelie == 1 : m_wheelieHeld) && !m_wheelieRecover) && grounded && m_throttle > 0.3f && m_haveValidUser;
            // Damped spring on the pitch. Braking pushes the front down. Once she
            // goes over the limit she comes the whole way down before the key can
            // lift her again.
            float accel = ((wanted ? WheelieLift : 0f)
                - WheelieGravity * Mathf.Cos(m_pitch * Mathf.Deg2Rad)
                - (m_throttle < -0.5f ? 300f : 0f)) * t * t
                - WheelieDamping * t * m_pitchVel;
            m_pitchVel += accel * dt;
            m_pitch += m_pitchVel * dt;
            // Pitch never goes negative; the velocity is kept only while rising with the wheelie
            // wanted.
            if (m_pitch <= 0f) {
                m_pitch = 0f;
                if (m_pitchVel < 0f || !wanted) {
                    m_pitchVel = 0f;
                }
            }
            // Passing 62 degrees clamps the pitch, throws the front down at 110 degrees per second
            // and locks the key out until pitch drops below 5.
            if (m_pitch > WheelieMax) {
                m_pitch = WheelieMax;
                m_pitchVel = -110f;
                m_wheelieRecover = true;
            }
            if (m_wheelieRecover && m_pitch < 5f) {
                m_wheelieRecover = false;
            }
            // Time is counted above 8 degrees and reported below 2, so a pitch between them
            // neither counts nor ends the run.
            if (m_pitch > 8f) {
                m_wheelieUp += dt;
            } else if (m_pitch < 2f && m_wheelieUp > 0f) {
                // Back on both wheels: tell the rider how long she held it.
                float seconds = m_wheelieUp;
                m_wheelieUp = 0f;
                // Only runs of 2 s or longer are reported, with the timer enabled, and only on the
                // rider's own client.
                if (seconds >= 2f && MotorModPlugin.WheelieTimer.Value && Player.m_localPlayer != null && GetUser() == Player.m_localPlayer.GetZDOID().UserID) {
                    bool best = seconds > s_bestWheelie;
                    if (best) {
                        s_bestWheelie = seconds;
                    }
                    MessageHud.instance?.ShowMessage(MessageHud.MessageType.TopLeft, $"Wheelie {seconds:0.0} s{(best ? ", best yet" : "")}", 0, null, false, true);
                }
            }
        }

        /// <summary>
        /// Finds the handlebar part and its steering axis, given by the
        /// "SteerAxisBottom" and "SteerAxisTop" markers in the model.
        /// </summary>
        private void SetupSteering()
        {
            if (m_visual == null) {
                return;
            }
            Transform bar = null, bottom = null, top = null;
            foreach (Transform t in m_visual.GetComponentsInChildren<Transform>(true)) {
                if (t.name == "Steer") {
                    bar = t;
                } else if (t.name == "SteerAxisBottom") {
                    bottom = t;
                } else if (t.name == "SteerAxisTop") {
                    top = t;
                }
            }
            if (bar == null || bottom == null || top == null || bar.parent == null) {
                return;
            }
            Transform barParent = bar.parent;
            m_steerPivot = barParent.InverseTransformPoint(bottom.position);
            // Axis runs bottom to top in the bar parent's space.
            m_steerAxis = (barParent.InverseTransformPoint(top.position) - m_steerPivot).normalized;
            m_steerBasePos = bar.localPosition;
            m_steerBaseRot = bar.localRotation;
            m_steerPart = bar;
        }

        /// <summary>
        /// Wheel spin follows speed over radius: 10 m/s on a 0.36 m wheel is about 27.8 rad/s,
        /// roughly 1592 degrees per second, wrapped into 0..360.
        /// </summary>
        private void UpdateVisuals(float dt, float steer)
        {
            m_wheelAngle = Mathf.Repeat(m_wheelAngle + (m_speed / Mathf.Max(0.05f, m_wheelRadius)) * Mathf.Rad2Deg * dt, 360f);
            if (m_steerPart != null) {
                // The bars turn less the faster the bike goes.
                BikeDefinition d = Definition;
                float top = d != null ? d.CfgTopSpeed.Value : 16f;
                // Bar lock blends from BarTurn at standstill to BarTurnFast at top speed.
                m_barLock = Mathf.Lerp(MotorModPlugin.BarTurn.Value, MotorModPlugin.BarTurnFast.Value,
                    Mathf.Clamp01(Mathf.Abs(m_speed) / Mathf.Max(1f, top)));
                // Limited by the per-side reach and turned at most 160 degrees per second.
                float want = Mathf.Clamp(Mathf.Clamp(steer, -1f, 1f) * m_barLock, -m_barReachLeft, m_barReachRight);
                m_barAngle = Mathf.MoveTowards(m_barAngle, want, 160f * dt);
                Quaternion twist = Quaternion.AngleAxis(m_barAngle, m_steerAxis);
                m_steerPart.localRotation = twist * m_steerBaseRot;
                // Rotates about the steering pivot, not the part's own origin, so the bars swing
                // round the head tube.
                m_steerPart.localPosition = m_steerPivot + twist * (m_steerBasePos - m_steerPivot);
            }
            if (m_wheelFront) {
                m_wheelFront.localRotation = Quaternion.AngleAxis(m_wheelAngle, m_frontAxle) * m_frontBaseRot;
            }
            if (m_wheelRear) {
                m_wheelRear.localRotation = Quaternion.AngleAxis(m_wheelAngle, m_rearAxle) * m_rearBaseRot;
            }
            if (m_visual) {
                BikeDefinition d = Definition;
                float top = d != null ? d.CfgTopSpeed.Value : 16f;
                float leanMax = d != null ? d.CfgLeanAngle.Value : 16f;
                float speedFraction = Mathf.Clamp01(Mathf.Abs(m_speed) / Mathf.Max(1f, top));
                // Lean grows with the square root of the speed fraction: quarter speed gives half
                // the maximum lean, opposite in sign to the steer.
                float want = -steer * leanMax * Mathf.Sqrt(speedFraction);
                // Eased, not snapped: visual only, nothing feeds this back into the ride.
                m_lean = Mathf.Lerp(m_lean, want, 4f * dt);
                // Pitch rotates the visual about the rear axle pivot so the front lifts while the
                // rear wheel stays put.
                Quaternion pitch = Quaternion.AngleAxis(-m_pitch, Vector3.right);
                m_visual.localRotation = pitch * Quaternion.AngleAxis(m_lean, Vector3.forward) * m_visualBaseRotation;
                m_visual.localPosition = m_pivot + pitch * (m_visualBasePos - m_pivot);
            }
        }

        public void ConsumeBlip()
        {
            BlipRequested = false;
        }

        /// <summary>
        /// Lamp changes follow the synced engine flag; a failure is logged once and the state
        /// recorded so it isn't retried every frame.
        /// </summary>
        private void Update()
        {
            if (m_nview == null || !m_nview.IsValid()) {
                return;
            }
            // The lamp follows the synced engine state on every client.
            bool engineOn = EngineOn;
            if (engineOn != m_lampOn) {
                try {
                    SetLamp(engineOn);
                } catch (System.Exception ex) {
                    m_lampOn = engineOn;
                    MotorModPlugin.Log.LogWarning($"headlight: {ex.Message}");
                }
            }
            long rider = GetUser();
            Player found = null;
            // The rider is found among local then all players; a rider out of range of this client
            // gives no match and the pose is detached.
            if (rider != 0) {
                Player me = Player.m_localPlayer;
                if (me && me.GetZDOID().UserID == rider) {
                    found = me;
                } else {
                    foreach (Player pl in Player.GetAllPlayers()) {
                        if (pl && pl.GetZDOID().UserID == rider) {
                            found = pl;
                            break;
                        }
                    }
                }
            }
            // On a change the old rider's pose is released and the seat placed before the new one
            // is attached.
            if (found != m_riderWithIK) {
                if (m_riderWithIK) {
                    RiderPose.Detach(m_riderWithIK);
                }
                m_riderWithIK = found;
                if (found) {
                    ApplySeatOffset();
                    RiderPose.Attach(found, this);
                }
            }
        }

        /// <summary>
        /// 0 means no rider, also returned without a valid net view.
        /// </summary>
        private long GetUser()
        {
            if (m_nview == null || !m_nview.IsValid()) {
                return 0;
            }
            return m_nview.GetZDO().GetLong(ZDOVars.s_user);
        }

        /// <summary>
        /// The rider counts only if their character ZDO is found within twice the use range, 8 m by
        /// default; a rider id with no character leaves this false.
        /// </summary>
        private void CalculateHaveValidUser()
        {
            m_haveValidUser = false;
            long userID = GetUser();
            if (userID == 0) {
                return;
            }
            foreach (ZDO zdo in ZNet.instance.GetAllCharacterZDOS()) {
                if (zdo.m_uid.UserID == userID) {
                    m_haveValidUser = Vector3.Distance(zdo.GetPosition(), transform.position) < m_maxUseRange * 2f;
                    break;
                }
            }
        }

        /// <summary>
        /// False for a null or destroyed humanoid; distance is measured to the seat.
        /// </summary>
        private bool InUseDistance(Humanoid human)
        {
            return human && Vector3.Distance(human.transform.position, GetPosition()) < m_maxUseRange;
        }
    }
}
