using System.Linq;
using BetterCoop.Core;
using UnityEngine;
using UnityEngine.UI;

namespace BetterCoop.Ui.Paper;

/// <summary>
/// The paper sheets' surface: a drawn sheet over its shadow, on the game's own paper material where it can be
/// borrowed.
/// </summary>
internal static class PaperSheet
{
    /// <summary>The shader of the game's paper material.</summary>
    private const string GrainShader = "Scouts/UI";

    /// <summary>How far a sheet reaches past its parent on every side.</summary>
    private const float Grow = 16f;

    /// <summary>The tint written into the borrowed material's _TexColor.</summary>
    private static readonly Color GrainTint = new Color(0.955f, 0.945f, 0.915f, 1f);

    /// <summary>
    /// Built once and shared by every sheet.
    /// </summary>
    private static Material? grain;

    /// <summary>The borrowed material's _WiggleTime, 3 until a material with one is found.</summary>
    public static float WiggleTime { get; private set; } = 3f;

    /// <summary>
    /// A paper sheet over its own drop shadow, both filling the parent and grown past it, placed beneath the
    /// parent's other children. The paper uses the game's paper material when one is loaded, and is told so
    /// through the drawing's second argument.
    /// </summary>
    public static VectorView Add(RectTransform parent, string name, System.Func<Vector2, bool, string> paper, System.Func<Vector2, string> shadow, Color fallback)
    {
        RectTransform holder = Fill(PaperList.NewRect(name, parent));
        RectTransform cast = Fill(PaperList.NewRect(name + " Shadow", parent));
        // After both calls the shadow is first and the paper second, so the shadow draws under the
        // paper and both draw under the parent's other children.
        holder.SetAsFirstSibling();
        cast.SetAsFirstSibling();
        VectorView.Add(cast, shadow, Color.clear, false);

        Material? material = Grain();
        // Tells the paper drawing whether the game's grain material will be on it.
        bool rough = material != null;
        VectorView view = VectorView.Add(holder, size => paper(size, rough), fallback, false);
        if (material != null) view.GetComponent<RawImage>().material = material;
        return view;
    }

    /// <summary>The size a sheet's artwork works in: the layout size without the Fill's grow.</summary>
    public static Vector2 Inside(Vector2 size) => new Vector2(size.x - Grow * 2f, size.y - Grow * 2f);

    /// <summary>Fills the parent, grown by <see cref="Grow"/> on every side, and stays out of the parent's layout.</summary>
    private static RectTransform Fill(RectTransform rect)
    {
        // Ignored by any layout group on the parent, so the anchors below decide the sheet's rect.
        rect.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.offsetMin = new Vector2(-Grow, -Grow);
        rect.offsetMax = new Vector2(Grow, Grow);
        return rect;
    }

    /// <summary>
    /// A private, tinted copy of the game's paper material, built once. Null when no such material is loaded.
    /// </summary>
    private static Material? Grain()
    {
        // A destroyed material compares equal to null in Unity, so it is built again.
        if (grain != null) return grain;

        // The pause menu's confirm window is searched first, then every loaded material named "UI".
        Material? material = FromPauseMenu() ?? (Resources.FindObjectsOfTypeAll<Material>()
            .FirstOrDefault(m => m.name == "UI" && IsGrain(m)));
        if (material == null)
        {
            Plugin.Verbose("The game's Scouts/UI material is not loaded; paper is drawn plainly.");
            return null;
        }
        // A copy, so the tint and any later changes leave the game's own material untouched.
        grain = new Material(material) { name = "BetterCoop.PaperGrain", hideFlags = HideFlags.HideAndDontSave };
        grain.SetColor("_TexColor", GrainTint);
        // Read from the borrowed material, so other code can match the game's wiggle timing.
        if (grain.HasProperty("_WiggleTime")) WiggleTime = grain.GetFloat("_WiggleTime");
        Plugin.Verbose("Paper takes its grain from the game's " + material.name + " material.");
        return grain;
    }

    /// <summary>The first image material in the pause menu's confirm window that uses the paper shader, or null.</summary>
    private static Material? FromPauseMenu()
    {
        PauseMenuMainPage? pauseMenu = GUIManager.instance != null ? GUIManager.instance.pauseMenuMainPage : null;
        if (pauseMenu == null || pauseMenu.confirmWindow == null) return null;

        foreach (Image image in pauseMenu.confirmWindow.GetComponentsInChildren<Image>(true))
        {
            if (IsGrain(image.material)) return image.material;
        }

        return null;
    }

    /// <summary>True for a material that uses the game's paper shader.</summary>
    private static bool IsGrain(Material? material) => material != null && material.shader != null && material.shader.name == GrainShader;
}
