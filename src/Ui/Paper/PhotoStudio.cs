using HarmonyLib;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;

namespace BetterCoop.Ui.Paper
{
    /// Paints likenesses of the group from one spare figure.
    ///
    /// The passport keeps a figure and a camera for it. We copy that figure
    /// once, dress the copy as each passenger in turn, draw it, and keep the
    /// photographs, so each look is painted only once.
    ///
    /// We photograph our own copy rather than the passport's; his is left in
    /// its box, exactly where it belongs.
    [HarmonyPatch]
    [HarmonyWrapSafe]
    internal static class PhotoStudio
    {
        // A 4:5 frame, taller than it is wide.
        public const int Width = 320;
        public const int Height = 400;

        /// <summary>
        /// Passed to every shot as its size, and also tips the `toward` vector down by that much of
        /// the camera's up axis, so changing it changes both.
        /// </summary>
        private const float FaceSize = 0.6f;

        // Where the eye sits, in the space the passport's camera hangs in.
        private static readonly Vector3 FacePlace = new Vector3(0f, 1.65f, 1f);

        // What we already have, one per look, and the order it was taken in.
        private static readonly Dictionary<string, RenderTexture> Photos = new Dictionary<string, RenderTexture>();
        private static readonly List<string> Order = new List<string>();

        // Most kept at once; the forgotten are repainted when somebody wants
        // them back.
        private const int MostPhotos = 48;

        // Forgotten photographs, kept for a moment in case something still
        // reads them, and released after that.
        private static readonly List<(RenderTexture picture, float since)> Retired = new List<(RenderTexture picture, float since)>();
        private const float RetireSeconds = 3f;

        /// The figure everything is photographed with.
        private static PlayerCustomizationDummy model;

        // Where the lens sat relative to the figure, and how its camera turns.
        private static Vector3 eye;
        private static Quaternion turn;

        // Whether to attempt no more.
        private static bool broken;

        /// The colour behind every photograph.
        public static Color Backdrop => new Color(0.80f, 0.86f, 0.90f, 1f);

        /// A look's photograph: painted once, then remembered.
        public static Texture Take(string look, System.Action<PlayerCustomizationDummy> dress)
        {
            // A photograph whose texture was destroyed or is no longer created counts as missing
            // and is painted again.
            if (Photos.TryGetValue(look, out RenderTexture had) && had != null && had.IsCreated())
                return had;
            // Ready may build the figure on the spot; until the figure exists, null is returned.
            if (!Ready() || model == null)
                return null;

            var clock = Stopwatch.StartNew();
            try
            {
                // The figure stays inactive between photographs. The finally below puts it back
                // even when dressing or drawing throws.
                model.gameObject.SetActive(true);
                dress(model);
                // Posed now rather than whenever the animator next updates,
                // so every photograph of the same look is alike.
                if (model.anim != null)
                {
                    model.anim.updateMode = AnimatorUpdateMode.UnscaledTime;
                    model.anim.Update(0f);
                }

                var player = model.transform;
                // The figure's rotation times the stored relative turn gives the passport camera's
                // orientation as if it hung on this copy.
                var turned = player.rotation * turn;
                var toward = turned * Vector3.forward - FaceSize * (turned * Vector3.up)
                                                      + 0.4f * (turned * Vector3.right);
                var shot = new ModelStage.Shot(player.TransformPoint(eye), turned, FaceSize,
                    0.05f, 20f, Backdrop, toward.normalized);
                var picture = ModelStage.Draw(model.gameObject, shot, Width, Height);
                picture.name = "BetterCoop.Photo";

                // A photograph of this look that lost its contents is given up first.
                Forget(look);
                // Oldest first. With `>=` the count is at most 47 before the add and 48 after.
                // Forget drops the look from Order, so the loop always shrinks.
                while (Order.Count >= MostPhotos)
                    Forget(Order[0]);
                Photos[look] = picture;
                Order.Add(look);
                Plugin.Verbose($"Took a passport photo of {look} in {clock.Elapsed.TotalMilliseconds:F1} ms.");
                return picture;
            }
            catch (System.Exception e)
            {
                // This only blocks setting the figure up again; a figure already built keeps being
                // used.
                broken = true;
                Guard.Report("PhotoStudio.Take", e);
                return null;
            }
            finally
            {
                model.gameObject.SetActive(false);
            }
        }

        /// Whether this look's photograph is already here.
        public static bool Has(string look)
        {
            return Photos.TryGetValue(look, out RenderTexture had) && had != null && had.IsCreated();
        }

        /// Gives a look's photograph back, and keeps it a moment first, in
        /// case something still reads it.
        public static void Forget(string look)
        {
            // An unknown or already forgotten look changes nothing.
            Order.Remove(look);
            if (!Photos.TryGetValue(look, out RenderTexture had))
                return;
            Photos.Remove(look);
            // Retired is filled in time order, which Sweep relies on.
            if (had != null)
                Retired.Add((had, Time.unscaledTime));
        }

        /// Releases what has been retired long enough.
        public static void Sweep()
        {
            float now = Time.unscaledTime;
            // Unscaled time only grows, so the list is oldest first and the loop can stop at the
            // first entry that is too young. For example, one retired at 10.0 s is released on the
            // first sweep at 13.0 s or later.
            while (Retired.Count > 0 && now - Retired[0].since >= RetireSeconds)
            {
                var (picture, _) = Retired[0];
                Retired.RemoveAt(0);
                if (picture == null) continue;
                picture.Release();
                Object.Destroy(picture);
            }
        }

        /// Whether there is a spare figure to photograph with.
        public static bool Working => Ready();

        /// A skin's colour, in the game's own terms.
        public static Color SkinColour(int index)
        {
            try
            {
                var skins = Zorro.Core.Singleton<Customization>.Instance.skins;
                // An out-of-range index, or any failure reaching the game's skins, falls back to
                // the fixed colour below.
                if (index >= 0 && index < skins.Length)
                    return skins[index].color;
            }
            catch (System.Exception e) { Plugin.Verbose("No skin colours: " + e.Message); }
            return new Color(0.93f, 0.74f, 0.55f);
        }

        /// Sets up from the passport's figure when the passport wakes.
        [HarmonyPatch(typeof(PassportManager), "Awake")]
        [HarmonyPostfix]
        private static void PrepareWithPassport(PassportManager __instance)
        {
            SetUp(__instance);
        }

        /// Whether the spare figure is here, setting it up from the passport
        /// if it is not.
        private static bool Ready()
        {
            if (model != null)
                return true;
            // Covers a Take made before the Awake postfix ran. After a setup failure nothing is
            // retried.
            if (!broken)
            {
                var passport = PassportManager.instance;
                if (passport != null)
                    SetUp(passport);
            }
            return model != null;
        }

        private static void SetUp(PassportManager passport)
        {
            if (model != null || broken)
                return;
            // Returns without setting `broken`, so a later passport can still set things up.
            if (passport.dummy == null || passport.dummyCamera == null)
                return;
            try
            {
                Build(passport.dummy, passport.dummyCamera);
            }
            catch (System.Exception e)
            {
                broken = true;
                // The model is cleared so Ready keeps answering false.
                if (model != null)
                {
                    Object.Destroy(model.gameObject);
                    model = null;
                }
                Guard.Report("PhotoStudio.SetUp", e);
            }
        }

        private static void Build(PlayerCustomizationDummy source, Camera sourceCamera)
        {
            // Where the passport's eye is, and how its camera turns, kept
            // relative to the figure.
            var parent = sourceCamera.transform.parent;
            // FacePlace is read in the camera parent's space, or as a world position when the
            // camera has no parent.
            var place = parent != null
                ? parent.TransformPoint(FacePlace)
                : FacePlace;
            // Both are kept relative to the figure, so the copy can stand anywhere under
            // ModelStage.Root and still be framed as the passport frames its own.
            eye = source.transform.InverseTransformPoint(place);
            turn = Quaternion.Inverse(source.transform.rotation) * sourceCamera.transform.rotation;

            var clone = Object.Instantiate(source.gameObject, ModelStage.Root);
            // Deactivated at once, so the copy shows nothing before it is dressed.
            clone.SetActive(false);
            clone.name = "Scout";
            clone.transform.localPosition = Vector3.zero;
            clone.transform.localRotation = Quaternion.identity;
            // The local scale is set to the source's world scale. The copy matches the source's
            // size only while ModelStage.Root itself is unscaled.
            clone.transform.localScale = source.transform.lossyScale;

            // The copy's own cameras are turned off for good.
            foreach (var camera in clone.GetComponentsInChildren<Camera>(true))
                camera.enabled = false;

            model = clone.GetComponent<PlayerCustomizationDummy>();
            Plugin.Verbose("Set up passport photos from the passport's scout.");
        }
    }
}
