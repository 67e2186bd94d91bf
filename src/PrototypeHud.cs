using UnityEngine;

namespace Callaro.Prototype
{
    public sealed class PrototypeHud : MonoBehaviour
    {
        public void Initialize(PrototypeSession owner) { }
        public static string NameFor(BlueprintKind kind) => kind.ToString();
    }
}
