// Stand-in for UnityEngine's Transform (Unity engine): a real hierarchy with local and world pose.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        internal Transform parentValue;
        internal readonly List<Transform> children = new List<Transform>();
        Vector3 lp, ls = Vector3.one;
        Quaternion lr = Quaternion.identity;

        public Vector3 localPosition { get => lp; set => lp = value; }
        public Quaternion localRotation { get => lr; set => lr = value.normalized; }
        public Vector3 localScale { get => ls; set => ls = value; }
        public Vector3 localEulerAngles { get => lr.eulerAngles; set => lr = Quaternion.Euler(value); }

        public Vector3 position
        {
            get => parentValue == null ? lp : parentValue.TransformPoint(lp);
            set => lp = parentValue == null ? value : parentValue.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => parentValue == null ? lr : parentValue.rotation * lr;
            set => lr = (parentValue == null ? value : Quaternion.Inverse(parentValue.rotation) * value).normalized;
        }

        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 lossyScale => parentValue == null ? ls : Vector3.Scale(parentValue.lossyScale, ls);
        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                var local = Matrix4x4.TRS(lp, lr, ls);
                return parentValue == null ? local : parentValue.localToWorldMatrix * local;
            }
        }
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation) { this.position = position; this.rotation = rotation; }
        public void SetLocalPositionAndRotation(Vector3 localPosition, Quaternion localRotation) { lp = localPosition; this.localRotation = localRotation; }
        public void GetPositionAndRotation(out Vector3 position, out Quaternion rotation) { position = this.position; rotation = this.rotation; }

        public Vector3 TransformPoint(Vector3 p)
        {
            var v = lp + lr * Vector3.Scale(ls, p);
            return parentValue == null ? v : parentValue.TransformPoint(v);
        }
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            if (parentValue != null) p = parentValue.InverseTransformPoint(p);
            return Divide(Quaternion.Inverse(lr) * (p - lp), ls);
        }
        public Vector3 TransformVector(Vector3 v)
        {
            v = lr * Vector3.Scale(ls, v);
            return parentValue == null ? v : parentValue.TransformVector(v);
        }
        public Vector3 InverseTransformVector(Vector3 v)
        {
            if (parentValue != null) v = parentValue.InverseTransformVector(v);
            return Divide(Quaternion.Inverse(lr) * v, ls);
        }
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;

        static Vector3 Divide(Vector3 v, Vector3 s) => new Vector3(s.x == 0f ? 0f : v.x / s.x, s.y == 0f ? 0f : v.y / s.y, s.z == 0f ? 0f : v.z / s.z);

        public void LookAt(Vector3 worldPosition, Vector3 worldUp)
        {
            var dir = worldPosition - position;
            if (dir != Vector3.zero) rotation = Quaternion.LookRotation(dir, worldUp);
        }
        public void LookAt(Vector3 worldPosition) => LookAt(worldPosition, Vector3.up);
        public void LookAt(Transform target) => LookAt(target.position, Vector3.up);

        public Transform parent { get => parentValue; set => SetParent(value, true); }
        public Transform root => parentValue == null ? this : parentValue.root;
        public int childCount => children.Count;
        /// <summary>
        /// An index that is out of range throws List's ArgumentOutOfRangeException here, while
        /// Unity throws a UnityException saying the transform child is out of bounds.
        /// </summary>
        public Transform GetChild(int index) => children[index];
        public bool IsChildOf(Transform t)
        {
            for (var p = this; p != null; p = p.parentValue) if (p == t) return true;
            return false;
        }

        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if ((object)p == parentValue) return;
            if (p != null && p.IsChildOf(this)) { Debug.LogError("Cannot parent a transform under itself: " + name); return; }
            Vector3 wp = position, ws = lossyScale;
            Quaternion wr = rotation;
            bool was = gameObject.activeInHierarchy;
            parentValue?.children.Remove(this);
            parentValue = p;
            p?.children.Add(this);
            if (worldPositionStays)
            {
                position = wp;
                rotation = wr;
                ls = p == null ? ws : Divide(ws, p.lossyScale);
            }
            if (was != gameObject.activeInHierarchy) EngineLoop.Propagate(gameObject, !was);
        }

        // A path such as "a/b/c" walks down the children by name.
        public Transform Find(string n)
        {
            var t = this;
            foreach (var part in n.Split('/'))
            {
                Transform next = null;
                foreach (var c in t.children) if (c.name == part) { next = c; break; }
                if (next == null) return null;
                t = next;
            }
            return t;
        }

        public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();

        // AddComponent of a Transform subclass (RectTransform) takes the place of the object's Transform.
        internal static Transform Replace(GameObject go, Type type)
        {
            var old = go.transform;
            var t = (Transform)Activator.CreateInstance(type, true);
            t.lp = old.lp; t.lr = old.lr; t.ls = old.ls;
            t.parentValue = old.parentValue;
            if (t.parentValue != null) t.parentValue.children[t.parentValue.children.IndexOf(old)] = t;
            foreach (var c in old.children) { c.parentValue = t; t.children.Add(c); }
            old.children.Clear();
            old.destroyed = true;
            go.components[0] = t;
            t.owner = go;
            EngineLoop.Attach(go, t, true, true);
            return t;
        }

        internal void CopyPose(Transform from) { lp = from.lp; lr = from.lr; ls = from.ls; }
        internal void LinkParent(Transform p) { parentValue = p; p?.children.Add(this); }
        internal void Unlink() { parentValue?.children.Remove(this); parentValue = null; }
    }
}
