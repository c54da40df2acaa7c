using UnityEngine;

namespace BetterCoop.Ui.Paper;

/// <summary>
/// Each passenger's photograph and skin colour for the paper pages.
/// </summary>
internal interface IPortraits
{
    /// <summary>The passenger's photograph; null when there is none yet.</summary>
    Texture Photo(int actor);

    Color Skin(int actor);
}
