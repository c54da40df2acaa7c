using BetterCoop.Core;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace BetterCoop.Ui.Paper
{
    /// The passenger photograph, and the name and job printed under it.
    internal static class ScoutPhoto
    {
        public const float Width = 124;
        public const float PhotoHeight = 155;
        public const float CaptionHeight = 56;
        private const float CaptionMargin = 4;

        /// <summary>
        /// 155 + 56 = 211.
        /// </summary>
        public const float Height = PhotoHeight + CaptionHeight;

        // Whether a photograph lies loose or wears a paper clip.
        internal enum Mount { Loose, Clip }

        // Hung by the picture's top left, and tilted a little.
        private static readonly Vector2 ClipSize = new(15, 42);

        /// One passenger: their picture, then their name and their job.
        public static void Add(RectTransform parent, TMP_Text template, IPortraits portraits,
            int actor, string name, string role, Mount mount = Mount.Loose)
        {
            var photo = PhotoArea(parent);
            // Photographs are never hung perfectly straight.
            photo.localRotation = Quaternion.Euler(0, 0, Tilt(actor));
            // The print is drawn on the area itself, under its children. The picture is inset 5
            // all round, leaving a border.
            VectorView.Add(photo, space => FormDrawing.Print(space.x, space.y), Color.clear);

            var picture = PaperList.NewRect("Picture", photo);
            picture.anchorMin = Vector2.zero;
            picture.anchorMax = Vector2.one;
            picture.offsetMin = new Vector2(5, 5);
            picture.offsetMax = new Vector2(-5, -5);
            PhotoPrint.Add(picture, portraits, actor);

            // The edge is drawn over the picture.
            var edge = PaperList.NewRect("Edge", picture);
            edge.anchorMin = Vector2.zero;
            edge.anchorMax = Vector2.one;
            edge.offsetMax = edge.offsetMin = Vector2.zero;
            VectorView.Add(edge, space => FormDrawing.PhotoEdge(space.x, space.y), Color.clear);

            if (mount == Mount.Clip)
            {
                var grip = PaperList.NewRect("Clip", photo);
                grip.anchorMax = grip.anchorMin = new Vector2(0, 1);
                grip.pivot = new Vector2(0.5f, .5f);
                grip.sizeDelta = ClipSize;
                // The clip is centred 24 right of and 4 below the top-left corner, and turned 7°
                // clockwise on top of the photograph's tilt.
                grip.anchoredPosition = new Vector2(24, -4);
                grip.localRotation = Quaternion.Euler(0, 0, -7);
                VectorView.Add(grip, space => FormDrawing.PaperClip(space.x, space.y), Color.clear);
            }

            // The caption below the frame.
            var caption = Caption(parent);
            var layout = caption.gameObject.AddComponent<VerticalLayoutGroup>();
            layout.childControlWidth = layout.childControlHeight = true;
            layout.childForceExpandWidth = true;
            layout.childForceExpandHeight = false;
            layout.childAlignment = TextAnchor.UpperCenter;
            // The two lines sit a little tighter than stacked.
            layout.spacing = -2;

            // The name first.
            var who = PaperText.Make(PaperList.NewRect("Name", caption).gameObject, template,
                24, TextAlignmentOptions.Top);
            PaperText.Fit(who, 14);
            // Long names are cut off with an ellipsis.
            who.overflowMode = TextOverflowModes.Ellipsis;
            who.text = name;
            Tall(who, 30);

            // Then the role, in ink, where there is one.
            if (role != null)
            {
                var job = PaperText.Make(PaperList.NewRect("Role", caption).gameObject, template,
                    17, TextAlignmentOptions.Top);
                job.text = role;
                job.color = PaperText.Ink;
                // Tighter than the name.
                Tall(job, 20);
            }
        }

        /// Photo corners alone, drawn a little larger than the photograph and
        /// at its tilt.
        public static void Corners(RectTransform parent, int actor)
        {
            var corner = PhotoArea(parent);
            corner.name = "Corners";
            float overlap = 4;
            corner.sizeDelta = new Vector2(Width + 2 * overlap, PhotoHeight + 2 * overlap);
            // Pivoted at the photograph's own top, so the tilt matches it.
            corner.pivot = new Vector2(0.5f, 1 - overlap / (PhotoHeight + 2 * overlap));
            corner.anchoredPosition = Vector2.zero;
            corner.localRotation = Quaternion.Euler(0, 0, Tilt(actor));
            VectorView.Add(corner, space => FormDrawing.PhotoCorners(space.x, space.y), Color.clear);
        }

        /// The small turn a photograph lies at, up to 1.8 degrees either way;
        /// the same for each of a passenger's photographs.
        public static float Tilt(int actor) => (((actor * 37) % 7 + 7) % 7 - 3) * 0.6f;

        // A fixed line height for the caption's layout.
        private static void Tall(TMP_Text text, float height)
        {
            var measure = text.gameObject.AddComponent<LayoutElement>();
            measure.minHeight = measure.preferredHeight = height;
            // Priority 2 lets these heights override the text's own preferred height.
            measure.layoutPriority = 2;
        }

        /// A full-size empty area at the back of the photograph.
        internal static RectTransform Layer(string name, RectTransform photo)
        {
            var layer = PaperList.NewRect(name, photo);
            layer.anchorMin = Vector2.zero;
            layer.anchorMax = Vector2.one;
            layer.offsetMin = layer.offsetMax = Vector2.zero;
            // First sibling, so it draws beneath everything already on the photograph.
            layer.SetAsFirstSibling();
            return layer;
        }

        // Pinned by the top.
        public static RectTransform PhotoArea(RectTransform parent)
        {
            var photo = PaperList.NewRect("Photo", parent);
            var anchor = new Vector2(0.5f, 1);
            photo.anchorMax = anchor;
            photo.anchorMin = anchor;
            photo.pivot = new Vector2(0.5f, 1);
            photo.sizeDelta = new Vector2(Width, PhotoHeight);
            photo.anchoredPosition = Vector2.zero;
            return photo;
        }

        public static RectTransform Caption(RectTransform parent)
        {
            var caption = PaperList.NewRect("Caption", parent);
            caption.anchorMin = Vector2.zero;
            caption.anchorMax = new Vector2(1, 0);
            caption.pivot = new Vector2(0.5f, 0);
            // 8 narrower than the parent and 52 high, sitting on its bottom edge.
            caption.sizeDelta = new Vector2(-8, 52);
            caption.anchoredPosition = Vector2.zero;
            return caption;
        }
    }
}
