// Stand-in for Unity's Vector Graphics package (Unity.VectorGraphics): SVG is not parsed or
// tessellated here. An imported document is an empty scene, and tessellating gives no geometry.
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace Unity.VectorGraphics
{
    public class Scene
    {
    }

    public struct Matrix2D
    {
        public float m00, m01, m02, m10, m11, m12;

        public static Vector2 operator *(Matrix2D m, Vector2 v) =>
            new Vector2(m.m00 * v.x + m.m01 * v.y + m.m02, m.m10 * v.x + m.m11 * v.y + m.m12);
    }

    public class SVGParser
    {
        public struct SceneInfo
        {
            public Scene Scene { get; internal set; }
        }

        /// <summary>
        /// The reader is never read, so even malformed text gives an empty scene; the package
        /// parses the SVG.
        /// </summary>
        public static SceneInfo ImportSVG(TextReader textReader, float dpi, float pixelsPerUnit) =>
            new SceneInfo { Scene = new Scene() };
    }

    public static class VectorUtils
    {
        public class Geometry
        {
            public Vector2[] Vertices;
            public ushort[] Indices;
            public Color Color;
            public Matrix2D WorldTransform;
        }

        public struct TessellationOptions
        {
            public float StepDistance { get; set; }
            public float MaxCordDeviation { get; set; }
            public float MaxTanAngleDeviation { get; set; }
            public float SamplingStepSize { get; set; }
        }

        public static List<Geometry> TessellateScene(Scene scene, TessellationOptions options) => new List<Geometry>();
    }
}
