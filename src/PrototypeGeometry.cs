using TMPro;
using UnityEngine;

namespace Callaro.Prototype
{
    /// <summary>
    /// Builds the prototype's primitive shapes and world-space labels, each shape with a tinted
    /// copy of the packaged surface material that is freed with its object.
    /// </summary>
    public static class PrototypeGeometry
    {
        public static readonly Color Teal = new Color(.18f, .62f, .6f);
        public static readonly Color Metal = new Color(.42f, .46f, .48f);
        public static readonly Color Brass = new Color(.72f, .56f, .3f);
        public static readonly Color Deck = new Color(.35f, .31f, .26f);

        public static GameObject Shape(Transform parent, string name, PrimitiveType type,
            Vector3 localPosition, Vector3 localScale, Color color, bool collision = true)
        {
            var shape = GameObject.CreatePrimitive(type);
            shape.name = name;
            // Without collision the collider goes at once, so no physics query sees it this frame.
            if (!collision) Object.DestroyImmediate(shape.GetComponent<Collider>());
            shape.transform.SetParent(parent, false);
            shape.transform.localPosition = localPosition;
            shape.transform.localScale = localScale;
            var material = new Material(Resources.Load<Material>("CallaroSurface")) { color = color };
            shape.GetComponent<Renderer>().sharedMaterial = material;
            shape.AddComponent<RuntimeMaterial>().Initialize(material);
            return shape;
        }

        /// <summary>Adds the text as the parent's newest child.</summary>
        public static TextMeshPro Label(Transform parent, string text, Vector3 localPosition)
        {
            var label = new GameObject("Label " + text);
            label.transform.SetParent(parent, false);
            label.transform.localPosition = localPosition;
            var mesh = label.AddComponent<TextMeshPro>();
            mesh.text = text;
            mesh.fontSize = 3;
            mesh.color = Color.white;
            mesh.raycastTarget = false;
            return mesh;
        }
    }
}
