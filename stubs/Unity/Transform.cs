// A plain stand-in for Unity's engine, written for this game: the transform hierarchy (children in
// order, local and world position, rotation and scale) and the RectTransform layout fields.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        Vector3 localPositionValue;
        Quaternion localRotationValue = Quaternion.identity;
        Vector3 localScaleValue = Vector3.one;
        Transform parentValue;
        internal readonly List<Transform> children = new List<Transform>();
        Matrix4x4 toWorld, toLocal;
        Quaternion worldRotation;
        // A clean transform always has clean ancestors, so marking stops at a dirty one.
        bool dirty = true, inverseDirty = true;

        internal void TakeOver(Transform old)
        {
            localPositionValue = old.localPositionValue; localRotationValue = old.localRotationValue; localScaleValue = old.localScaleValue;
            parentValue = old.parentValue;
            if (parentValue != null) parentValue.children[parentValue.children.IndexOf(old)] = this;
            children.AddRange(old.children);
            foreach (var child in children) child.parentValue = this;
            MarkDirty();
        }

        void MarkDirty()
        {
            if (dirty) return;
            dirty = inverseDirty = true;
            foreach (var component in gameObject.components) component.TransformChanged();
            foreach (var child in children) child.MarkDirty();
        }

        internal Matrix4x4 localToWorldMatrix
        {
            get
            {
                if (dirty)
                {
                    var local = Matrix4x4.TRS(localPositionValue, localRotationValue, localScaleValue);
                    toWorld = parentValue == null ? local : parentValue.localToWorldMatrix * local;
                    worldRotation = parentValue == null ? localRotationValue : parentValue.rotation * localRotationValue;
                    dirty = false;
                }
                return toWorld;
            }
        }
        internal Matrix4x4 worldToLocalMatrix
        {
            get
            {
                var forward = localToWorldMatrix;
                if (inverseDirty) { toLocal = forward.inverse; inverseDirty = false; }
                return toLocal;
            }
        }

        public Vector3 localPosition { get => localPositionValue; set { localPositionValue = value; ForceDirty(); } }
        public Quaternion localRotation { get => localRotationValue; set { localRotationValue = value; ForceDirty(); } }
        public Vector3 localScale { get => localScaleValue; set { localScaleValue = value; ForceDirty(); } }
        public Vector3 localEulerAngles { get => localRotationValue.eulerAngles; set => localRotation = Quaternion.Euler(value); }
        void ForceDirty() { dirty = false; MarkDirty(); }

        public Vector3 position
        {
            get => localToWorldMatrix.GetColumn3(3);
            set => localPosition = parentValue == null ? value : parentValue.worldToLocalMatrix.MultiplyPoint3x4(value);
        }
        public Quaternion rotation
        {
            get { var unused = localToWorldMatrix; return worldRotation; }
            set => localRotation = parentValue == null ? value : Quaternion.Inverse(parentValue.rotation) * value;
        }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 lossyScale => parentValue == null ? localScaleValue : Vector3.Scale(parentValue.lossyScale, localScaleValue);
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        public Vector3 TransformPoint(Vector3 point) => localToWorldMatrix.MultiplyPoint3x4(point);
        public Vector3 InverseTransformPoint(Vector3 point) => worldToLocalMatrix.MultiplyPoint3x4(point);
        public Vector3 TransformDirection(Vector3 direction) => rotation * direction;
        public Vector3 InverseTransformDirection(Vector3 direction) => Quaternion.Inverse(rotation) * direction;
        public void Rotate(float xAngle, float yAngle, float zAngle) => localRotation = localRotationValue * Quaternion.Euler(xAngle, yAngle, zAngle);
        public void LookAt(Vector3 worldPosition)
        {
            var direction = worldPosition - position;
            if (direction.sqrMagnitude > 1E-10f) rotation = Quaternion.LookRotation(direction, Vector3.up);
        }

        public Transform parent { get => parentValue; set => SetParent(value, true); }
        public Transform root { get { var t = this; while (t.parentValue != null) t = t.parentValue; return t; } }
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        public bool IsChildOf(Transform other)
        {
            for (var t = this; t != null; t = t.parentValue) if (ReferenceEquals(t, other)) return true;
            return false;
        }
        public Transform Find(string path)
        {
            var current = this;
            foreach (var part in path.Split('/'))
            {
                Transform next = null;
                foreach (var child in current.children) if (child.gameObject.name == part) { next = child; break; }
                if (next == null) return null;
                current = next;
            }
            return current;
        }
        public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();

        public void SetParent(Transform newParent, bool worldPositionStays = true)
        {
            if (ReferenceEquals(newParent, parentValue)) return;
            bool wasActive = gameObject.activeInHierarchy;
            Vector3 worldPosition = position, worldScale = lossyScale;
            Quaternion worldRotationValue = rotation;
            var oldScene = root.gameObject.sceneData;
            if (parentValue != null) parentValue.children.RemoveAll(t => ReferenceEquals(t, this));
            else SceneManagement.SceneManager.RemoveRoot(gameObject);
            parentValue = newParent;
            if (newParent != null) newParent.children.Add(this);
            else SceneManagement.SceneManager.AddRoot(gameObject, oldScene);
            if (worldPositionStays)
            {
                localPositionValue = newParent == null ? worldPosition : newParent.InverseTransformPoint(worldPosition);
                localRotationValue = newParent == null ? worldRotationValue : Quaternion.Inverse(newParent.rotation) * worldRotationValue;
                var scale = newParent == null ? Vector3.one : newParent.lossyScale;
                localScaleValue = new Vector3(worldScale.x / scale.x, worldScale.y / scale.y, worldScale.z / scale.z);
            }
            ForceDirty();
            if (wasActive != gameObject.activeInHierarchy) EngineLoop.ActivationChanged(gameObject);
        }
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin = new Vector2(.5f, .5f), anchorMax = new Vector2(.5f, .5f), pivot = new Vector2(.5f, .5f);
        /// <summary>
        /// In this stub anchoredPosition and sizeDelta are plain fields, so setting them leaves
        /// localPosition and position as they were; in Unity, setting anchoredPosition moves the
        /// transform's local position.
        /// </summary>
        public Vector2 anchoredPosition, sizeDelta = new Vector2(100, 100);
        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set
            {
                var offset = value - offsetMin;
                sizeDelta -= offset;
                anchoredPosition += Vector2.Scale(offset, Vector2.one - pivot);
            }
        }
        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set
            {
                var offset = value - offsetMax;
                sizeDelta += offset;
                anchoredPosition += Vector2.Scale(offset, pivot);
            }
        }
        /// <summary>The rectangle in its own space, pivot at the origin.</summary>
        public Rect rect
        {
            get
            {
                var screen = ScreenRect();
                float scale = CanvasScale();
                var size = screen.size / scale;
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }

        float CanvasScale()
        {
            for (Transform t = this; t != null; t = t.parent)
            {
                var canvas = t.gameObject.GetComponent<Canvas>();
                if (canvas != null && canvas.isRootCanvas) return canvas.scaleFactor;
            }
            return 1;
        }

        /// <summary>The rectangle in screen pixels (origin bottom left), laid out from the root canvas down.</summary>
        internal Rect ScreenRect()
        {
            var canvas = gameObject.GetComponent<Canvas>();
            if (canvas != null && canvas.isRootCanvas) return new Rect(0, 0, Screen.width, Screen.height);
            var parentRect = parent as RectTransform;
            float scale = CanvasScale();
            Rect outer = parentRect != null ? parentRect.ScreenRect() : new Rect(position.x, position.y, 0, 0);
            Vector2 low = outer.min + Vector2.Scale(outer.size, anchorMin), high = outer.min + Vector2.Scale(outer.size, anchorMax);
            Vector2 size = high - low + sizeDelta * scale;
            Vector2 pivotPoint = low + Vector2.Scale(high - low, pivot) + anchoredPosition * scale;
            Vector2 min = pivotPoint - Vector2.Scale(size, pivot);
            return new Rect(min.x, min.y, size.x, size.y);
        }
    }
}
