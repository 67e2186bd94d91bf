// Does the engine's part of opening the colony scene: the scene's root object with its
// PrototypeSession, then the stand-in's frame loop until Application.Quit gives the exit code.
using Callaro.Prototype;
using UnityEngine;

var root = new GameObject("The Callaro - Colony");
root.AddComponent<PrototypeSession>().SetUnifiedScene();
return EngineLoop.Run();
