/*
 * Marker components for mission scenes: a room's cell, kind and order, an antenna index, and empty
 * terminal and beacon tags.
 */
using UnityEngine;

namespace Callaro.Prototype
{
    public sealed class MissionRoom : MonoBehaviour
    {
        public Vector2Int Cell;
        public MissionRoomKind Kind;
        public int Order;
    }

    public sealed class IcrTerminal : MonoBehaviour { }

    public sealed class AutopilotAntenna : MonoBehaviour
    {
        public int Index;
    }

    public sealed class MissionBeacon : MonoBehaviour { }
}
