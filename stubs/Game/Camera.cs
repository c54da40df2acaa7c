// Stand-in for the game's camera (MainCamera, MainCameraMovement): the main camera sits at the
// observed character's eyes, looking where it looks; a dead local player spectates another.
// Only the members the plug-in calls.
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class MainCamera : MonoBehaviour
{
    public static MainCamera instance;

    public Camera cam;
    public CameraOverride camOverride;
    public float defaultFov = 70f;

    private void Awake()
    {
        instance = this;
        cam = GetComponent<Camera>();
        if (cam == null) cam = gameObject.AddComponent<Camera>();
    }

    /// <summary>Another view (a zoom) takes over the camera's field of view; null gives it back.</summary>
    public void SetCameraOverride(CameraOverride cameraOverride)
    {
        camOverride = cameraOverride;
        cam.fieldOfView = cameraOverride != null ? cameraOverride.fov : defaultFov;
    }
}

public class MainCameraMovement : MonoBehaviour
{
    public static MainCameraMovement Instance;
    public static Character specCharacter;

    public MainCamera cam;
    public bool isSpectating, isRocketing, isGodCam;

    public static bool IsSpectating => Instance != null && Instance.isSpectating;

    private void Awake()
    {
        Instance = this;
        cam = GetComponent<MainCamera>();
        if (cam == null) cam = gameObject.AddComponent<MainCamera>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void LateUpdate()
    {
        var local = Character.localCharacter;
        if (local == null) return;
        isSpectating = local.data.dead;
        if (isSpectating && (specCharacter == null || specCharacter.data.dead))
            specCharacter = Character.AllCharacters.FirstOrDefault(c => c != null && c != local && !c.data.dead);
        if (!isSpectating) specCharacter = null;
        var shown = isSpectating && specCharacter != null ? specCharacter : local;
        if (cam.camOverride != null) cam.cam.fieldOfView = cam.camOverride.fov;
        cam.transform.SetPositionAndRotation(shown.GetCameraPos(0f), Quaternion.LookRotation(shown.data.lookDirection));
    }

    public void StopSpectating()
    {
        isSpectating = false;
        specCharacter = null;
    }
}
