// Stand-in for the Unity engine: cameras, lights, reflection probes, render and quality settings, asset bundles, navigation.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum TransparencySortMode
    {
        Default = 0,
        Perspective = 1,
        Orthographic = 2,
        CustomAxis = 3
    }

    public class Camera : Behaviour
    {
        public delegate void CameraCallback(Camera cam);

        public static CameraCallback onPreCull;
        public static CameraCallback onPostRender;

        private float aspectOverride = -1f;

        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public TransparencySortMode transparencySortMode { get; set; } = TransparencySortMode.Default;
        public Vector3 transparencySortAxis { get; set; } = new Vector3(0f, 0f, 1f);

        // The screen's aspect until set, as in Unity.
        public float aspect
        {
            get => aspectOverride > 0f ? aspectOverride : Screen.height > 0 ? (float)Screen.width / Screen.height : 1f;
            set => aspectOverride = value;
        }

        // OpenGL-style clip matrix, as Unity builds it from the camera settings.
        public Matrix4x4 projectionMatrix
        {
            get
            {
                float n = nearClipPlane, f = farClipPlane;
                Matrix4x4 m = new Matrix4x4();
                if (orthographic)
                {
                    m.m00 = 1f / (orthographicSize * aspect);
                    m.m11 = 1f / orthographicSize;
                    m.m22 = -2f / (f - n);
                    m.m23 = -(f + n) / (f - n);
                    m.m33 = 1f;
                }
                else
                {
                    float cot = 1f / (float)Math.Tan(fieldOfView * Math.PI / 360.0);
                    m.m00 = cot / aspect;
                    m.m11 = cot;
                    m.m22 = -(f + n) / (f - n);
                    m.m23 = -2f * f * n / (f - n);
                    m.m32 = -1f;
                }
                return m;
            }
        }

        // View space looks down -Z: the inverse of the unscaled camera transform with Z negated.
        public Matrix4x4 worldToCameraMatrix
        {
            get
            {
                Matrix4x4 v = Matrix4x4.TRS(transform.position, transform.rotation, new Vector3(1f, 1f, 1f)).inverse;
                v.m20 = -v.m20;
                v.m21 = -v.m21;
                v.m22 = -v.m22;
                v.m23 = -v.m23;
                return v;
            }
        }

        // The first enabled camera on an active GameObject tagged "MainCamera".
        public static Camera main
        {
            get
            {
                foreach (Camera camera in Object.LiveObjects.OfType<Camera>())
                    if (camera.isActiveAndEnabled && camera.gameObject.CompareTag("MainCamera"))
                        return camera;
                return null;
            }
        }

        // EngineLoop calls this once per frame: onPreCull then onPostRender for each enabled camera,
        // Camera.main first.
        internal static void RenderFrame()
        {
            Camera first = main;
            List<Camera> cameras = Object.LiveObjects.OfType<Camera>().Where(c => c.isActiveAndEnabled).ToList();
            if (first != null)
            {
                cameras.Remove(first);
                cameras.Insert(0, first);
            }
            foreach (Camera camera in cameras)
            {
                // An earlier callback may have disabled or destroyed it.
                if (camera == null || !camera.isActiveAndEnabled)
                    continue;
                onPreCull?.Invoke(camera);
                onPostRender?.Invoke(camera);
            }
        }
    }

    public enum LightType
    {
        Spot = 0,
        Directional = 1,
        Point = 2,
        Area = 3,
        Disc = 4
    }

    public enum LightRenderMode
    {
        Auto = 0,
        ForcePixel = 1,
        ForceVertex = 2
    }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public float spotAngle { get; set; } = 30f;
        public LightRenderMode renderMode { get; set; } = LightRenderMode.Auto;
        public int cullingMask { get; set; } = -1;

        // Enabled lights of the type whose culling mask includes the layer.
        public static Light[] GetLights(LightType type, int layer)
        {
            return Object.LiveObjects.OfType<Light>()
                .Where(l => l.isActiveAndEnabled && l.type == type && (l.cullingMask & (1 << layer)) != 0)
                .ToArray();
        }
    }

    public class ReflectionProbe : Behaviour
    {
        public static Texture defaultTexture { get; set; }
        public static Vector4 defaultTextureHDRDecodeValues { get; set; } = new Vector4(1f, 1f, 0f, 0f);

        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = new Vector3(10f, 10f, 10f);
        public float blendDistance { get; set; } = 1f;
        public bool boxProjection { get; set; }
        public int importance { get; set; } = 1;
        public Texture texture { get; set; }
        public Vector4 textureHDRDecodeValues { get; set; } = new Vector4(1f, 1f, 0f, 0f);

        public Bounds bounds => new Bounds(transform.position + center, size);
    }

    public sealed class RenderSettings : Object
    {
        public static SphericalHarmonicsL2 ambientProbe { get; set; }
    }

    public enum ColorSpace
    {
        Uninitialized = -1,
        Gamma = 0,
        Linear = 1
    }

    public sealed class QualitySettings : Object
    {
        public static ColorSpace activeColorSpace { get; set; } = ColorSpace.Linear;
        public static int pixelLightCount { get; set; } = 4;
    }

    public static class StaticBatchingUtility
    {
        // Static batching is an engine-side optimisation; the stand-in leaves the objects as they are.
        public static void Combine(GameObject[] gos, GameObject staticBatchRoot)
        {
        }
    }

    public static class SystemInfo
    {
        // Settable by the host (stand-in extra): Null on a dedicated server.
        public static GraphicsDeviceType graphicsDeviceType { get; set; } = GraphicsDeviceType.Direct3D11;
    }

    public sealed class AssetBundle : Object
    {
        // Any bytes load, the plugin's blank placeholder bundle as well.
        public static AssetBundle LoadFromMemory(byte[] binary)
        {
            return binary == null ? null : new AssetBundle { name = "AssetBundle" };
        }

        // Any requested shader is present, named after the requested asset path.
        public T LoadAsset<T>(string name) where T : Object
        {
            return typeof(T) == typeof(Shader) ? (T)(Object)Shader.Find(name) : null;
        }

        public void Unload(bool unloadAllLoadedObjects)
        {
            Destroy(this);
        }
    }

    public class Animator : Behaviour
    {
    }
}

namespace UnityEngine.AI
{
    public struct NavMeshLinkInstance
    {
    }

    public static class NavMesh
    {
        public static void RemoveLink(NavMeshLinkInstance handle)
        {
        }
    }
}
