using UnityEngine;

namespace Callaro.Prototype
{
    /// <summary>
    /// The F key: the active pilot aims and uses what it hits, the ICR console, the mission
    /// console, the ship terminal, an autopilot antenna or the flight recorder.
    /// </summary>
    public sealed class PlayerInteraction : MonoBehaviour
    {
        private const float Reach = 3.5f;
        private PrototypeSession session;

        public void Initialize(PrototypeSession owner) { session = owner; }

        private void Update()
        {
            // Menus and co-op text input own the keyboard; with the datalink down the pilot has no
            // control and F is Reconnect in ExpeditionSystem instead.
            if (session == null || !session.IsReady || session.Frontend.IsOpen || (session.Missions != null && session.Missions.IsOpen) ||
                (CoopRuntime.Instance != null && CoopRuntime.Instance.InputOpen)) return;
            IslandPlayer pilot = session.ActivePilot;
            if (!pilot.ControlsEnabled || pilot.MenuOpen || Time.frameCount <= pilot.InputResumeFrame || !Input.GetKeyDown(KeyCode.F)) return;
            if (!pilot.Aim(session.Expedition != null && session.Expedition.Remote ? session.Expedition.Equipment.Reach : Reach, out RaycastHit hit)) return;
            if (hit.collider.GetComponent<IcrTerminal>() != null) session.Planner?.Begin();
            else if (hit.collider.GetComponent<MissionTerminal>() != null) session.Missions.Open();
            else if (hit.collider.GetComponent<ShipBoardingTerminal>() != null) session.Expedition.RequestReturn();
            else if (hit.collider.GetComponent<AutopilotAntenna>() != null) session.Expedition.RecoverAntenna();
            else if (hit.collider.GetComponent<MissionBeacon>() != null) session.Expedition.RecoverClue();
        }
    }
}
