/*
 * Declares three serializable data classes with only public fields: one peer's state, a world
 * snapshot joining a colony save with peers, and one flat command record.
 */
using System;
using System.Security.Cryptography;
using Unity.Netcode;
using Unity.Services.Authentication;
using Unity.Services.Core;
using Unity.Services.Multiplayer;
using UnityEngine;

namespace Callaro.Prototype
{
    [Serializable]
    public sealed class CoopPeer { public ulong id; public string nick; public Vector3 position; public float yaw; public bool remote; public bool sprint; }
    /// <summary>
    /// Nothing here ties peers to world, and either may be null.
    /// </summary>
    [Serializable]
    public sealed class CoopWorld { public ColonySave world; public CoopPeer[] peers; public Vector3 trash; }
    /// <summary>
    /// No field here is tied to a particular kind.
    /// </summary>
    [Serializable]
    public sealed class CoopCommand { public string kind, text; public int number; public float seconds; public Vector2Int cell, end; public bool flag; }
}
