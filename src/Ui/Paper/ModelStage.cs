using UnityEngine;

namespace BetterCoop.Ui.Paper;

/// <summary>
/// Draws a real mesh into the page rather than copying one.
///
/// One camera and one lamp, off in a corner out of sight, the subject moved under it for each shot.
/// The stage puts its own lamp in place of the sun for the draw and removes the fog, then restores
/// both.
/// </summary>
internal static class ModelStage
{
    /// <summary>
    /// Far below the scene, so the camera and lamp stay out of any game view.
    /// </summary>
    private static readonly Vector3 Place = new(0, -6000, 0);
    private const int Samples = 8;
    private const float LampStrength = 1.4f;

    /// <summary>Past any point a camera frustum reaches.</summary>
    private const float NoFogSphere = 9999999f;

    private static readonly int FogEnabled = Shader.PropertyToID("FogEnabled");
    private static readonly int FogSphereSize = Shader.PropertyToID("_FogSphereSize");

    private static GameObject root;
    private static Camera camera;
    private static Light lamp;

    /// <summary>
    /// What a subject is seen with: the camera's place and turn, its orthographic half height and clip
    /// planes, the background colour and the lamp's direction.
    /// </summary>
    public readonly struct Shot
    {
        public Shot(Vector3 eye, Quaternion turn, float halfHeight, float near, float far, Color ground,
            Vector3 light)
        {
            Eye = eye;
            Turn = turn;
            HalfHeight = halfHeight;
            Near = near;
            Far = far;
            Ground = ground;
            Light = light;
        }

        public Vector3 Eye { get; }
        public Quaternion Turn { get; }
        public float HalfHeight { get; }
        public float Near { get; }
        public float Far { get; }
        public Color Ground { get; }
        public Vector3 Light { get; }
    }

    /// <summary>The stage's own transform: park subjects here.</summary>
    public static Transform Root
    {
        get
        {
            Ensure();
            return root.transform;
        }
    }

    /// <summary>
    /// Shoots the subject as it is now (caller has parked it under <see cref="Root"/> and posed it)
    /// and returns the picture as a render texture with mips.
    /// </summary>
    public static RenderTexture Draw(GameObject subject, in Shot shot, int width, int height)
    {
        // The caller owns this texture; it survives scene loads and is never released here.
        var target = new RenderTexture(width, height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Default)
        {
            name = "BetterCoop.Drawn",
            useMipMap = true,
            autoGenerateMips = true,
            filterMode = FilterMode.Trilinear,
            wrapMode = TextureWrapMode.Clamp,
            hideFlags = HideFlags.HideAndDontSave,
        };
        target.Create();
        Render(subject, in shot, target);
        return target;
    }

    /// <summary>
    /// Shoots like <see cref="Draw"/> but hands the picture back as a Texture2D and returns the
    /// staging target to the pool.
    /// </summary>
    public static Texture2D Read(GameObject subject, in Shot shot, int width, int height)
    {
        var target = RenderTexture.GetTemporary(width, height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Default);
        // ReadPixels reads from the active texture, so it is swapped in and restored afterwards.
        RenderTexture was = RenderTexture.active;
        try
        {
            Render(subject, in shot, target);
            RenderTexture.active = target;
            // A new Texture2D, owned by the caller, without mips.
            var result = new Texture2D(width, height, TextureFormat.RGBA32, false);
            result.ReadPixels(new Rect(0, 0, width, height), 0, 0);
            result.Apply(false);
            return result;
        }
        finally
        {
            RenderTexture.active = was;
            RenderTexture.ReleaseTemporary(target);
        }
    }

    private static void Render(GameObject subject, in Shot shot, RenderTexture target)
    {
        Ensure();

        // The subject's own layers, so only the subject lands on the page.
        int mask = 0;
        foreach (Renderer r in subject.GetComponentsInChildren<Renderer>(true))
        {
            // Inactive children count too. Anything else on these layers inside the frustum is
            // drawn as well.
            mask |= 1 << r.gameObject.layer;
        }

        camera.cullingMask = mask;
        // The lamp lights only the subject's layers.
        lamp.cullingMask = mask;
        camera.transform.SetPositionAndRotation(shot.Eye, shot.Turn);
        camera.orthographicSize = shot.HalfHeight;
        camera.nearClipPlane = shot.Near;
        camera.farClipPlane = shot.Far;
        camera.backgroundColor = shot.Ground;
        // Width follows the target's aspect; HalfHeight alone fixes the scale.
        camera.aspect = (float)target.width / target.height;
        lamp.transform.rotation = Quaternion.LookRotation(shot.Light);

        // Drawn into one MSAA buffer, then resolved into the target through a blit.
        var descriptor = new RenderTextureDescriptor(target.width, target.height,
            RenderTextureFormat.ARGB32, 24)
        {
            sRGB = QualitySettings.activeColorSpace == ColorSpace.Linear,
            useMipMap = false,
            autoGenerateMips = false,
            msaaSamples = Samples,
        };
        // Drops to what the device supports for this format, at least 1 and at most 8.
        descriptor.msaaSamples = Mathf.Clamp(SystemInfo.GetRenderTextureSupportedMSAASampleCount(descriptor),
            1, Samples);
        // Has a 24-bit depth buffer, which the target itself lacks.
        var staged = RenderTexture.GetTemporary(descriptor);

        // Saved before the try so the finally restores exactly these.
        Light sun = RenderSettings.sun;
        float fog = Shader.GetGlobalFloat(FogEnabled);
        float sphere = Shader.GetGlobalFloat(FogSphereSize);
        try
        {
            camera.targetTexture = staged;
            lamp.enabled = true;
            RenderSettings.sun = lamp;
            Shader.SetGlobalFloat(FogEnabled, 0);
            Shader.SetGlobalFloat(FogSphereSize, NoFogSphere);
            camera.Render();
            // Resolves the samples; a target from Draw regenerates its mips on its own.
            Graphics.Blit(staged, target);
        }
        finally
        {
            // The weather comes back, whatever the draw did.
            Shader.SetGlobalFloat(FogEnabled, fog);
            Shader.SetGlobalFloat(FogSphereSize, sphere);
            RenderSettings.sun = sun;
            lamp.enabled = false;
            // Detached before the staging buffer goes back to the pool.
            camera.targetTexture = null;
            RenderTexture.ReleaseTemporary(staged);
        }
    }

    private static void Ensure()
    {
        // Re-created rather than trusted once any part is gone.
        if (root != null && camera != null && lamp != null)
        {
            return;
        }

        if (root != null)
        {
            // Destroy waits for frame end, so for that frame the old stage and the new one
            // coexist.
            Object.Destroy(root);
        }

        root = new GameObject("BetterCoop.ModelStage");
        // Survives scene loads; it is rebuilt only when a part is gone.
        Object.DontDestroyOnLoad(root);
        root.transform.position = Place;

        camera = new GameObject("Camera").AddComponent<Camera>();
        camera.transform.SetParent(root.transform, false);
        // Disabled: it renders only when Render calls it.
        camera.enabled = false;
        camera.orthographic = true;
        camera.clearFlags = CameraClearFlags.SolidColor;
        camera.allowHDR = false;
        camera.allowMSAA = true;
        camera.useOcclusionCulling = false;

        // The stage's own lighting: one directional lamp, switched on only for a draw.
        lamp = new GameObject("Lamp").AddComponent<Light>();
        lamp.transform.SetParent(root.transform, false);
        lamp.type = LightType.Directional;
        lamp.intensity = LampStrength;
        lamp.color = Color.white;
        lamp.shadows = LightShadows.None;
        // Off outside a draw, so it never lights the scene's own layers.
        lamp.enabled = false;
    }
}
