// Stand-in for Unity's UI core in the UnityEngine namespace: RectTransform (rect from anchors,
// pivot and size within the parent's rect), Canvas, CanvasGroup, RectTransformUtility, RectOffset.
// Nothing is drawn; an overlay canvas spans the stand-in screen in pixels.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public sealed class RectTransform : Transform
    {
        Vector2 aMin = new(0.5f, 0.5f), aMax = new(0.5f, 0.5f), piv = new(0.5f, 0.5f), size = new(100f, 100f), anchored;
        Rect known;

        public RectTransform() => known = rect;

        public Vector2 anchorMin { get => aMin; set { aMin = value; Changed(this); } }
        public Vector2 anchorMax { get => aMax; set { aMax = value; Changed(this); } }
        public Vector2 pivot { get => piv; set { piv = value; Changed(this); } }
        public Vector2 sizeDelta { get => size; set { size = value; Changed(this); } }
        public Vector2 anchoredPosition { get => anchored; set => anchored = value; }

        public Vector2 offsetMin
        {
            get => anchored - Vector2.Scale(size, piv);
            set
            {
                var by = value - offsetMin;
                size -= by;
                anchored += Vector2.Scale(by, Vector2.one - piv);
                Changed(this);
            }
        }

        public Vector2 offsetMax
        {
            get => anchored + Vector2.Scale(size, Vector2.one - piv);
            set
            {
                var by = value - offsetMax;
                size += by;
                anchored += Vector2.Scale(by, piv);
                Changed(this);
            }
        }

        Rect ParentRect => parent is RectTransform p ? p.rect : default;

        /// <summary>The rectangle in local space, around the pivot: the anchors' share of the parent's rect plus sizeDelta.</summary>
        public Rect rect
        {
            get
            {
                var s = Vector2.Scale(aMax - aMin, ParentRect.size) + size;
                return new Rect(-piv.x * s.x, -piv.y * s.y, s.x, s.y);
            }
        }

        Vector2 AnchorPoint
        {
            get
            {
                var p = ParentRect;
                return p.min + Vector2.Scale(p.size, aMin + Vector2.Scale(aMax - aMin, piv));
            }
        }

        public override Vector3 localPosition
        {
            get
            {
                var at = AnchorPoint + anchored;
                return new Vector3(at.x, at.y, localPos.z);
            }
            set
            {
                anchored = (Vector2)value - AnchorPoint;
                localPos.z = value.z;
            }
        }

        /// <summary>
        /// A null array or one shorter than four throws here, whereas Unity logs an error and
        /// returns without writing any corners.
        /// </summary>
        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            var r = rect;
            fourCornersArray[0] = TransformPoint(new Vector3(r.xMin, r.yMin));
            fourCornersArray[1] = TransformPoint(new Vector3(r.xMin, r.yMax));
            fourCornersArray[2] = TransformPoint(new Vector3(r.xMax, r.yMax));
            fourCornersArray[3] = TransformPoint(new Vector3(r.xMax, r.yMin));
        }

        internal override void BecomeRect() { }

        /// <summary>Sends OnRectTransformDimensionsChange to each RectTransform under t whose rect changed.</summary>
        internal static void Changed(Transform t)
        {
            if (t is not RectTransform rt) return;
            var now = rt.rect;
            if (now != rt.known)
            {
                rt.known = now;
                if (rt.gameObject.activeInHierarchy)
                    foreach (var b in rt.gameObject.GetComponents<MonoBehaviour>())
                        if (b.awoken) b.Send("OnRectTransformDimensionsChange");
            }
            foreach (var child in rt.children.ToList()) Changed(child);
        }
    }

    [RequireComponent(typeof(RectTransform))]
    public sealed class Canvas : Behaviour
    {
        static Material defaultMaterial;
        RenderMode mode;
        float scale = 1f;

        public RenderMode renderMode { get => mode; set { mode = value; Fit(); } }
        public float scaleFactor { get => scale; set { scale = value; Fit(); } }
        public Camera worldCamera { get; set; }
        public int sortingOrder { get; set; }
        public bool isRootCanvas => transform.parent?.GetComponentInParent<Canvas>(true) is null;

        public Canvas rootCanvas
        {
            get
            {
                var root = this;
                for (var t = transform.parent; t is not null; t = t.parent)
                    if (t.GetComponent<Canvas>() is { } c) root = c;
                return root;
            }
        }

        public delegate void WillRenderCanvases();

        /// <summary>Raised each frame after LateUpdate, where Unity lays out and draws its canvases (see StandIn.Step).</summary>
        public static event WillRenderCanvases willRenderCanvases;


        internal static void Render()
        {
            try { willRenderCanvases?.Invoke(); }
            catch (System.Exception e) { StandIn.Report(e); }
        }

        public static Material GetDefaultCanvasMaterial() => defaultMaterial == null ? defaultMaterial = new Material(Shader.Find("UI/Default")) { name = "Default UI Material" } : defaultMaterial;

        internal override void Woken() => Fit();

        /// <summary>A root canvas not in world space covers the screen: its units are pixels divided by scaleFactor.</summary>
        internal void Fit()
        {
            // A ScreenSpaceCamera canvas is laid out here like an overlay, in pixels centred on
            // the screen; Unity does that only when its worldCamera is null, and otherwise places
            // it planeDistance in front of that camera.
            if (destroyed || mode == RenderMode.WorldSpace || !isRootCanvas || transform is not RectTransform rt) return;
            var screen = new Vector2(Screen.width, Screen.height);
            if (rt.anchorMin != Vector2.zero) rt.anchorMin = Vector2.zero;
            if (rt.anchorMax != Vector2.zero) rt.anchorMax = Vector2.zero;
            if (rt.pivot != new Vector2(0.5f, 0.5f)) rt.pivot = new Vector2(0.5f, 0.5f);
            if (rt.sizeDelta != screen / scale) rt.sizeDelta = screen / scale;
            rt.localScale = new Vector3(scale, scale, scale);
            rt.position = screen / 2f;
        }

        internal static void FitAll()
        {
            foreach (var c in Scene.Find<Canvas>().ToList()) c.Fit();
        }
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
    }

    public class RectOffset
    {
        public int left, right, top, bottom;

        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) => (this.left, this.right, this.top, this.bottom) = (left, right, top, bottom);

    }

    /// <summary>Screen points are pixels; a null camera is an overlay canvas, where world space is screen space.</summary>
    public static class RectTransformUtility
    {
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint) => cam == null ? worldPoint : cam.WorldToScreenPoint(worldPoint);

        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = default;
            var normal = rect.rotation * Vector3.forward;
            var (origin, direction) = cam == null ? (new Vector3(screenPoint.x, screenPoint.y, -1000f), Vector3.forward) : cam.ScreenRay(screenPoint);
            float facing = Vector3.Dot(direction, normal);
            if (Mathf.Abs(facing) < 1E-06f) return false;
            // A plane lying behind the ray's origin still gives a point here, whereas Unity's
            // Plane.Raycast reports no hit for a negative distance, so Unity's method returns
            // false there.
            var hit = origin + direction * (Vector3.Dot(rect.position - origin, normal) / facing);
            localPoint = rect.InverseTransformPoint(hit);
            return true;
        }

        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam) =>
            ScreenPointToLocalPointInRectangle(rect, screenPoint, cam, out var local) && rect.rect.Contains(local);
    }
}
