// Stand-in for the Unity engine: Transform and RectTransform in 2D, with every position and size
// computed from the parent's rect as anchors work (scale included, rotation ignored).
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component
    {
        internal Transform _parent;
        internal List<Transform> _children = new List<Transform>();
        private Vector3 _localPosition;

        public Vector3 localScale { get; set; } = Vector3.one;
        public Quaternion localRotation { get; set; } = Quaternion.identity;

        public virtual Vector3 localPosition
        {
            get { return _localPosition; }
            set { _localPosition = value; }
        }

        public Transform parent
        {
            get { return _parent; }
            set { SetParent(value, true); }
        }

        public int childCount => _children.Count;

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 world = worldPositionStays ? TransformPoint(Vector3.zero) : Vector3.zero;
            if (_parent is object)
                _parent._children.Remove(this);
            _parent = newParent;
            if (newParent is object)
                newParent._children.Add(this);
            if (worldPositionStays)
                localPosition = newParent is object ? newParent.InverseTransformPoint(world) : world;
            Engine.Refresh(gameObject);
        }

        public Transform Find(string childName)
        {
            // Only direct children are searched, by exact name, and the first match wins; Unity's
            // Transform.Find also takes a slash-separated path such as "a/b" and walks down it,
            // which this stub does not.
            return _children.Find(child => child.name == childName);
        }

        public bool IsChildOf(Transform ancestor)
        {
            for (Transform node = this; node is object; node = node._parent)
            {
                if (node == ancestor)
                    return true;
            }
            return false;
        }

        public Transform GetChild(int index)
        {
            return _children[index];
        }

        public int GetSiblingIndex()
        {
            // A transform with no parent always reports 0 here, whereas Unity gives its position
            // among the scene's root objects.
            return _parent is object ? _parent._children.IndexOf(this) : 0;
        }

        public void SetSiblingIndex(int index)
        {
            // On a transform with no parent this returns without doing anything, while Unity
            // reorders the scene's root objects.
            if (_parent is null)
                return;
            _parent._children.Remove(this);
            _parent._children.Insert(Mathf.Clamp(index, 0, _parent._children.Count), this);
        }

        private Vector3 TransformPointInParent(Vector3 point)
        {
            Vector3 scale = localScale;
            return localPosition + new Vector3(point.x * scale.x, point.y * scale.y, point.z * scale.z);
        }

        public Vector3 TransformPoint(Vector3 point)
        {
            Vector3 inParent = TransformPointInParent(point);
            return _parent is object ? _parent.TransformPoint(inParent) : inParent;
        }

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            Vector3 inParent = _parent is object ? _parent.InverseTransformPoint(point) : point;
            Vector3 offset = inParent - localPosition;
            Vector3 scale = localScale;
            return new Vector3(offset.x / scale.x, offset.y / scale.y, scale.z == 0f ? 0f : offset.z / scale.z);
        }
    }

    public sealed class RectTransform : Transform
    {
        public enum Axis
        {
            Horizontal,
            Vertical
        }

        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
        public Vector2 anchoredPosition { get; set; }
        private float _z;

        private Rect ParentRect => parent is RectTransform rectParent ? rectParent.rect : new Rect(0f, 0f, 0f, 0f);

        public Rect rect
        {
            get
            {
                Rect parentRect = ParentRect;
                var size = new Vector2(parentRect.width * (anchorMax.x - anchorMin.x) + sizeDelta.x,
                    parentRect.height * (anchorMax.y - anchorMin.y) + sizeDelta.y);
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }

        private Vector2 AnchorReference
        {
            get
            {
                Rect parentRect = ParentRect;
                return new Vector2(
                    parentRect.xMin + parentRect.width * Mathf.LerpUnclamped(anchorMin.x, anchorMax.x, pivot.x),
                    parentRect.yMin + parentRect.height * Mathf.LerpUnclamped(anchorMin.y, anchorMax.y, pivot.y));
            }
        }

        public override Vector3 localPosition
        {
            get
            {
                Vector2 position = AnchorReference + anchoredPosition;
                return new Vector3(position.x, position.y, _z);
            }
            set
            {
                anchoredPosition = (Vector2)value - AnchorReference;
                _z = value.z;
            }
        }

        public Vector3 anchoredPosition3D
        {
            get { return new Vector3(anchoredPosition.x, anchoredPosition.y, _z); }
            set
            {
                anchoredPosition = value;
                _z = value.z;
            }
        }

        public Vector2 offsetMin
        {
            get { return anchoredPosition - Vector2.Scale(sizeDelta, pivot); }
            set
            {
                Vector2 offset = value - offsetMin;
                sizeDelta -= offset;
                anchoredPosition += Vector2.Scale(offset, Vector2.one - pivot);
            }
        }

        public Vector2 offsetMax
        {
            get { return anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot); }
            set
            {
                Vector2 offset = value - offsetMax;
                sizeDelta += offset;
                anchoredPosition += Vector2.Scale(offset, pivot);
            }
        }

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            Rect parentRect = ParentRect;
            Vector2 delta = sizeDelta;
            if (axis == Axis.Horizontal)
                delta.x = size - parentRect.width * (anchorMax.x - anchorMin.x);
            else
                delta.y = size - parentRect.height * (anchorMax.y - anchorMin.y);
            sizeDelta = delta;
        }
    }

    public static class RectTransformUtility
    {
        /// <summary>The screen is a root overlay canvas, so a screen point is a world point.</summary>
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera camera, out Vector2 localPoint)
        {
            // The camera argument is ignored and the result is always true; Unity projects the
            // point through the camera when one is given and returns false when that ray misses
            // the rectangle's plane.
            localPoint = rect.InverseTransformPoint(screenPoint);
            return true;
        }
    }
}
