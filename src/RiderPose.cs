using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace MotorMod
{
    /// <summary>
    /// Poses the player on the bike. It seats the hips on the saddle and leans and twists the spine and
    /// chest with the bars. It puts both hands on the grips and curls the fingers around them. The feet go
    /// on the foot pegs, or lower toward the ground when the bike stands still. The pose is written in
    /// LateUpdate, after the animation.
    /// </summary>
    public class RiderPose : MonoBehaviour
    {
        public MotorcycleController m_bike;

        // The player, its animator and the bones, cached once in Attach.
        private Player m_player;
        private Animator m_anim;
        private Transform m_hips, m_spine, m_chest, m_lUpper, m_lLower, m_lHand, m_lPalm, m_rUpper, m_rLower, m_rHand, m_rPalm, m_lThigh, m_lShin, m_lFoot, m_rThigh, m_rShin, m_rFoot, m_lShoulder, m_rShoulder, m_neck, m_head;
        private Transform[] m_lFingers, m_rFingers;
        private Transform m_lToes, m_rToes;
        private float m_weight, m_autoLean, m_mountTime, m_feetDown;
        private bool m_seatAligned;

        // The surface found under each peg, negative infinity when none was found. NaN before the first search.
        public float m_footSurfaceL = float.NaN, m_footSurfaceR = float.NaN;

        // How far each ankle was set above the ground it stands on, and that ground's height.
        private float m_groundGapL = float.NaN, m_groundGapR = float.NaN;
        private float m_groundYL = float.NaN, m_groundYR = float.NaN;
        private float m_seatTopLocal = float.NaN;
        private float m_sitDepth = 0.10f;
        public string m_seatSource = "marker";
        private int m_appliedFrame = -1;

        // Each bone moved during the round, its rest rotation, and the rotation Apply left it at.
        private Transform[] m_touched = new Transform[0];
        private Quaternion[] m_rawRot = new Quaternion[0];
        private Quaternion[] m_setRot = new Quaternion[0];
        public static RiderPose Attach(Player player, MotorcycleController bike)
        {
            Animator anim = player.GetComponentInChildren<Animator>();
            // This local function reads anim when it is called. It is only called after the null
            // and humanoid check below.
            Transform Bi(HumanBodyBones b) => anim.GetBoneTransform(b);
            if (anim == null || !anim.isHuman) return null;
            RiderPose p = anim.GetComponent<RiderPose>() ?? anim.gameObject.AddComponent<RiderPose>();
            p.m_anim = anim;
            p.m_bike = bike;
            p.m_player = player;
            p.m_weight = 0f;
            p.m_autoLean = 0f;
            p.m_feetDown = 0f;
            p.m_mountTime = Time.time;
            p.m_seatAligned = false;
            // A remount searches the pegs of this bike again.
            p.m_footSurfaceL = p.m_footSurfaceR = float.NaN;
            p.m_hips = Bi(HumanBodyBones.Hips);
            p.m_spine = Bi(HumanBodyBones.Spine);
            // Rigs without a chest bone use the spine twice. The checks m_chest != m_spine below
            // keep the lean and twist from being applied to it two times.
            p.m_chest = Bi(HumanBodyBones.Chest) ?? Bi(HumanBodyBones.Spine);
            p.m_lUpper = Bi(HumanBodyBones.LeftUpperArm);
            p.m_lLower = Bi(HumanBodyBones.LeftLowerArm);
            p.m_lHand = Bi(HumanBodyBones.LeftHand);
            p.m_lPalm = Bi(HumanBodyBones.LeftMiddleProximal) ?? p.m_lHand;
            p.m_rUpper = Bi(HumanBodyBones.RightUpperArm);
            p.m_rLower = Bi(HumanBodyBones.RightLowerArm);
            p.m_rHand = Bi(HumanBodyBones.RightHand);
            p.m_rPalm = Bi(HumanBodyBones.RightMiddleProximal) ?? p.m_rHand;
            p.m_lThigh = Bi(HumanBodyBones.LeftUpperLeg);
            p.m_lShin = Bi(HumanBodyBones.LeftLowerLeg);
            p.m_lFoot = Bi(HumanBodyBones.LeftFoot);
            p.m_rThigh = Bi(HumanBodyBones.RightUpperLeg);
            p.m_rShin = Bi(HumanBodyBones.RightLowerLeg);
            p.m_rFoot = Bi(HumanBodyBones.RightFoot);
            p.m_lShoulder = Bi(HumanBodyBones.LeftShoulder);
            p.m_rShoulder = Bi(HumanBodyBones.RightShoulder);
            p.m_neck = Bi(HumanBodyBones.Neck);
            p.m_head = Bi(HumanBodyBones.Head);
            p.m_lToes = Bi(HumanBodyBones.LeftToes);
            p.m_rToes = Bi(HumanBodyBones.RightToes);
            // The four fingers of each hand, three bones each, in order from the knuckle out; the thumb is left out.
            p.m_lFingers = new[]
            {
                Bi(HumanBodyBones.LeftIndexProximal), Bi(HumanBodyBones.LeftIndexIntermediate), Bi(HumanBodyBones.LeftIndexDistal),
                Bi(HumanBodyBones.LeftMiddleProximal), Bi(HumanBodyBones.LeftMiddleIntermediate), Bi(HumanBodyBones.LeftMiddleDistal),
                Bi(HumanBodyBones.LeftRingProximal), Bi(HumanBodyBones.LeftRingIntermediate), Bi(HumanBodyBones.LeftRingDistal),
                Bi(HumanBodyBones.LeftLittleProximal), Bi(HumanBodyBones.LeftLittleIntermediate), Bi(HumanBodyBones.LeftLittleDistal)
            };
            p.m_rFingers = new[]
            {
                Bi(HumanBodyBones.RightIndexProximal), Bi(HumanBodyBones.RightIndexIntermediate), Bi(HumanBodyBones.RightIndexDistal),
                Bi(HumanBodyBones.RightMiddleProximal), Bi(HumanBodyBones.RightMiddleIntermediate), Bi(HumanBodyBones.RightMiddleDistal),
                Bi(HumanBodyBones.RightRingProximal), Bi(HumanBodyBones.RightRingIntermediate), Bi(HumanBodyBones.RightRingDistal),
                Bi(HumanBodyBones.RightLittleProximal), Bi(HumanBodyBones.RightLittleIntermediate), Bi(HumanBodyBones.RightLittleDistal)
            };
            // When the rig maps no finger bones, the palm is looked up by name and the fingers are taken
            // from the hand's children.
            if (p.m_lPalm == p.m_lHand) p.m_lPalm = FindChild(p.m_lHand, "Middle1") ?? p.m_lHand;
            // A palm equal to the hand means no middle knuckle was mapped. Grip and Solve then
            // have no separate end point, so a child named as a middle knuckle is tried.
            if (p.m_rPalm == p.m_rHand) p.m_rPalm = FindChild(p.m_rHand, "Middle1") ?? p.m_rHand;
            if (Array.TrueForAll(p.m_lFingers, f => f == null)) p.m_lFingers = FingerTransforms(p.m_lHand, p.m_lPalm);
            if (Array.TrueForAll(p.m_rFingers, f => f == null)) p.m_rFingers = FingerTransforms(p.m_rHand, p.m_rPalm);
            p.enabled = true;
            return p;
        }

        public static void Detach(Player player)
        {
            Animator anim = player ? player.GetComponentInChildren<Animator>() : null;
            RiderPose p = anim ? anim.GetComponent<RiderPose>() : null;
            if (p) Destroy(p);
        }

        /// <summary>The left palm bone.</summary>
        public Transform LeftPalm => m_lPalm;

        /// <summary>The right palm bone.</summary>
        public Transform RightPalm => m_rPalm;

        // Collects every bone the pose writes and records its current rotation as the rest pose.
        private void CollectTouched()
        {
            var list = new List<Transform> { m_spine, m_chest, m_neck, m_head,
                m_lShoulder, m_rShoulder, m_lUpper, m_lLower, m_lHand, m_rUpper, m_rLower, m_rHand,
                m_lThigh, m_lShin, m_lFoot, m_rThigh, m_rShin, m_rFoot };
            if (m_lFingers != null) list.AddRange(m_lFingers);
            if (m_rFingers != null) list.AddRange(m_rFingers);
            // Bones the rig does not map come back as null. They are dropped here, so every entry
            // of the three arrays lines up and is non-null.
            list.RemoveAll(x => x == null);
            m_touched = list.ToArray();
            m_rawRot = new Quaternion[m_touched.Length];
            m_setRot = new Quaternion[m_touched.Length];
            // The set rotations start equal to the rest rotations. The first Apply therefore sees
            // the bones as untouched and restores them to themselves.
            for (int i = 0; i < m_touched.Length; i++) { m_rawRot[i] = m_touched[i].localRotation; m_setRot[i] = m_rawRot[i]; }
        }

        private void LateUpdate() => Apply();

        public string Status()
        {
            float d = (m_hips && m_bike && m_bike.m_seatMarker) ? Vector3.Distance(m_hips.position, m_bike.m_seatMarker.position) : -1f;
            return $"weight {m_weight:0.00} autoLean {m_autoLean:0.0} seatAligned {m_seatAligned} hipsToSeat {d:0.00} m sinceMount {Time.time - m_mountTime:0.0} s";
        }

        public void Apply()
        {
            // Runs at most once per frame. LateUpdate calls it and outside callers may too; a
            // second pass in the same frame would stack the lean, twist and curl onto bones
            // already posed.
            if (m_appliedFrame == Time.frameCount) return;
            m_appliedFrame = Time.frameCount;
            if (m_bike == null || m_hips == null) return;
            // Filled on the first real Apply, not in Attach, so the rest rotations recorded are
            // the animated ones of a frame in which the bones exist.
            if (m_touched.Length == 0) CollectTouched();
            // When the bones are still where the last Apply left them, they go back to the rest pose first;
            // otherwise something else has rewritten the body, and that becomes the rest pose.
            if (m_touched.Length > 0 && m_touched[0].localRotation == m_setRot[0] && m_touched[m_touched.Length - 1].localRotation == m_setRot[m_touched.Length - 1])
            {
                for (int i = 0; i < m_touched.Length; i++) m_touched[i].localRotation = m_rawRot[i];
                m_restoredFrames++;
            }
            else for (int i = 0; i < m_touched.Length; i++) m_rawRot[i] = m_touched[i].localRotation;
            // The rotations left behind are recorded even if ApplyPose throws. The next frame then
            // compares against what the bones actually hold.
            try { ApplyPose(); }
            finally { for (int i = 0; i < m_touched.Length; i++) m_setRot[i] = m_touched[i].localRotation; }
        }

        private void ApplyPose()
        {
            if (m_bike == null || m_hips == null) return;
            BikeDefinition def = m_bike.m_definition;
            Transform frame = Frame;
            float dt = Time.deltaTime;
            // Keeps the attached player on the attach point.
            if (m_player && m_bike.m_attachPoint && m_player.IsAttached())
                m_player.transform.SetPositionAndRotation(m_bike.m_attachPoint.position, m_bike.m_attachPoint.rotation);
            // The pose fades in over a third of a second after mounting. Every rotation below is
            // scaled by this weight.
            m_weight = Mathf.MoveTowards(m_weight, 1f, dt * 3f);
            Vector3 fwd = frame.forward;
            Vector3 up = frame.up;
            Vector3 right = frame.right;
            // Seated once, shortly after mounting: the attach point is moved so that the hips sit on the seat surface.
            if (!m_seatAligned && Time.time - m_mountTime > 0.6f
                && m_bike.m_attachPoint != null && m_bike.m_seatMarker != null)
            {
                Vector3 local = frame.InverseTransformPoint(m_bike.m_seatMarker.position);
                float top = SeatTop(frame, local, 0.06f);
                m_seatTopLocal = top;
                m_sitDepth = MotorModPlugin.SitDepth.Value;
                m_seatSource += SitDepthNote();
                float offset = def != null ? def.SeatOffsetUp.Value : 0f;
                // With no readable seat mesh, the sit depth is measured from the marker itself,
                // which already stands SeatOffsetUp higher (ApplySeatOffset).
                Vector3 want = float.IsNaN(top)
                    ? m_bike.m_seatMarker.position + up * m_sitDepth
                    : frame.TransformPoint(new Vector3(local.x, top + m_sitDepth + offset, local.z));
                // The attach point moves by the hips' error, so the hips land on the wanted point.
                // For example, hips 4 cm below the target raise the attach point by 4 cm.
                m_bike.m_attachPoint.position += want - m_hips.position;
                m_seatAligned = true;
            }
            float targetLean = (def != null ? def.CfgLean.Value : 10f) + m_autoLean;
            // Lean forward, split between spine and chest, then turn the upper body with the bars.
            if (m_spine) m_spine.rotation = Quaternion.AngleAxis(targetLean * 0.5f * m_weight, right) * m_spine.rotation;
            if (m_chest && m_chest != m_spine) m_chest.rotation = Quaternion.AngleAxis(targetLean * 0.5f * m_weight, right) * m_chest.rotation;
            float twist = Twist(m_bike.BarAngle);
            if (m_spine) m_spine.rotation = Quaternion.AngleAxis(twist * 0.40f, up) * m_spine.rotation;
            if (m_chest && m_chest != m_spine) m_chest.rotation = Quaternion.AngleAxis(twist * 0.60f, up) * m_chest.rotation;
            // Neck and head counter the lean, capped at 40 degrees.
            float headRoll = Mathf.Min(targetLean * 0.8f, 40f) * m_weight;
            if (m_neck) m_neck.rotation = Quaternion.AngleAxis(-headRoll * 0.45f, right) * m_neck.rotation;
            if (m_head) m_head.rotation = Quaternion.AngleAxis(-headRoll * 0.55f, right) * m_head.rotation;
            // Hands on the grips.
            if (MotorModPlugin.HandsOnBars.Value && m_bike.m_gripLeft && m_bike.m_gripRight)
            {
                float lR = ArmReach(m_lUpper, m_lLower, m_lPalm);
                // The distance from the shoulder to the farther grip beyond what the arm can do is what leans.
                float further = Mathf.Max((m_bike.m_gripLeft.position - m_lUpper.position).magnitude,
                    (m_bike.m_gripRight.position - m_rUpper.position).magnitude);
                // Past 97% of the arm's length, each metre still short adds 90 degrees of lean.
                // For example, a grip 0.70 m away with a 0.60 m arm gives 0.70 - 0.582 = 0.118 m,
                // about 10.6 degrees more. Within reach, the lean eases back by 20 degrees a
                // second.
                float wantLean = further > lR * 0.97f ? m_autoLean + (further - lR * 0.97f) * 90f : m_autoLean - 20f * dt;
                // The configured maximum is held to 0 to 70 degrees. The lean also moves at most
                // 60 degrees a second and never goes below zero.
                float cap = def != null ? Mathf.Clamp(def.CfgLeanMax.Value, 0f, 70f) : 30f;
                m_autoLean = Mathf.Clamp(Mathf.MoveTowards(m_autoLean, wantLean, 60f * dt), 0f, cap);
                // Both shoulders use the left arm's length.
                Shoulder(m_lShoulder, m_lUpper, m_bike.m_gripLeft.position, lR);
                Shoulder(m_rShoulder, m_rUpper, m_bike.m_gripRight.position, lR);
                // The grips turn with the bars.
                Quaternion turn = m_bike.BarTurn;
                Vector3 gFwd = turn * fwd, gRight = turn * right, gUp = turn * up;
                Grip(m_lHand, m_lPalm, gFwd, gUp);
                Grip(m_rHand, m_rPalm, gFwd, gUp);
                Vector3 gAlong = (m_bike.m_gripRight.position - m_bike.m_gripLeft.position).normalized;
                float lReach = ArmReach(m_lUpper, m_lLower, m_lPalm);
                float rReach = ArmReach(m_rUpper, m_rLower, m_rPalm);
                // The hand target sits 6 cm inward along the bar and 2 cm above the grip point.
                // The inward direction flips sign per side.
                Vector3 lTarget = Follow(m_lUpper.position, m_bike.m_gripLeft.position + gRight * 0.06f + gUp * 0.02f, gAlong, lReach, 1f, out float lOut);
                Vector3 rTarget = Follow(m_rUpper.position, m_bike.m_gripRight.position - gRight * 0.06f + gUp * 0.02f, -gAlong, rReach, -1f, out float rOut);
                // The limit worked out for the left hand is stored in m_barReachRight, and the
                // right hand's in m_barReachLeft. Follow's sign, +1 for the left, turns the bars
                // toward positive angles.
                m_bike.m_barReachRight = lOut;
                m_bike.m_barReachLeft = rOut;
                // The pole sits outward and below the grip, so the elbows bend out and down.
                Solve(m_lUpper, m_lLower, m_lPalm, lTarget, m_bike.m_gripLeft.position - gRight * 0.6f - gUp * 0.5f, m_weight);
                Solve(m_rUpper, m_rLower, m_rPalm, rTarget, m_bike.m_gripRight.position + gRight * 0.6f - gUp * 0.5f, m_weight);
                Curl(m_lFingers, gUp);
                Curl(m_rFingers, gUp);
            }
            else { m_bike.m_barReachRight = 90f; m_bike.m_barReachLeft = 90f; }
            // Both feet rest on the foot pegs, following them every frame.
            if (m_bike.m_footLeft && m_bike.m_footRight && m_lThigh && m_rThigh)
            {
                float ankle = MotorModPlugin.AnkleHeight.Value;
                Vector3 lg = FootTarget(m_bike.m_footLeft.position, ref m_footSurfaceL);
                Vector3 rg = FootTarget(m_bike.m_footRight.position, ref m_footSurfaceR);
                bool lFound = !float.IsNaN(m_footSurfaceL) && !float.IsNegativeInfinity(m_footSurfaceL);
                bool rFound = !float.IsNaN(m_footSurfaceR) && !float.IsNegativeInfinity(m_footSurfaceR);
                if (lFound || rFound)
                {
                    // With both pegs on a surface, the higher one sets the height for both feet,
                    // so they stay level in the bike's frame.
                    float pegs = (lFound && rFound) ? Mathf.Max(m_footSurfaceL, m_footSurfaceR) : lFound ? m_footSurfaceL : m_footSurfaceR;
                    Vector3 lLocal = frame.InverseTransformPoint(lg), rLocal = frame.InverseTransformPoint(rg);
                    lLocal.y = pegs; rLocal.y = pegs;
                    lg = frame.TransformPoint(lLocal); rg = frame.TransformPoint(rLocal);
                }
                // The found point is where the sole rests. The ankle bone sits the configured
                // height above it.
                lg += up * ankle; rg += up * ankle;
                Vector3 toes = fwd - up * 0.1f;
                Vector3 toesR = toes;

                // At a standstill the feet come down toward the ground.
                bool stopped = Mathf.Abs(m_bike.Speed) < 0.5f && !m_bike.IsOnWater && !m_bike.OnWaterSynced
                    && Mathf.Abs(m_bike.Pitch) < 5f;
                // The feet take 0.4 s to come fully down or back up. The speed, water and pitch
                // limits keep them on the pegs while riding, floating or parked on a slope.
                m_feetDown = Mathf.MoveTowards(m_feetDown, stopped ? 1f : 0f, dt * 2.5f);
                // Reset every frame, so Measure reports ground gaps only for frames where a foot
                // was grounded.
                m_groundGapL = m_groundGapR = float.NaN;
                if (m_feetDown > 0f)
                {
                    // The left leg's length is used for both legs.
                    float legs = (m_lShin.position - m_lThigh.position).magnitude + (m_lFoot.position - m_lShin.position).magnitude;
                    float toeLeg = m_lToes ? (m_lToes.position - m_lFoot.position).magnitude : 0.15f;
                    GroundFoot(m_lThigh.position, -right, fwd, ankle, legs, toeLeg, ref lg, ref toes, ref m_groundGapL, ref m_groundYL);
                    // The right foot's toe direction is carried in toesR, the left one in toes;
                    // both start from the same vector.
                    GroundFoot(m_rThigh.position, right, fwd, ankle, legs, toeLeg, ref rg, ref toesR, ref m_groundGapR, ref m_groundYR);
                }
                // Poles set ahead of, above and outside each foot bend the knees forward and
                // outward.
                Solve(m_lThigh, m_lShin, m_lFoot, lg, lg - right * 0.25f + fwd * 0.5f + up * 0.6f, m_weight);
                Solve(m_rThigh, m_rShin, m_rFoot, rg, rg + right * 0.25f + fwd * 0.5f + up * 0.6f, m_weight);
                Level(m_lFoot, m_lToes, toes);
                Level(m_rFoot, m_rToes, toesR);
            }
        }

        // The bike's frame when it has one, else the bike's own transform.
        private Transform Frame =>
            m_bike.BikeFrame != null ? m_bike.BikeFrame : m_bike.transform;

        // The point on the surface under a peg, searched once; the peg itself when there is no surface.
        private Vector3 FootTarget(Vector3 peg, ref float surface)
        {
            Transform frame = Frame;
            if (float.IsNaN(surface))
            {
                Vector3 lp = frame.InverseTransformPoint(peg);
                float top = SeatTop(frame, new Vector3(lp.x, lp.y - 0.17f, lp.z), 0.1f);
                // A surface is accepted only from 20 cm below the peg to 3 cm above it. The search
                // starts 17 cm below the peg, so the mesh window of +0.25 to -0.35 m around that
                // point is wider than what is kept.
                surface = float.IsNaN(top) || top > lp.y + 0.03f || top < lp.y - 0.2f
                    ? float.NegativeInfinity : top;
            }
            // The search runs once per mount. Negative infinity marks that nothing was found, and
            // that is never searched again.
            if (float.IsNegativeInfinity(surface)) return peg; // no floor under this peg: keep the pose
            Vector3 local = frame.InverseTransformPoint(peg);
            local.y = surface;
            return frame.TransformPoint(local);
        }

        // A bone anywhere under a root whose name ends with the given suffix.
        private static Transform FindChild(Transform root, string nameEnd)
        {
            if (!root) return null;
            foreach (Transform t in root.GetComponentsInChildren<Transform>())
                if (t != root && t.name.EndsWith(nameEnd)) return t;
            return null;
        }

        // All finger links under a hand, leaving out end bones, thumbs and attachment points.
        private static Transform[] FingerTransforms(Transform hand, Transform knuckle)
        {
            var links = new List<Transform>();
            if (!hand) return links.ToArray();
            foreach (Transform t in hand.GetComponentsInChildren<Transform>())
            {
                if (t == hand) continue;
                string n = t.name.ToLowerInvariant();
                // Names are compared in lower case. The remaining children come in hierarchy
                // order, not grouped by finger.
                if (n.EndsWith("_end") || n.Contains("thumb") || n.Contains("attach") || n.Contains("weapon") || n.Contains("shield") || n.Contains("tool")) continue;
                links.Add(t);
            }
            return links.ToArray();
        }

        // Turns a foot so that its toes point along the given direction.
        private void Level(Transform foot, Transform toes, Vector3 toeDir)
        {
            if (!foot || !toes) return;
            Vector3 from = toes.position - foot.position;
            // Near-zero vectors give no defined rotation, so the foot is left as it is.
            if (from.sqrMagnitude < 1e-8f || toeDir.sqrMagnitude < 1e-8f) return;
            foot.rotation = Quaternion.Slerp(Quaternion.identity, Quaternion.FromToRotation(from, toeDir.normalized), m_weight) * foot.rotation;
        }

        // Brings one foot down to the ground beside the bike: finds the highest surface under the leg that
        // is not part of the bike, sets the ankle above it within the leg's length, and lays the toes down.
        // When nothing is found the leg keeps the pose.
        private void GroundFoot(Vector3 hip, Vector3 side, Vector3 fwd, float ankle, float leg, float toe,
            ref Vector3 target, ref Vector3 toes, ref float gap, ref float groundOut)
        {
            // The ray starts 26 cm out to the side, 8 cm forward and 30 cm up from the hip. It
            // reaches 2.2 m down, and hits on the bike's own colliders are ignored.
            Vector3 from = hip + side * 0.26f + fwd * 0.08f + Vector3.up * 0.3f;
            float found = float.NegativeInfinity; // the highest surface under the leg
            foreach (RaycastHit h in Physics.RaycastAll(from, Vector3.down, 2.2f, MotorcycleController.s_groundMask))
                if (!h.collider.transform.IsChildOf(m_bike.transform) && h.point.y > found) found = h.point.y;
            if (float.IsNegativeInfinity(found)) return; // no floor under this leg: keep the pose
            // The ankle never further from the hip than the leg is long.
            Vector3 ground = new Vector3(from.x, found, from.z) + Vector3.up * ankle;
            Vector3 off = ground - hip;
            float stretch = off.magnitude;
            // The ankle is pulled back toward the hip to the leg's length. For example, a 1.0 m
            // offset with a 0.9 m leg is scaled to 0.9 m.
            if (stretch > leg) ground = hip + off * (leg / stretch);
            // The toe rests on the ground ahead of the ankle, or points straight down when there is no room.
            float rise = Mathf.Max(0f, ground.y - found - 0.01f);
            Vector3 flat = Vector3.ProjectOnPlane(fwd, Vector3.up).normalized;
            // The toe forms a right triangle with the ground. For a toe 0.15 m long with the ankle
            // 0.09 m up, that is 0.12 m forward and 0.09 m down.
            Vector3 toeDir = rise < toe ? flat * Mathf.Sqrt(toe * toe - rise * rise) - Vector3.up * rise
                : -Vector3.up;
            target = Vector3.Lerp(target, ground, m_feetDown);
            toes = Vector3.Slerp(toes.normalized, toeDir.normalized, m_feetDown);
            // The gap is in centimetres, measured from the ankle with its standing height taken
            // off.
            gap = (ground.y - ankle - found) * 100f;
            groundOut = found;
        }
        // Rolls the hand so that the palm lies along the grip.
        private void Grip(Transform hand, Transform knuckle, Vector3 fwd, Vector3 up)
        {
            // With no separate knuckle there is no palm direction to turn.
            if (!hand || !knuckle || hand == knuckle) return;
            Vector3 cur = knuckle.position - hand.position;
            if (cur.sqrMagnitude < 1e-8f) return;
            // The palm points forward along the turned bars and tips down by 0.45 of up.
            Vector3 want = (fwd - up * 0.45f).normalized;
            hand.rotation = Quaternion.Slerp(Quaternion.identity, Quaternion.FromToRotation(cur, want), m_weight) * hand.rotation;
        }

        // Each link bends about the axis across the grip, so the fingers curl around it. A rig of twelve
        // bones (four fingers of three) bends each joint by its own amount.
        private static void Curl(Transform[] fingers, Vector3 up)
        {
            if (fingers == null) return;
            float[] caps = { 50f, 70f, 45f };
            // With exactly twelve bones the array is taken as four fingers of three. The next bone
            // in the array is then the joint, and i % 3 < 2 keeps i + 1 within the array.
            bool tripled = fingers.Length == 12;
            for (int i = 0; i < fingers.Length; i++)
            {
                Transform link = fingers[i];
                if (!link) continue;
                Transform joint = tripled
                    ? (i % 3 < 2 ? fingers[i + 1] : null) // the third bone is the tip
                    : (link.childCount > 0 ? link.GetChild(0) : null);
                // Without a child joint, the direction runs from the parent to the link.
                Vector3 fwd = joint ? joint.position - link.position : link.position - link.parent.position;
                // The three joints bend 50, 70 and 45 degrees from the knuckle out. Other layouts
                // bend every link 55 degrees. The curl ignores the weight.
                float cap = tripled ? caps[i % 3] : 55f;
                if (fwd.sqrMagnitude < 1e-8f) continue;
                Vector3 axis = Vector3.Cross(fwd.normalized, -up);
                // A link pointing along up gives no bend axis and is skipped.
                if (axis.sqrMagnitude < 1e-6f) continue;
                link.rotation = Quaternion.AngleAxis(cap, axis.normalized) * link.rotation;
            }
        }

        // The top of the seat: the highest readable mesh vertex near the given local point, within the
        // radius. NaN when no mesh vertex is found there.
        private float SeatTop(Transform root, Vector3 local, float radius)
        {
            float top = float.NaN;
            int n = 0;
            foreach (var f in (m_bike.m_visual ? m_bike.m_visual : root).GetComponentsInChildren<MeshFilter>())
            {
                Mesh mesh = f.sharedMesh;
                if (mesh == null || !mesh.isReadable) continue;
                var verts = mesh.vertices;
                var toLocal = root.worldToLocalMatrix;
                var model = f.transform.localToWorldMatrix;
                float r2 = radius * radius;
                for (int i = 0; i < verts.Length; i++)
                {
                    Vector3 p = toLocal.MultiplyPoint3x4(model.MultiplyPoint3x4(verts[i]));
                    float dx = p.x - local.x, dz = p.z - local.z;
                    // Only vertices within the radius around the point count, and only from 0.35 m
                    // below it to 0.25 m above it.
                    if (dx * dx + dz * dz > r2 || p.y > local.y + 0.25f || p.y < local.y - 0.35f) continue;
                    if (float.IsNaN(top) || p.y > top) top = p.y;
                    n++;
                }
            }
            // The source text is rewritten on every call, including the peg searches.
            m_seatSource = float.IsNaN(top) ? "marker (mesh not readable)" : $"mesh ({n} vertices)";
            return top;
        }

        // How far below the hips the rider's own baked meshes reach, for the log.
        private string SitDepthNote()
        {
            try
            {
                float lowest = float.MaxValue;
                Vector3 hip = m_hips.position;
                int n = 0;
                foreach (SkinnedMeshRenderer r in m_anim.GetComponentsInChildren<SkinnedMeshRenderer>())
                {
                    Mesh baked = new Mesh();
                    r.BakeMesh(baked);
                    Vector3[] v = baked.vertices;
                    Matrix4x4 l2w = r.transform.localToWorldMatrix;
                    n += v.Length;
                    for (int i = 0; i < v.Length; i++)
                    {
                        Vector3 p = l2w.MultiplyPoint3x4(v[i]);
                        float dx = p.x - hip.x, dz = p.z - hip.z;
                        // 0.0225 is 0.15 m squared, so vertices within 15 cm of the hips sideways
                        // and up to 30 cm below them are kept.
                        if (dx * dx + dz * dz > 0.0225f || p.y > hip.y || p.y < hip.y - 0.3f || p.y >= lowest) continue;
                        lowest = p.y;
                    }
                    // Each baked mesh is a new object and is destroyed here once it has been read.
                    Destroy(baked);
                }
                // Prints -1 when no vertex fell inside the window.
                return $"; rider meshes {n} verts, lowest {(lowest == float.MaxValue ? -1f : (hip.y - lowest) * 100f):0.0} cm under the hips";
            }
            catch (Exception e) { return "; rider mesh unreadable: " + e.Message; }
        }

        // Where the pose ended up: hands and feet against their targets, the seat, the yaw, the reach,
        // the lean, the bars and the feet.
        public string Measure()
        {
            if (m_bike == null || m_hips == null) return "no pose";
            Transform frame = Frame;
            string Gap(Transform bone, Transform target)
            {
                if (bone == null || target == null) return "n/a";
                Vector3 d = frame.InverseTransformVector(bone.position - target.position);
                return $"side {d.x * 100:+0.0} up {d.y * 100:+0.0} fwd {d.z * 100:+0.0} cm";
            }
            string FootNote(float surface, Transform peg)
            {
                if (float.IsNaN(surface)) return "";
                if (float.IsNegativeInfinity(surface)) return " (no surface under the peg point)";
                return $" (on surface {(surface - frame.InverseTransformPoint(peg.position).y) * 100:+0.0} cm from the peg point)";
            }
            float hipY = frame.InverseTransformPoint(m_hips.position).y;
            string sit = float.IsNaN(m_seatTopLocal) ? "seat surface unknown" : $"hips {(hipY - m_seatTopLocal) * 100:0.0} cm above the seat surface (sit depth {m_sitDepth * 100:0.0} cm, {m_seatSource})";
            // Signed angles about the bike's own up.
            float hipsYaw = Vector3.SignedAngle(frame.forward, Vector3.ProjectOnPlane(m_hips.forward, frame.up), frame.up);
            string bars = $"bars {m_bike.BarAngle:+0.0;-0.0} deg (lock {m_bike.BarLock:0.0}, the hands allow right {m_bike.m_barReachRight:0.0} left {m_bike.m_barReachLeft:0.0})";
            float chestYaw = m_chest ? Vector3.SignedAngle(frame.forward, Vector3.ProjectOnPlane(m_chest.forward, frame.up), frame.up) : 0f;
            float reach = ArmReach(m_lUpper, m_lLower, m_lPalm);
            float needL = (m_bike.m_gripLeft ? (m_bike.m_gripLeft.position - m_lUpper.position).magnitude : 0f);
            float needR = (m_bike.m_gripRight ? (m_bike.m_gripRight.position - m_rUpper.position).magnitude : 0f);
            int fingers = 0;
            foreach (Transform b in m_lFingers ?? new Transform[0]) if (b) fingers++;
            string ground = float.IsNaN(m_groundGapL) ? "" : $", ankle higher than flat L {m_groundGapL:0.0} R {m_groundGapR:0.0} cm, toes above ground L {ToeAbove(m_lToes, m_lFoot, m_groundYL):0.0} R {ToeAbove(m_rToes, m_rFoot, m_groundYR):0.0} cm";
            return $"restoredFrames {m_restoredFrames} fingerBones {fingers} | handL {Gap(m_lPalm, m_bike.m_gripLeft)} | handR {Gap(m_rPalm, m_bike.m_gripRight)} | footL {Gap(m_lFoot, m_bike.m_footLeft)}{FootNote(m_footSurfaceL, m_bike.m_footLeft)} | footR {Gap(m_rFoot, m_bike.m_footRight)}{FootNote(m_footSurfaceR, m_bike.m_footRight)} | {sit} | yaw hips {hipsYaw:+0.0} chest {chestYaw:+0.0} deg | reach {reach * 100:0.0} cm need L {needL * 100:0.0} R {needR * 100:0.0} | lean {m_autoLean:0.0} | {bars} | feet down {m_feetDown:0.00}{ground}";
        }

        // The toes' height above the ground found under the foot, in centimetres.
        private static float ToeAbove(Transform toes, Transform foot, float groundY) =>
            ((toes ? toes : foot).position.y - groundY) * 100f;

        // When the grip lies beyond the arm's length, the shoulder turns toward it, at most 35 degrees.
        private void Shoulder(Transform shoulder, Transform upper, Vector3 grip, float reach)
        {
            if (!shoulder || !upper) return;
            // Past 99% of the arm's length, the shoulder turns 150 degrees per metre short. For
            // example, 0.1 m short gives 15 degrees, and the turn stops at 35 degrees.
            float drop = (grip - upper.position).magnitude - reach * 0.99f;
            if (drop <= 0f) return;
            Vector3 lift = Vector3.Cross(upper.position - shoulder.position, grip - shoulder.position);
            if (lift.sqrMagnitude < 1e-6f) return;
            shoulder.rotation = Quaternion.AngleAxis(Mathf.Min(35f, drop * 150f) * m_weight, lift.normalized) * shoulder.rotation;
        }

        // How far the upper body turns for a bar angle.
        private float Twist(float barAngle)
        {
            // The bars count up to plus or minus 40 degrees, so the body turns at most 36 degrees.
            return Mathf.Clamp(barAngle, -40f, 40f) * 0.9f * m_weight;
        }

        // Slides the hand target along the bar until the arm reaches it, and works out how far the bars can
        // turn toward this side before the hand, with the body turning along, can no longer follow the grip.
        private Vector3 Follow(Vector3 shoulder, Vector3 target, Vector3 inward, float reach, float sign, out float limit)
        {
            limit = 90f;
            if (m_bike.SteerPart == null) return target;
            float slack;
            float now = m_bike.BarAngle;
            Vector3 up = Frame.up;
            Vector3 spine = m_spine ? m_spine.position : shoulder, chest = m_chest ? m_chest.position : spine;
            // Where the shoulder would be with the bars at the given angle, the body turning along.
            Vector3 ShoulderAt(float turn)
            {
                // Only the change from the current bar angle counts, because the bones already
                // carry the present twist.
                float twistChange = Twist(turn) - Twist(now);
                Quaternion bend = Quaternion.AngleAxis(twistChange * 0.4f, up);
                Quaternion whole = Quaternion.AngleAxis(twistChange * 0.6f, up);
                Vector3 top = spine + bend * (chest - spine);
                Vector3 socket = spine + bend * (shoulder - spine);
                return top + whole * (socket - top);
            }
            // How far the target stands past the arm's reach (negative inside it).
            float Short(Vector3 s, Vector3 t) => (t - s).magnitude - reach;
            // Slides the target along the given direction, a centimetre at a time, until it is within reach.
            Vector3 Slide(Vector3 s, Vector3 t, Vector3 dir)
            {
                // The target moves at most 6 cm.
                for (int n = 0; n < 6 && Short(s, t) > slack; n++) t += dir * 0.01f;
                return t;
            }
            float start = Short(ShoulderAt(0f), m_bike.BarPointAt(target, 0f));
            // Any shortfall already present with the bars straight is allowed, plus 1 cm, so an
            // arm already short does not give a zero limit.
            slack = Mathf.Max(0f, start) + 0.01f;
            float prev = start - slack;
            // The bars are tried one degree at a time up to the lock.
            for (float d = 1f; d <= m_bike.BarLock + 0.5f; d++)
            {
                float turn = sign * d;
                Vector3 shoulderAt = ShoulderAt(turn);
                Vector3 gripAt = m_bike.BarPointAt(target, turn);
                Vector3 dir = m_bike.BarPointAt(target + inward, turn) - gripAt;
                float left = Short(shoulderAt, Slide(shoulderAt, gripAt, dir)) - slack;
                // The limit lies between the last degree that fit and the first that did not. For
                // example, -0.02 at 4 degrees and 0.01 at 5 degrees gives 4 + 0.02 / 0.03, about
                // 4.67 degrees.
                if (left > 0f) { limit = d - 1f + Mathf.Clamp01(-prev / Mathf.Max(0.0001f, left - prev)); break; }
                prev = left;
            }
            return Slide(shoulder, target, inward);
        }

        /// <summary>
        /// Puts the bars' limits back to 90 once this pose is gone, so they no longer hold a limit
        /// from hands that are no longer there.
        /// </summary>
        private void OnDestroy() { if (m_bike != null) { m_bike.m_barReachRight = 90f; m_bike.m_barReachLeft = 90f; } }

        // The length of a two-bone limb; 0.6 m when a bone is missing.
        private static float ArmReach(Transform upper, Transform lower, Transform end)
        {
            // A missing bone gives the 0.6 m default instead of zero, which keeps the lean and
            // slide from treating the arm as too short.
            if (!upper || !lower || !end) return 0.6f;
            return (lower.position - upper.position).magnitude + (end.position - lower.position).magnitude;
        }

        // Two-bone solve: bends the middle joint toward the pole so that the end bone reaches the target,
        // blended by the weight.
        private static void Solve(Transform upper, Transform lower, Transform end, Vector3 target, Vector3 pole, float weight)
        {
            if (upper == null || lower == null || end == null) return;
            // The weight blends the target from where the end bone already is, so a weight of 0
            // leaves the limb as it is.
            target = Vector3.Lerp(end.position, target, weight);
            Vector3 root = upper.position;
            Vector3 joint = lower.position;
            float upperLen = (joint - root).magnitude;
            float lowerLen = (end.position - joint).magnitude;
            if (upperLen < 0.0001f || lowerLen < 0.0001f) return;
            Vector3 toTarget = target - root;
            float dist = toTarget.magnitude;
            if (dist < 0.0001f) return;
            // Kept just inside the reachable range, so the triangle always closes. Out of reach,
            // the limb straightens toward the target.
            dist = Mathf.Clamp(dist, Mathf.Abs(upperLen - lowerLen) + 0.001f, upperLen + lowerLen - 0.001f);
            Vector3 dir = toTarget.normalized;
            Vector3 bend = Vector3.ProjectOnPlane(pole - root, dir);
            // When the pole lies on the line to the target, the current elbow direction is used,
            // then world up.
            if (bend.sqrMagnitude < 0.0001f) bend = Vector3.ProjectOnPlane(joint - root, dir);
            if (bend.sqrMagnitude < 1e-6f) bend = Vector3.ProjectOnPlane(Vector3.up, dir);
            bend.Normalize();
            // Law of cosines for the upper bone's angle. For example, bones of 0.3 and 0.3 with
            // the target 0.42 away give cos 0.7, about 45.6 degrees.
            float cos = Mathf.Clamp((upperLen * upperLen + dist * dist - lowerLen * lowerLen) / (2f * upperLen * dist), -1f, 1f);
            float sin = Mathf.Sqrt(Mathf.Max(0f, 1f - cos * cos));
            Vector3 elbow = root + dir * (upperLen * cos) + bend * (upperLen * sin);
            upper.rotation = Quaternion.FromToRotation(joint - root, elbow - root) * upper.rotation;
            lower.rotation = Quaternion.FromToRotation(end.position - lower.position, target - lower.position) * lower.rotation;
        }

        public int m_restoredFrames;
    }
}
