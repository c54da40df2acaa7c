// Stand-in for Unity's UI (UnityEngine.UI, uGUI): graphics that rebuild their meshes, once
// marked dirty, where the frame renders its canvases; selectables with navigation and states;
// buttons; and the layout components, which hold their values (no layout is computed). Nothing
// is drawn.
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    /// <summary>
    /// A UI graphic. SetVerticesDirty has the mesh rebuilt when the frame renders its canvases:
    /// OnPopulateMesh, then ModifyMesh of each enabled mesh effect on the object.
    /// </summary>
    [RequireComponent(typeof(RectTransform))]
    public abstract class Graphic : UIBehaviour
    {
        private static readonly HashSet<Graphic> Dirty = new();
        private Color m_Color = Color.white;
        private Material m_Material;
        private readonly VertexHelper mesh = new();

        static Graphic() => Canvas.willRenderCanvases += RebuildDirty;

        protected static Texture2D s_WhiteTexture => Texture2D.whiteTexture;

        public virtual Color color
        {
            get => m_Color;
            set
            {
                if (m_Color != value)
                {
                    m_Color = value;
                    SetVerticesDirty();
                }
            }
        }

        public virtual bool raycastTarget { get; set; } = true;

        public RectTransform rectTransform => transform as RectTransform;

        /// <summary>The nearest canvas above, or null when the graphic is on none.</summary>
        public Canvas canvas => GetComponentInParent<Canvas>();

        public virtual Material material
        {
            get => m_Material != null ? m_Material : Canvas.GetDefaultCanvasMaterial();
            set
            {
                m_Material = value;
                SetMaterialDirty();
            }
        }

        public virtual Texture mainTexture => s_WhiteTexture;

        /// <summary>Has the mesh rebuilt where the canvases are rendered in the frame.</summary>
        public virtual void SetVerticesDirty()
        {
            if (IsActive())
            {
                Dirty.Add(this);
            }
        }

        /// <summary>Nothing renders materials here, so there is nothing to refresh.</summary>
        public virtual void SetMaterialDirty()
        {
        }

        protected override void OnEnable() => SetVerticesDirty();

        protected override void OnRectTransformDimensionsChange() => SetVerticesDirty();

        private static void RebuildDirty()
        {
            Graphic[] now = new Graphic[Dirty.Count];
            Dirty.CopyTo(now);
            Dirty.Clear();
            foreach (Graphic graphic in now)
            {
                try
                {
                    if (graphic != null && graphic.IsActive())
                    {
                        graphic.UpdateGeometry();
                    }
                }
                catch (System.Exception e)
                {
                    StandIn.Report(e);
                }
            }
        }

        /// <summary>Builds the mesh, and lets each enabled mesh effect on the object change it.</summary>
        protected virtual void UpdateGeometry()
        {
            OnPopulateMesh(mesh);
            foreach (BaseMeshEffect effect in GetComponents<BaseMeshEffect>())
            {
                if (effect.isActiveAndEnabled)
                {
                    effect.ModifyMesh(mesh);
                }
            }
        }

        /// <summary>One quad over the rect in the graphic's colour.</summary>
        protected virtual void OnPopulateMesh(VertexHelper vh)
        {
            Rect r = rectTransform.rect;
            Color32 c = color;
            vh.Clear();
            vh.AddVert(new Vector3(r.xMin, r.yMin), c, new Vector2(0f, 0f));
            vh.AddVert(new Vector3(r.xMin, r.yMax), c, new Vector2(0f, 1f));
            vh.AddVert(new Vector3(r.xMax, r.yMax), c, new Vector2(1f, 1f));
            vh.AddVert(new Vector3(r.xMax, r.yMin), c, new Vector2(1f, 0f));
            vh.AddTriangle(0, 1, 2);
            vh.AddTriangle(2, 3, 0);
        }
    }

    public abstract class MaskableGraphic : Graphic
    {
    }

    /// <summary>
    /// The mesh is the full quad from Graphic at any fillAmount; in uGUI a Filled image cuts its
    /// mesh by this amount.
    /// </summary>
    public class Image : MaskableGraphic
    {
        public float fillAmount { get; set; } = 1f;
    }

    /// <summary>
    /// This stub never overrides mainTexture, so the graphic still reports the white texture;
    /// uGUI's RawImage reports the texture set here.
    /// </summary>
    public class RawImage : MaskableGraphic
    {
        private Texture m_Texture;

        public Texture texture
        {
            get => m_Texture;
            set
            {
                m_Texture = value;
                SetMaterialDirty();
            }
        }

        /// <summary>
        /// Held only: the mesh always maps UVs 0 to 1, while uGUI's RawImage builds its UVs from
        /// this rect.
        /// </summary>
        public Rect uvRect { get; set; } = new Rect(0f, 0f, 1f, 1f);
    }

    public struct UIVertex
    {
        public Vector3 position;
        public Color32 color;
        public Vector4 uv0;
    }

    /// <summary>The vertices and triangles of a graphic's mesh as it is built.</summary>
    public class VertexHelper
    {
        private readonly List<UIVertex> vertices = new();
        private readonly List<int> indices = new();

        public int currentVertCount => vertices.Count;

        public void Clear()
        {
            vertices.Clear();
            indices.Clear();
        }

        public void AddVert(Vector3 position, Color32 color, Vector4 uv0) =>
            vertices.Add(new UIVertex { position = position, color = color, uv0 = uv0 });

        public void AddTriangle(int idx0, int idx1, int idx2)
        {
            indices.Add(idx0);
            indices.Add(idx1);
            indices.Add(idx2);
        }

        /// <summary>The triangles' vertices, three a triangle.</summary>
        public void GetUIVertexStream(List<UIVertex> stream)
        {
            stream.Clear();
            foreach (int index in indices)
            {
                stream.Add(vertices[index]);
            }
        }
    }

    /// <summary>Changes the mesh of the graphic on its object; enabling or disabling it rebuilds that mesh.</summary>
    public abstract class BaseMeshEffect : UIBehaviour
    {
        protected Graphic graphic => GetComponent<Graphic>();

        protected override void OnEnable() => Dirty();

        protected override void OnDisable() => Dirty();

        public abstract void ModifyMesh(VertexHelper vh);

        private void Dirty()
        {
            if (graphic != null)
            {
                graphic.SetVerticesDirty();
            }
        }
    }

    public struct Navigation
    {
        public enum Mode
        {
            None,
            Automatic,
        }

        public Mode mode { get; set; }
    }

    /// <summary>
    /// A control that can be selected and hovered. Each change of state calls
    /// DoStateTransition; a move selects the nearest enabled selectable in that direction.
    /// </summary>
    public class Selectable : UIBehaviour, ISelectHandler, IDeselectHandler
    {
        private static readonly List<Selectable> enabledSelectables = new();
        private bool pointerInside;
        private bool hasSelection;

        public enum Transition
        {
            None,
            ColorTint,
        }

        protected enum SelectionState
        {
            Normal,
            Highlighted,
            Pressed,
            Selected,
            Disabled,
        }

        public Transition transition { get; set; } = Transition.ColorTint;

        public Navigation navigation { get; set; } = new Navigation { mode = Navigation.Mode.Automatic };

        /// <summary>False under an enabled CanvasGroup that is not interactable.</summary>
        public virtual bool IsInteractable()
        {
            // The walk goes to the root; uGUI also checks the selectable's own interactable flag
            // and stops at a CanvasGroup with ignoreParentGroups.
            for (Transform t = transform; t != null; t = t.parent)
            {
                CanvasGroup group = t.GetComponent<CanvasGroup>();
                if (group != null && group.enabled && !group.interactable)
                {
                    return false;
                }
            }
            return true;
        }

        public virtual void Select()
        {
            if (EventSystem.current != null)
            {
                EventSystem.current.SetSelectedGameObject(gameObject);
            }
        }

        public virtual void OnMove(AxisEventData eventData)
        {
            Vector3 direction = eventData.moveDir switch
            {
                MoveDirection.Left => new Vector3(-1f, 0f, 0f),
                MoveDirection.Right => new Vector3(1f, 0f, 0f),
                MoveDirection.Up => new Vector3(0f, 1f, 0f),
                MoveDirection.Down => new Vector3(0f, -1f, 0f),
                _ => Vector3.zero,
            };
            Selectable next = Neighbour(direction);
            if (next != null)
            {
                eventData.Use();
                next.Select();
            }
        }

        /// <summary>
        /// Nothing here sets pointerInside back to false when the pointer leaves, unlike uGUI's
        /// OnPointerExit, so Highlighted lasts until the control is disabled.
        /// </summary>
        public virtual void OnPointerEnter(PointerEventData eventData)
        {
            pointerInside = true;
            Evaluate(false);
        }

        public virtual void OnSelect(BaseEventData eventData)
        {
            hasSelection = true;
            Evaluate(false);
        }

        public virtual void OnDeselect(BaseEventData eventData)
        {
            hasSelection = false;
            Evaluate(false);
        }

        /// <summary>Shows a state; there is no tint or sprite to change here.</summary>
        protected virtual void DoStateTransition(SelectionState state, bool instant)
        {
        }

        protected override void OnEnable()
        {
            enabledSelectables.Add(this);
            Evaluate(true);
        }

        protected override void OnDisable()
        {
            enabledSelectables.Remove(this);
            pointerInside = hasSelection = false;
            Evaluate(true);
        }

        private void Evaluate(bool instant)
        {
            SelectionState state = !IsInteractable() ? SelectionState.Disabled
                : hasSelection ? SelectionState.Selected
                : pointerInside ? SelectionState.Highlighted
                : SelectionState.Normal;
            DoStateTransition(state, instant);
        }

        /// <summary>
        /// The interactable selectable, with navigation, lying most nearly in the direction and
        /// closest: the best ratio of distance along the direction to squared distance.
        /// </summary>
        private Selectable Neighbour(Vector3 direction)
        {
            if (navigation.mode == Navigation.Mode.None || direction == Vector3.zero)
            {
                return null;
            }
            Vector3 from = transform.position;
            Selectable best = null;
            float bestScore = 0f;
            foreach (Selectable other in enabledSelectables)
            {
                if (other == this || other.navigation.mode == Navigation.Mode.None || !other.IsInteractable())
                {
                    continue;
                }
                // Measured between transform positions, where uGUI starts from the edge of this
                // control's rect facing the direction.
                Vector3 offset = other.transform.position - from;
                float along = Vector3.Dot(direction, offset);
                if (along <= 0f)
                {
                    continue;
                }
                float score = along / offset.sqrMagnitude;
                if (score > bestScore)
                {
                    best = other;
                    bestScore = score;
                }
            }
            return best;
        }
    }

    /// <summary>A selectable whose onClick runs on a left click or a submit.</summary>
    public class Button : Selectable, IPointerClickHandler, ISubmitHandler
    {
        public class ButtonClickedEvent : UnityEvent
        {
        }

        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left)
            {
                Press();
            }
        }

        public virtual void OnSubmit(BaseEventData eventData) => Press();

        private void Press()
        {
            if (IsActive() && IsInteractable())
            {
                onClick.Invoke();
            }
        }
    }

    public class LayoutElement : UIBehaviour
    {
        public bool ignoreLayout { get; set; }

        public float minWidth { get; set; } = -1f;

        public float minHeight { get; set; } = -1f;

        public float preferredWidth { get; set; } = -1f;

        public float preferredHeight { get; set; } = -1f;

        public float flexibleWidth { get; set; } = -1f;

        public int layoutPriority { get; set; } = 1;
    }

    public abstract class LayoutGroup : UIBehaviour
    {
        public RectOffset padding { get; set; } = new RectOffset(0, 0, 0, 0);

        public TextAnchor childAlignment { get; set; }
    }

    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        public float spacing { get; set; }

        public bool childControlWidth { get; set; } = true;

        public bool childControlHeight { get; set; } = true;

        public bool childForceExpandWidth { get; set; } = true;

        public bool childForceExpandHeight { get; set; } = true;
    }

    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
    }

    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
    }

    public class GridLayoutGroup : LayoutGroup
    {
        public enum Constraint
        {
            Flexible,
            FixedColumnCount,
        }

        public Vector2 cellSize { get; set; } = new Vector2(100f, 100f);

        public Vector2 spacing { get; set; }

        public Constraint constraint { get; set; }

        public int constraintCount { get; set; } = 2;
    }

    public class ContentSizeFitter : UIBehaviour
    {
        public enum FitMode
        {
            Unconstrained,
            PreferredSize,
        }

        public FitMode verticalFit { get; set; }
    }

    public static class LayoutRebuilder
    {
        /// <summary>No layout is computed here: the rects keep the sizes the code gave them.</summary>
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot)
        {
        }
    }

    /// <summary>
    /// Only holds softness: no child is clipped here, whereas uGUI's RectMask2D clips to its rect.
    /// </summary>
    public class RectMask2D : UIBehaviour
    {
        public Vector2Int softness { get; set; }
    }

    /// <summary>
    /// Nothing scales a canvas here: the mode, resolution and match are only stored.
    /// </summary>
    public class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode
        {
            ConstantPixelSize,
            ScaleWithScreenSize,
        }

        public ScaleMode uiScaleMode { get; set; }

        public Vector2 referenceResolution { get; set; } = new Vector2(800f, 600f);

        public float matchWidthOrHeight { get; set; }
    }
}
