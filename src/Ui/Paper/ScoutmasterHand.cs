using System;
using UnityEngine;

namespace BetterCoop.Ui.Paper
{
    /// The Scoutmaster's hand, rendered from his own model against a chroma
    /// key and cut out of that picture.
    internal static class ScoutmasterHand
    {
        private const int Width = 1024;
        private const string Prefab = "Character_Scoutmaster";
        private const string Model = "ScoutMaster";

        // How much of the forearm's length is drawn past the wrist.
        private const float Wrist = 0.35f;

        // How far the palm is turned up from level, in radians.
        private const float HandCurve = 0.43633232f;

        // The chroma key the hand is drawn over.
        private static readonly Color Key = Color.magenta;

        private static Texture2D picture;
        private static bool taken;

        /// Where the wrist sits in the hand picture, in pixels; never below 1.
        public static float HandPixels { get; private set; } = 1;

        public static Texture Picture()
        {
            // `taken` is set before trying, so the picture is attempted once only; after a
            // failure, every call returns null.
            if (taken)
                return picture;
            taken = true;
            GameObject model = null;
            try
            {
                model = Still(ModelStage.Root);
                if (model == null)
                {
                    Plugin.Log.LogWarning("The Scoutmaster's model could not be found to draw; his hand is drawn by hand instead.");
                    return null;
                }
                model.SetActive(true);
                var anim = model.GetComponent<Animator>();
                if (anim != null)
                {
                    // Posed immediately on unscaled time, so the bones below are read in that pose
                    // rather than whenever the animator next runs.
                    anim.updateMode = AnimatorUpdateMode.UnscaledTime;
                    anim.Update(0);
                }

                var wrist = HelperFunctions.FindChildRecursive("Hand_R", model.transform);
                var elbow = HelperFunctions.FindChildRecursive("Elbow_R", model.transform);
                var arm = HelperFunctions.FindChildRecursive("Arm_R", model.transform);
                if (wrist == null || elbow == null || arm == null)
                {
                    Plugin.Log.LogWarning("The Scoutmaster's model has no right hand, elbow, and arm bones; his hand is drawn by hand instead.");
                    return null;
                }
                // The forearm's length is the unit all the framing below is measured in.
                float forearm = Vector3.Distance(wrist.position, elbow.position);
                if (forearm < 0.001f)
                {
                    Plugin.Log.LogWarning("The Scoutmaster's forearm has no length; his hand is drawn by hand instead.");
                    return null;
                }

                // The arm is turned out to the side it is on, and a little
                // downward.
                Vector3 up = model.transform.up;
                Vector3 front = model.transform.forward;
                // up × forward is the figure's right. It is flipped when the right arm bone lies
                // on the other side, so `outward` points out from the arm.
                Vector3 right = Vector3.Cross(up, front).normalized;
                bool flipped = Vector3.Dot(arm.position - model.transform.position, right) < 0;
                Vector3 outward = right * (flipped ? -1 : 1);
                // 0.436 rad is about 25°. The direction is 0.906 of `outward` and 0.423 of down, so
                // the arm points out and a little below level.
                Vector3 palm = (outward * Mathf.Cos(HandCurve) - up * Mathf.Sin(HandCurve)).normalized;

                // The arm goes first. Moving it moves the elbow and wrist, and the elbow is then
                // aimed from their new positions.
                arm.rotation = Quaternion.FromToRotation(elbow.position - arm.position, palm) * arm.rotation;
                elbow.rotation = Quaternion.FromToRotation(wrist.position - elbow.position, palm) * elbow.rotation;

                Vector3 above = -palm;
                Vector3 toward = (-front - 0.6f * above - 0.3f * outward).normalized;

                // Tried again larger when a picture comes out cut at an edge.
                for (float scale = 1; scale <= 2.3f && picture == null; scale *= 1.5f)
                {
                    // The scales are 1, 1.5 and 2.25. The next, 3.375, is past 2.3, so there are
                    // at most three tries.
                    float back = forearm * 1.1f * scale;
                    float reach = forearm * Wrist;
                    float across = back + reach;
                    float depth = forearm * 1.2f * scale;

                    // The frame runs from `back` beyond the wrist on the fingers' side to `reach`
                    // on the elbow's side. At scale 1 that is 1.1 + 0.35 = 1.45 forearms, with the
                    // wrist 1.1/1.45 (about 76%) up from the bottom.
                    var aim = wrist.position - above * back + above * (across / 2);
                    // The width covers `depth`, and the height keeps the pixels square. At scale 1
                    // that is 1024 × 1.45 / 1.2 ≈ 1237 rows, at about 853 pixels per forearm.
                    int rows = Mathf.RoundToInt(Width * across / depth);
                    var hand = new ModelStage.Shot(aim + front * 3 * forearm,
                        Quaternion.LookRotation(-front, above), across / 2,
                        0.01f, 6 * forearm, Key, toward);
                    var whole = ModelStage.Read(model, hand, Width, rows);
                    DevHooks.HandPictured(whole, "hand-raw");
                    float wristRow = rows * back / across;
                    bool again;
                    float wristTop;
                    picture = Crop(whole, wristRow, Width / depth * forearm,
                        out again, out wristTop);
                    // Crop copies what it keeps, so the raw render can go at once.
                    UnityEngine.Object.Destroy(whole);
                    // A picture cut at an edge is dropped while a larger try
                    // is still left.
                    if (again && picture != null && scale * 1.5f <= 2.3f)
                    {
                        // The last try is kept even when it is cut.
                        UnityEngine.Object.Destroy(picture);
                        picture = null;
                    }
                    // Set on every try; the loop ends on the try whose picture is kept.
                    HandPixels = Mathf.Max(1, wristTop);
                }
                if (picture == null)
                    Plugin.Log.LogWarning("The Scoutmaster's hand was not in its picture; his hand is drawn by hand instead.");
                else
                    DevHooks.HandPictured(picture, "hand");
                return picture;
            }
            catch (Exception e)
            {
                Guard.Report("ScoutmasterHand.Picture", e);
                return null;
            }
            finally
            {
                // The copied figure is not kept.
                if (model != null)
                {
                    model.SetActive(false);
                    UnityEngine.Object.Destroy(model);
                }
            }
        }

        /// A copy of the Scoutmaster's model at rest, with nothing that would
        /// run it, collide or make a sound.
        private static GameObject Still(Transform stage)
        {
            var prefab = Resources.Load<GameObject>(Prefab);
            var scout = prefab != null ? prefab.transform.Find(Model) : null;
            if (scout == null)
                return null;

            // Copied under an inactive holder, so none of its scripts wake.
            var holder = new GameObject("Asleep");
            // The holder is inactive before anything is copied under it, so the copy's Awake and
            // OnEnable never run.
            holder.SetActive(false);
            holder.transform.SetParent(stage, false);
            var model = UnityEngine.Object.Instantiate(scout.gameObject, holder.transform);
            // Joints go before Rigidbodies, which Unity will not remove while a Joint still needs
            // them.
            foreach (var joint in model.GetComponentsInChildren<Joint>(true))
                UnityEngine.Object.DestroyImmediate(joint);
            // Scripts are taken off rather than disabled one by one.
            var running = model.GetComponentsInChildren<MonoBehaviour>(true);
            for (int i = running.Length - 1; i >= 0; i--)
                UnityEngine.Object.DestroyImmediate(running[i]);
            foreach (var collider in model.GetComponentsInChildren<Collider>(true))
                UnityEngine.Object.DestroyImmediate(collider);
            foreach (var body in model.GetComponentsInChildren<Rigidbody>(true))
                UnityEngine.Object.DestroyImmediate(body);
            foreach (var sound in model.GetComponentsInChildren<AudioSource>(true))
                UnityEngine.Object.DestroyImmediate(sound);
            // Skinned meshes keep updating even when off-screen.
            foreach (var skinned in model.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                skinned.updateWhenOffscreen = true;

            // Deactivated before leaving the holder, so moving under the stage does not wake it.
            // The holder is then destroyed empty.
            model.SetActive(false);
            model.transform.SetParent(stage, false);
            model.transform.localPosition = Vector3.zero;
            model.transform.localRotation = Quaternion.identity;
            model.transform.localScale = scout.localScale;
            UnityEngine.Object.Destroy(holder);
            return model;
        }

        /// Cuts the hand out of the keyed render, fading out what lies beyond
        /// the wrist. `cut` tells whether the figure reached an edge, and
        /// `top` where the wrist row sits in the cropped picture.
        private static Texture2D Crop(Texture2D whole, float wristRow, float forearmPixels,
            out bool cut, out float top)
        {
            cut = false;
            top = 0;
            if (!KeyOut(whole))
                return null;

            var pixels = whole.GetPixels32();
            int width = whole.width;
            int height = whole.height;
            int left = width;
            int right = -1;
            int low = height;
            // Rows count up from the bottom. An alpha above 24 of 255 (about 10%) counts as
            // figure.
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                    if (pixels[y * width + x].a > 24)
                    {
                        left = Mathf.Min(left, x);
                        right = Mathf.Max(right, x);
                        low = Mathf.Min(low, y);
                    }
            if (right < 0)
                return null; // Nothing of the figure at all.
            // Reaching a border means the drawing was cut short somewhere.
            cut = left == 0 || right == width - 1 || low == 0;

            // A little margin, so the silhouette is not bitten into.
            int pad = Mathf.Max(3, width / 128);
            // At 1024 wide the margin is 8 pixels. The top is never trimmed or checked for a cut,
            // since the fade below clears it.
            left = Mathf.Max(0, left - pad);
            right = Mathf.Min(width - 1, right + pad);
            low = Mathf.Max(0, low - pad);

            int cwide = right - left + 1;
            // The crop keeps everything from `low` up to the top row, and `top` is the wrist row
            // counted from the crop's bottom.
            int cheight = height - low;
            top = wristRow - low;

            // Faded out from a little past the wrist to the far edge.
            float softTop = wristRow + 0.08f * forearmPixels;
            var croppedPixels = new Color32[cwide * cheight];
            for (int r = 0; r < cheight; r++)
            {
                int y = r + low;
                // `kept` is the factor alpha is kept by: 1 up to softTop and 0 at the top row.
                // At 853 pixels per forearm, the fade starts 68 rows past the wrist.
                float kept = 1 - Mathf.SmoothStep(0, 1, Mathf.InverseLerp(softTop, height - 1, y));
                Array.Copy(pixels, y * width + left, croppedPixels, r * cwide, cwide);
                if (kept < 1)
                    for (int x = 0; x < cwide; x++)
                    {
                        int i = r * cwide + x;
                        croppedPixels[i].a = (byte)(croppedPixels[i].a * kept);
                    }
            }

            // Mipmapped; Apply(true) below builds the mip levels the trilinear filter uses.
            var cropped = new Texture2D(cwide, cheight, TextureFormat.RGBA32, true)
            {
                name = "BetterCoop.Hand",
            };
            cropped.wrapMode = TextureWrapMode.Clamp;
            cropped.filterMode = FilterMode.Trilinear;
            // Hidden and not unloaded with the scene, so it lives until destroyed explicitly.
            cropped.hideFlags = HideFlags.HideAndDontSave;
            cropped.SetPixels32(croppedPixels);
            cropped.Apply(true);
            return cropped;
        }

        /// Keys the backdrop away, bringing partly keyed pixels back to their
        /// own colour, scaled to how much of them is kept. False when too
        /// little of the figure is left.
        private static bool KeyOut(Texture2D whole)
        {
            var pixels = whole.GetPixels32();
            int mostlyKept = 0;
            for (int i = 0; i < pixels.Length; i++)
            {
                var c = (Color)pixels[i];
                // How magenta rather than which magenta, so a lit or
                // shadowed part of the backdrop keys away like the rest.
                float magenta = Mathf.Clamp01(Mathf.Min(c.r, c.b) - c.g);
                // `magenta` is 1 for pure magenta and 0 for greys and whites. Wrist (0.35) doubles as
                // the key's lower bound: at or below it a pixel is kept whole, at 0.8 or more it
                // is dropped, and it blends smoothly in between.
                float keep = 1 - Mathf.SmoothStep(0, 1, Mathf.InverseLerp(Wrist, 0.8f, magenta));
                if (keep <= 0.01f)
                {
                    pixels[i] = new Color32(0, 0, 0, 0);
                    continue;
                }
                float gone = 1 - keep;
                // Undoes the blend with the key, where seen = keep·own + gone·key. For example,
                // keep 0.5 and red 0.9 give (0.9 − 0.5) / 0.5 = 0.8.
                pixels[i] = new Color(
                    Mathf.Clamp01((c.r - gone * Key.r) / keep),
                    Mathf.Clamp01((c.g - gone * Key.g) / keep),
                    Mathf.Clamp01((c.b - gone * Key.b) / keep),
                    keep);
                if (keep > .5f)
                    mostlyKept++;
            }
            whole.SetPixels32(pixels);
            whole.Apply(false);
            // More than 0.5% of pixels must be over half kept, which is about 6,333 of 1024 ×
            // 1237.
            return mostlyKept > pixels.Length / 200;
        }
    }
}
