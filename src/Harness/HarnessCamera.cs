/*
 * Renders one still image from a given position and aim point into a PNG file. It uses a single
 * hidden camera that is created on first use and kept across scene loads. Shoot places and aims
 * the camera, renders it into a temporary render texture, reads the pixels back into a CPU texture
 * and encodes them. Get builds the camera once, copying the game camera's settings when one
 * exists.
 */
using System.IO;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace MotorMod.Harness
{
    internal static class HarnessCamera
    {
        private static Camera s_cam;

        public static void Shoot(string path, Vector3 pos, Vector3 lookAt, int width, int height, float fov)
        {
            Camera cam = Get();
            cam.transform.position = pos;
            cam.transform.LookAt(lookAt, Vector3.up);
            cam.fieldOfView = fov;

            RenderTexture rt = RenderTexture.GetTemporary(width, height, 24, RenderTextureFormat.ARGB32);
            RenderTexture keep = RenderTexture.active;
            try
            {
                cam.targetTexture = rt;
                cam.Render();
                RenderTexture.active = rt;
                Texture2D tex = new Texture2D(width, height, TextureFormat.RGB24, false);
                tex.ReadPixels(new Rect(0, 0, width, height), 0, 0);
                tex.Apply();
                try
                {
                    File.WriteAllBytes(path, tex.EncodeToPNG());
                }
                finally
                {
                    Object.Destroy(tex);
                }
            }
            finally
            {
                RenderTexture.active = keep;
                cam.targetTexture = null;
                RenderTexture.ReleaseTemporary(rt);
            }
        }

        private static Camera Get()
        {
            // Unity's bool test on an object is false for a destroyed camera, so a camera
            // destroyed elsewhere is rebuilt here.
            if (s_cam) return s_cam;
            GameObject go = new GameObject("MotorHarnessCamera");
            Object.DontDestroyOnLoad(go);
            s_cam = go.AddComponent<Camera>();

            // Copy the game camera's settings when there is one.
            GameCamera gc = GameCamera.instance;
            Camera src = gc ? Traverse.Create(gc).Field("m_camera").GetValue<Camera>() : null;
            if (src) s_cam.CopyFrom(src);
            // Disabled so it draws only on the explicit Render call in Shoot.
            s_cam.enabled = false;
            s_cam.allowHDR = false;
            s_cam.allowMSAA = true;
            s_cam.nearClipPlane = 0.1f;
            s_cam.farClipPlane = 500f;
            s_cam.targetTexture = null;
            s_cam.rect = new Rect(0, 0, 1, 1);
            return s_cam;
        }
    }
}
