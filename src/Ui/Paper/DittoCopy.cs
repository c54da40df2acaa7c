using System.Collections.Generic;
using BetterCoop.Core;
using TMPro;
using UnityEngine;

namespace BetterCoop.Ui.Paper;

/// <summary>
/// Text printed as copy work: tinted toward violet and faded in down the sheet (see
/// <see cref="Ditto"/>), the marks settling as the clock runs out.
/// </summary>
internal sealed class DittoCopy : MonoBehaviour
{
    private readonly List<TMP_Text> texts = new();
    private RectTransform sheet;
    private float startedAt;
    private bool done;

    /// <summary>
    /// With a delay the clock starts in the future and t stays negative until then. Printed at
    /// once, not first in LateUpdate.
    /// </summary>
    public static DittoCopy Add(RectTransform sheet, IEnumerable<TMP_Text> texts, float delay)
    {
        var result = sheet.gameObject.AddComponent<DittoCopy>();
        result.sheet = sheet;
        result.texts.AddRange(texts);
        result.startedAt = Time.unscaledTime + delay;
        result.Print();
        return result;
    }

    private void LateUpdate()
    {
        // After done, nothing more is written; the last pass rebuilt the mesh untinted.
        if (!done)
        {
            Print();
        }
    }

    private void Print()
    {
        float t = Time.unscaledTime - startedAt;
        done = Ditto.Done(t);
        Color violet = PaperText.ToColor(Ditto.Violet);
        Rect face = sheet.rect;

        foreach (TMP_Text text in texts)
        {
            // Forced rather than waited for: a text that appears mid-scene has no mesh for a frame.
            text.ForceMeshUpdate();
            // The rebuild resets colours each frame, so the tint never compounds.
            if (done)
            {
                continue;
            }

            TMP_TextInfo info = text.textInfo;
            for (int i = 0; i < info.characterCount; i++)
            {
                TMP_CharacterInfo ch = info.characterInfo[i];
                if (!ch.isVisible)
                {
                    continue;
                }
                Vector3 middle = (ch.bottomLeft + ch.topRight) * 0.5f;
                // Measured in sheet space: depth runs from 0 at the sheet's top to 1 at its
                // bottom, across all texts.
                Vector2 on = sheet.InverseTransformPoint(text.transform.TransformPoint(middle));
                (float alpha, float copied) = Ditto.At(
                    Mathf.Clamp01((face.yMax - on.y) / Mathf.Max(1, face.height)), t);
                Color32[] colors = info.meshInfo[ch.materialReferenceIndex].colors32;
                for (int v = 0; v < 4; v++)
                {
                    Color old = colors[ch.vertexIndex + v];
                    // Only the hue moves toward violet; each vertex keeps its alpha before fading.
                    Color printed = Color.Lerp(old, new Color(violet.r, violet.g, violet.b, old.a), copied);
                    printed.a *= alpha;
                    colors[ch.vertexIndex + v] = printed;
                }
            }
            // Colours alone: the glyphs themselves do not change while the ink does.
            text.UpdateVertexData(TMP_VertexDataUpdateFlags.Colors32);
        }
    }
}
