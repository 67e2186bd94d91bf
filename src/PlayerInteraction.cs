using UnityEngine;

namespace Callaro.Prototype
{
    public sealed class PlayerInteraction : MonoBehaviour
    {
        public void Initialize(PrototypeSession owner) { }
    }
}
