// Stand-in for UnityEngine.Transform and RectTransform: a real hierarchy with local position,
// rotation and scale, and the world matrices and conversions derived from them.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        internal Transform parentField;
        internal readonly List<Transform> children = new List<Transform>();
        private Vector3 localPositionField = Vector3.zero;
        private Quaternion localRotationField = Quaternion.identity;
        private Vector3 localScaleField = Vector3.one;

        internal Transform() { }

        internal void CopyLocal(Transform other)
        {
            localPositionField = other.localPositionField;
            localRotationField = other.localRotationField;
            localScaleField = other.localScaleField;
        }

        public Vector3 localPosition { get { return localPositionField; } set { localPositionField = value; } }
        public Quaternion localRotation { get { return localRotationField; } set { localRotationField = Quaternion.Normalize(value); } }
        public Vector3 localScale { get { return localScaleField; } set { localScaleField = value; } }
        public Vector3 localEulerAngles { get { return localRotationField.eulerAngles; } set { localRotationField = Quaternion.Euler(value); } }

        public Transform parent { get { return parentField; } set { SetParent(value, true); } }
        public Transform root { get { Transform t = this; while (t.parentField != null) t = t.parentField; return t; } }
        public int childCount { get { return children.Count; } }
        public Transform GetChild(int index) { return children[index]; }
        public int GetSiblingIndex() { return parentField != null ? parentField.children.IndexOf(this) : 0; }

        public void SetParent(Transform p) { SetParent(p, true); }
        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 pos = position; Quaternion rot = rotation; Vector3 scale = lossyScale;
            SetParentRaw(p);
            if (!worldPositionStays) return;
            position = pos; rotation = rot;
            Vector3 ps = parentField != null ? parentField.lossyScale : Vector3.one;
            localScaleField = new Vector3(Div(scale.x, ps.x), Div(scale.y, ps.y), Div(scale.z, ps.z));
        }

        private static float Div(float a, float b) { return b != 0f ? a / b : a; }

        internal void SetParentRaw(Transform p)
        {
            if (parentField != null) parentField.children.Remove(this);
            parentField = p;
            if (p != null) p.children.Add(this);
        }

        public bool IsChildOf(Transform p)
        {
            for (Transform t = this; t != null; t = t.parentField) if (t == p) return true;
            return false;
        }

        public Transform Find(string path)
        {
            Transform current = this;
            foreach (string name in path.Split('/'))
            {
                Transform next = null;
                foreach (Transform child in current.children) if (child.name == name) { next = child; break; }
                if (next == null) return null;
                current = next;
            }
            return current;
        }

        public IEnumerator GetEnumerator() { return children.ToArray().GetEnumerator(); }

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                Matrix4x4 local = Matrix4x4.TRS(localPositionField, localRotationField, localScaleField);
                return parentField != null ? parentField.localToWorldMatrix * local : local;
            }
        }
        public Matrix4x4 worldToLocalMatrix { get { return localToWorldMatrix.inverse; } }

        public Vector3 position
        {
            get { return parentField != null ? parentField.TransformPoint(localPositionField) : localPositionField; }
            set { localPositionField = parentField != null ? parentField.InverseTransformPoint(value) : value; }
        }

        public Quaternion rotation
        {
            get { return parentField != null ? parentField.rotation * localRotationField : localRotationField; }
            set { localRotationField = Quaternion.Normalize(parentField != null ? Quaternion.Inverse(parentField.rotation) * value : value); }
        }

        public Vector3 eulerAngles { get { return rotation.eulerAngles; } set { rotation = Quaternion.Euler(value); } }

        public Vector3 lossyScale
        {
            get { return parentField != null ? Vector3.Scale(parentField.lossyScale, localScaleField) : localScaleField; }
        }

        public Vector3 right { get { return rotation * Vector3.right; } }
        public Vector3 up { get { return rotation * Vector3.up; } set { rotation = Quaternion.FromToRotation(Vector3.up, value); } }
        public Vector3 forward { get { return rotation * Vector3.forward; } set { rotation = Quaternion.LookRotation(value); } }

        public Vector3 TransformPoint(Vector3 p) { return localToWorldMatrix.MultiplyPoint3x4(p); }
        public Vector3 TransformPoint(float x, float y, float z) { return TransformPoint(new Vector3(x, y, z)); }
        public Vector3 InverseTransformPoint(Vector3 p) { return worldToLocalMatrix.MultiplyPoint3x4(p); }
        public Vector3 TransformDirection(Vector3 d) { return rotation * d; }
        public Vector3 InverseTransformDirection(Vector3 d) { return Quaternion.Inverse(rotation) * d; }
        public Vector3 TransformVector(Vector3 v) { return localToWorldMatrix.MultiplyVector(v); }
        public Vector3 InverseTransformVector(Vector3 v) { return worldToLocalMatrix.MultiplyVector(v); }

        public void Rotate(Vector3 eulers, Space relativeTo = Space.Self)
        {
            Quaternion q = Quaternion.Euler(eulers);
            if (relativeTo == Space.Self) localRotation = localRotationField * q;
            else rotation = q * rotation;
        }
        public void Rotate(float x, float y, float z) { Rotate(new Vector3(x, y, z)); }
        public void Rotate(Vector3 axis, float angle, Space relativeTo = Space.Self)
        {
            if (relativeTo == Space.Self) localRotation = localRotationField * Quaternion.AngleAxis(angle, axis);
            else rotation = Quaternion.AngleAxis(angle, axis) * rotation;
        }
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        /// <summary>
        /// This value is just the local x and y, with the anchors ignored. In Unity,
        /// anchoredPosition is measured from the anchor reference point, so the two agree only when
        /// the anchors sit at the parent's pivot.
        /// </summary>
        public Vector2 anchoredPosition { get { return localPosition; } set { localPosition = new Vector3(value.x, value.y, localPosition.z); } }
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        /// <summary>
        /// offsetMin and offsetMax are plain stored values that are not tied to sizeDelta or
        /// anchoredPosition. Unity derives all of these from one another.
        /// </summary>
        public Vector2 offsetMin { get; set; }
        public Vector2 offsetMax { get; set; }
        /// <summary>
        /// The rectangle is built from sizeDelta and pivot alone, so anchorMin and anchorMax have
        /// no effect on it. In Unity, stretched anchors also add part of the parent's size.
        /// </summary>
        public Rect rect { get { return new Rect(-pivot.x * sizeDelta.x, -pivot.y * sizeDelta.y, sizeDelta.x, sizeDelta.y); } }
        public void SetSizeWithCurrentAnchors(RectTransform.Axis axis, float size)
        {
            // This writes the given size straight into sizeDelta. In Unity that only gives the
            // same result when anchorMin and anchorMax are equal along this axis.
            sizeDelta = axis == Axis.Horizontal ? new Vector2(size, sizeDelta.y) : new Vector2(sizeDelta.x, size);
        }
        public void GetWorldCorners(Vector3[] corners)
        {
            Rect r = rect;
            corners[0] = TransformPoint(new Vector3(r.xMin, r.yMin, 0f));
            corners[1] = TransformPoint(new Vector3(r.xMin, r.yMax, 0f));
            corners[2] = TransformPoint(new Vector3(r.xMax, r.yMax, 0f));
            corners[3] = TransformPoint(new Vector3(r.xMax, r.yMin, 0f));
        }
        public enum Axis { Horizontal, Vertical }
    }
}
