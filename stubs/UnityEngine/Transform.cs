// Stand-in for Unity's Transform and RectTransform: a parent/child hierarchy with real local and
// world position, rotation and scale. Written from the plug-in's calls.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> children = new List<Transform>();
        Transform parentTransform;
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Transform parent { get => parentTransform; set => SetParent(value, true); }
        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == this) return;
            Vector3 world = position; Quaternion turn = rotation; Vector3 scale = lossyScale;
            parentTransform?.children.Remove(this);
            parentTransform = p;
            p?.children.Add(this);
            if (worldPositionStays)
            {
                position = world; rotation = turn;
                var s = p ? p.lossyScale : Vector3.one;
                localScale = new Vector3(scale.x / s.x, scale.y / s.y, scale.z / s.z);
            }
            if (gameObject != null && !destroyed) Engine.Sync(gameObject);
        }
        public Transform root => parentTransform ? parentTransform.root : this;
        /// <summary>
        /// Matches direct children by exact name only; Unity's Find also accepts a path such as
        /// "a/b".
        /// </summary>
        public Transform Find(string childName) => children.Find(c => c.name == childName);
        public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();
        public bool IsChildOf(Transform other) { for (var t = this; t; t = t.parent) if (t == other) return true; return false; }

        public Matrix4x4 localToWorldMatrix => parentTransform ? parentTransform.localToWorldMatrix * Matrix4x4.TRS(localPosition, localRotation, localScale) : Matrix4x4.TRS(localPosition, localRotation, localScale);
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;
        public Vector3 position
        {
            get => parentTransform ? parentTransform.TransformPoint(localPosition) : localPosition;
            set => localPosition = parentTransform ? parentTransform.InverseTransformPoint(value) : value;
        }
        public Quaternion rotation
        {
            get => parentTransform ? parentTransform.rotation * localRotation : localRotation;
            set => localRotation = parentTransform ? Quaternion.Inverse(parentTransform.rotation) * value : value;
        }
        public Vector3 lossyScale => parentTransform ? Vector3.Scale(parentTransform.lossyScale, localScale) : localScale;
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;
        public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint3x4(p);
        public Vector3 InverseTransformPoint(Vector3 p) => worldToLocalMatrix.MultiplyPoint3x4(p);
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
    }

    public sealed class RectTransform : Transform
    {
        /// <summary>
        /// anchoredPosition is kept apart from localPosition, and GetWorldCorners adds it on top;
        /// in Unity, setting anchoredPosition moves localPosition.
        /// </summary>
        public Vector2 sizeDelta, anchoredPosition, anchorMin = new Vector2(.5f, .5f), anchorMax = new Vector2(.5f, .5f), pivot = new Vector2(.5f, .5f);
        /// <summary>
        /// Built from pivot and sizeDelta alone, never reading the anchors; in Unity, anchors that
        /// differ add their share of the parent's size.
        /// </summary>
        public Rect rect => new Rect(-pivot.x * sizeDelta.x, -pivot.y * sizeDelta.y, sizeDelta.x, sizeDelta.y);
        /// <summary>Corners of the rectangle in world space, counter-clockwise from bottom left.</summary>
        public void GetWorldCorners(Vector3[] corners)
        {
            var r = rect;
            var offset = (Vector3)anchoredPosition;
            corners[0] = TransformPoint(offset + new Vector3(r.x, r.y, 0));
            corners[1] = TransformPoint(offset + new Vector3(r.x, r.y + r.height, 0));
            corners[2] = TransformPoint(offset + new Vector3(r.x + r.width, r.y + r.height, 0));
            corners[3] = TransformPoint(offset + new Vector3(r.x + r.width, r.y, 0));
        }
    }
}
