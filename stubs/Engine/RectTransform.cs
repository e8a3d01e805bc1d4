// Stand-in for the Unity engine (UnityEngine): RectTransform with its anchor and offset math, RectTransformUtility.
namespace UnityEngine
{
    public sealed class RectTransform : Transform
    {
        public enum Axis { Horizontal, Vertical }

        private Vector2 min = new Vector2(.5f, .5f), max = new Vector2(.5f, .5f), position, size = new Vector2(100f, 100f), piv = new Vector2(.5f, .5f);

        public Vector2 anchorMin { get => min; set { min = value; Refresh(); } }
        public Vector2 anchorMax { get => max; set { max = value; Refresh(); } }
        public Vector2 pivot { get => piv; set { piv = value; Refresh(); } }
        /// <summary>
        /// anchoredPosition is kept apart from localPosition here. Moving the transform directly
        /// leaves it unchanged, and the next Refresh puts the pivot back. In Unity,
        /// anchoredPosition follows changes to localPosition.
        /// </summary>
        public Vector2 anchoredPosition { get => position; set { position = value; Refresh(); } }
        public Vector2 sizeDelta { get => size; set { size = value; Refresh(); } }

        public Vector2 offsetMin
        {
            get => position - Vector2.Scale(size, piv);
            set
            {
                Vector2 d = value - offsetMin;
                size -= d;
                position += Vector2.Scale(d, Vector2.one - piv);
                Refresh();
            }
        }

        public Vector2 offsetMax
        {
            get => position + Vector2.Scale(size, Vector2.one - piv);
            set
            {
                Vector2 d = value - offsetMax;
                size += d;
                position += Vector2.Scale(d, piv);
                Refresh();
            }
        }

        public Rect rect
        {
            get
            {
                Vector2 s = Vector2.Scale(ParentRect().size, max - min) + size;
                return new Rect(-piv.x * s.x, -piv.y * s.y, s.x, s.y);
            }
        }

        public void SetSizeWithCurrentAnchors(Axis axis, float value)
        {
            int i = (int)axis;
            Vector2 s = size;
            s[i] = value - ParentRect().size[i] * (max[i] - min[i]);
            sizeDelta = s;
        }

        public void GetWorldCorners(Vector3[] corners)
        {
            Rect r = rect;
            corners[0] = TransformPoint(new Vector3(r.xMin, r.yMin, 0f));
            corners[1] = TransformPoint(new Vector3(r.xMin, r.yMax, 0f));
            corners[2] = TransformPoint(new Vector3(r.xMax, r.yMax, 0f));
            corners[3] = TransformPoint(new Vector3(r.xMax, r.yMin, 0f));
        }

        private Rect ParentRect() => parent is RectTransform p ? p.rect : new Rect(0f, 0f, 0f, 0f);

        // Places the pivot at the anchor reference point plus anchoredPosition, as the layout would, then the children.
        internal void Refresh()
        {
            Rect p = ParentRect();
            Vector2 anchor = p.min + Vector2.Scale(p.size, min + Vector2.Scale(max - min, piv)) + position;
            localPosition = new Vector3(anchor.x, anchor.y, localPosition.z);
            for (int i = 0; i < childCount; i++)
                if (GetChild(i) is RectTransform child) child.Refresh();
        }
    }

    public static class RectTransformUtility
    {
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint) => cam == null ? (Vector2)worldPoint : (Vector2)cam.WorldToScreenPoint(worldPoint);

        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = Vector2.zero;
            Ray ray = cam == null ? new Ray(new Vector3(screenPoint.x, screenPoint.y, rect.position.z - 100f), Vector3.forward) : cam.ScreenPointToRay(screenPoint);
            Plane plane = new Plane(rect.rotation * Vector3.back, rect.position);
            if (!plane.Raycast(ray, out float distance)) return false;
            localPoint = rect.InverseTransformPoint(ray.GetPoint(distance));
            return true;
        }

        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint) => RectangleContainsScreenPoint(rect, screenPoint, null);

        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam) =>
            ScreenPointToLocalPointInRectangle(rect, screenPoint, cam, out Vector2 local) && rect.rect.Contains(local);
    }
}
