/*
 * Declares an empty MonoBehaviour with no fields or methods.
 */
using UnityEngine;

namespace Callaro.Prototype
{
    public sealed class MissionTerminal : MonoBehaviour { }
}
