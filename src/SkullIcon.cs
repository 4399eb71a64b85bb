/*
 * Makes an inventory sprite by rendering a temporary copy of a skull's worn model with a throwaway
 * camera and light. The copy is moved far above the origin, stripped of scripts, colliders and its
 * trail flames, and moved to layer 31, which the camera and light alone cull to. Camera distance
 * and angle come from the model's mesh bounds together with Yaw, Pitch and Fill. The flames are
 * pre-simulated for Flames seconds, and the frame is read back into a new texture. Fog, the active
 * render texture and every temporary object are restored or destroyed in finally, whatever the
 * outcome.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;

namespace MotorMod
{
    /// <summary>
    /// Renders each skull's inventory icon from its worn model.
    /// </summary>
    internal static class SkullIcon
    {
        /// <summary>
        /// Camera angles, framing and flame time used for the icon.
        /// </summary>
        public static float Yaw = 35f, Pitch = 15f, Fill = 0.56f, Flames = 2f;

        // Never rendered by any game camera, so the copy is invisible in the
        // world even if the render below is somehow interrupted.
        private const int Layer = 31;
        private const float Fov = 30f;

        /// <summary>The worn model rendered to a sprite, or null if there is none.</summary>
        public static Sprite Render(GameObject item, int size)
        {
            // This is the holder that FlamingSkulls names "skull". An item without it gets no
            // icon.
            Transform worn = item.transform.Find("attach/skull");
            if (worn == null) return null;
            Camera camera = null;
            Light sun = null;
            GameObject copy = null;
            RenderTexture target = null;
            // The active render texture and the fog setting are saved here and put back in
            // finally, because the render changes both.
            RenderTexture saved = RenderTexture.active;
            bool fog = RenderSettings.fog;
            try
            {
                copy = UnityEngine.Object.Instantiate(worn.gameObject);
                // Placing the copy far overhead keeps scene geometry out of the frame, even though
                // the culling mask already limits the render to layer 31.
                copy.transform.position = new Vector3(0f, 1500f, 0f);
                copy.transform.rotation = Quaternion.identity;
                copy.transform.localScale = Vector3.one;
                // Removing MonoBehaviours takes SkullHead off the copy, so its LateUpdate cannot
                // rescale or move the copy before the render.
                foreach (Component c in copy.GetComponentsInChildren<Component>(true))
                    if (c is MonoBehaviour || c is Collider) UnityEngine.Object.DestroyImmediate(c);
                // Only the head's own flames, not the trailing ones.
                Transform trail = copy.transform.Find("flames_trail");
                if (trail != null) UnityEngine.Object.DestroyImmediate(trail.gameObject);
                // Every descendant is moved to layer 31, including the flames and the glow light,
                // so all of them pass the camera's culling mask.
                foreach (Transform t in copy.GetComponentsInChildren<Transform>(true))
                    t.gameObject.layer = Layer;
                Bounds bounds = default(Bounds);
                bool any = false;
                // Only mesh renderers count toward the bounds, so the flames do not affect
                // framing. A copy without meshes yields null.
                foreach (MeshRenderer r in copy.GetComponentsInChildren<MeshRenderer>())
                    if (!any) { bounds = r.bounds; any = true; }
                    else bounds.Encapsulate(r.bounds);
                if (!any) return null;

                // Example: a largest half-extent of 0.15 with Fill 0.56 and a 30° field of view
                // gives 0.15 / 0.56 / tan 15° ≈ 0.268 / 0.268 ≈ 1.0 m.
                float half = Mathf.Max(bounds.extents.x, Mathf.Max(bounds.extents.y, bounds.extents.z));
                float distance = half / Mathf.Clamp(Fill, 0.1f, 1.5f)
                    / Mathf.Tan(Fov * Mathf.Deg2Rad * 0.5f);
                // The aim point is raised by 30% of the half-size, so the model sits slightly low
                // in the frame.
                Vector3 aim = bounds.center + Vector3.up * half * 0.3f;
                Quaternion tilt = Quaternion.Euler(-Pitch, Yaw, 0f);
                // The camera sits along this direction: forward turned by Yaw and raised by Pitch,
                // looking back at the aim point.
                Vector3 away = tilt * Vector3.forward;

                camera = new GameObject("SkullIconCamera").AddComponent<Camera>();
                camera.transform.position = aim + away * distance;
                camera.transform.LookAt(aim);
                camera.clearFlags = CameraClearFlags.SolidColor;
                camera.backgroundColor = new Color(0f, 0f, 0f, 0f);
                camera.cullingMask = unchecked((int)0x80000000); // bit 31 only
                camera.fieldOfView = Fov;
                camera.nearClipPlane = 0.01f;
                camera.farClipPlane = 50f;
                camera.allowHDR = false;
                camera.allowMSAA = false;

                sun = new GameObject("SkullIconLight").AddComponent<Light>();
                sun.type = LightType.Directional;
                sun.cullingMask = unchecked((int)0x80000000);
                sun.intensity = 1.1f;
                sun.color = new Color(1f, 0.96f, 0.9f);
                // The light shines roughly along the camera's view, turned 20° and -35° off it, so
                // the model is lit from beside the camera.
                sun.transform.rotation = Quaternion.LookRotation(Quaternion.Euler(20f, -35f, 0f) * (aim - camera.transform.position));

                // Particle systems only advance in Update, so each burst is
                // simulated ahead to show its flames in the render.
                foreach (ParticleSystem ps in copy.GetComponentsInChildren<ParticleSystem>(true))
                    ps.Simulate(Flames, true, true);

                // The temporary texture has a 24-bit depth buffer so the model's faces sort
                // correctly.
                target = RenderTexture.GetTemporary(size, size, 24, RenderTextureFormat.ARGB32);
                camera.targetTexture = target;
                RenderSettings.fog = false;
                camera.Render();

                // ReadPixels copies from whatever render texture is active, which is why the
                // target is made active first.
                RenderTexture.active = target;
                Texture2D texture = new Texture2D(size, size, TextureFormat.RGBA32, false);
                texture.ReadPixels(new Rect(0f, 0f, size, size), 0, 0);
                texture.Apply();
                // The pivot is at the centre, at 100 pixels per unit.
                return Sprite.Create(texture, new Rect(0f, 0f, size, size), new Vector2(0.5f, 0.5f), 100f);
            }
            catch (Exception e)
            {
                // Any error is logged and null is returned, so the caller falls back to the
                // trophy's icon.
                MotorModPlugin.Log.LogWarning("skull icon: " + e.Message);
                return null;
            }
            finally
            {
                RenderSettings.fog = fog;
                RenderTexture.active = saved;
                if (camera != null) camera.targetTexture = null;
                if (camera != null) UnityEngine.Object.DestroyImmediate(camera.gameObject);
                if (sun != null) UnityEngine.Object.DestroyImmediate(sun.gameObject);
                if (copy != null) UnityEngine.Object.DestroyImmediate(copy);
                if (target != null) RenderTexture.ReleaseTemporary(target);
            }
        }
    }
}
