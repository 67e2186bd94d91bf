/*
 * Builds and runs a modal mission-control screen for a docked expedition. From it the player
 * launches procedural or campaign missions, buys module tiers for the automaton or for T.R.A.S.H.,
 * and manages the battery, cargo and spare parts. Initialize must run first, because it builds the
 * canvas and stores the session that every other method reads. Open takes over the cursor and
 * player controls, and Close hands them back. Each button calls into the session's expedition and
 * then runs Refresh, so labels and interactable states follow the economy; while the screen is
 * open, Update also repaints it twice a second.
 */
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace Callaro.Prototype
{
    public sealed class MissionControl : MonoBehaviour
    {
        /// <summary>
        /// One button per campaign mission. Initialize creates them with empty labels, and Refresh
        /// fills the labels in.
        /// </summary>
        private readonly Button[] campaign = new Button[ExpeditionSystem.CampaignCount];
        /// <summary>
        /// Button i upgrades slot (RobotSlot)i, so ten slots are laid out in the grid.
        /// </summary>
        private readonly Button[] slots = new Button[10];
        private PrototypeSession session;
        private Canvas canvas;
        private GameObject missions, equipment;
        private TextMeshProUGUI objective, robotStats, cargoToggle;
        /// <summary>
        /// Which robot the equipment tab targets: false for the automaton, true for T.R.A.S.H. Show
        /// sets it, and both Refresh and the upgrade buttons read it.
        /// </summary>
        private bool trash;
        /// <summary>
        /// Unscaled time at which Update next repaints the screen.
        /// </summary>
        private float nextRefresh;
        /// <summary>
        /// False before Initialize has created the canvas.
        /// </summary>
        public bool IsOpen => canvas != null && canvas.gameObject.activeSelf;

        /// <summary>
        /// Indices 0 to 2 have their own titles; any other index, negative ones included, gets the
        /// last title.
        /// </summary>
        public static string Title(int index) => GameText.T(index == 0 ? "Return-to-Home Antennas" : index == 1 ? "First Salvage" : index == 2 ? "Fuel for Tomorrow" : "The Silent Signal");

        public void Initialize(PrototypeSession owner)
        {
            session = owner;
            canvas = PrototypeUi.Canvas(transform, "ICR mission control", 60);
            GameObject panel = PrototypeUi.Panel(canvas.transform, "Automaton missions", new Vector2(.5f, .5f), new Vector2(.5f, .5f), Vector2.zero, new Vector2(690, 650), new Color(.02f, .045f, .06f, .98f));
            PrototypeUi.Label(panel.transform, "ICR / AUTOMATON MISSIONS", new Vector2(24, -18), new Vector2(642, 32), 23, true);
            PrototypeUi.Button(panel.transform, "Missions", new Vector2(24, -62), new Vector2(202, 36), () => Show(false, false));
            PrototypeUi.Button(panel.transform, "Automaton equipment", new Vector2(240, -62), new Vector2(210, 36), () => Show(true, false));
            PrototypeUi.Button(panel.transform, "T.R.A.S.H. equipment", new Vector2(464, -62), new Vector2(202, 36), () => Show(true, true));
            missions = PrototypeUi.Panel(panel.transform, "Mission choices", new Vector2(0, 1), new Vector2(0, 1), new Vector2(24, -112), new Vector2(642, 340), Color.clear, false);
            // A procedural run has no index of its own and always passes 0.
            PrototypeUi.Button(missions.transform, "Procedural run - resources and loot", Vector2.zero, new Vector2(642, 42), () => Launch(MissionKind.Procgen, 0));
            for (int m = 0; m < campaign.Length; m++)
            {
                // A copy is taken because a for-loop variable is shared across iterations;
                // capturing m directly would give every button the final count.
                int index = m;
                campaign[m] = PrototypeUi.Button(missions.transform, "", new Vector2(0, -60 - m * 52), new Vector2(642, 42), () => Launch(MissionKind.Campaign, index), false);
            }
            equipment = PrototypeUi.Panel(panel.transform, "Robot modules", new Vector2(0, 1), new Vector2(0, 1), new Vector2(24, -112), new Vector2(642, 340), Color.clear, false);
            for (int i = 0; i < slots.Length; i++)
            {
                RobotSlot slot = (RobotSlot)i;
                // Two-column grid: even slots sit at x 0 and odd slots at x 328, one row 64 px
                // lower per pair; slot 5 gives (-5)/2*64 = -128. The closure reads trash when
                // clicked, so the upgrade goes to whichever robot the current tab shows.
                slots[i] = PrototypeUi.Button(equipment.transform, "", new Vector2(i % 2 * 328, -i / 2 * 64), new Vector2(314, 58), () => { session.Expedition.UpgradeRobot(trash, slot); Refresh(); }, false);
                slots[i].GetComponentInChildren<TextMeshProUGUI>().fontSize = 13;
            }
            robotStats = PrototypeUi.Label(panel.transform, "", new Vector2(24, -448), new Vector2(642, 50), 14, false);
            objective = PrototypeUi.Label(panel.transform, "", new Vector2(24, -501), new Vector2(642, 48), 14, false);
            PrototypeUi.Button(panel.transform, "Prepare battery (2 charcoal)", new Vector2(24, -554), new Vector2(312, 35), () => { session.Expedition.PrepareBattery(); Refresh(); });
            Button cargo = PrototypeUi.Button(panel.transform, "", new Vector2(350, -554), new Vector2(316, 35), () => { session.Expedition.ToggleCargoRetention(); Refresh(); }, false);
            cargoToggle = cargo.GetComponentInChildren<TextMeshProUGUI>();
            PrototypeUi.Button(panel.transform, "Back", new Vector2(24, -604), new Vector2(200, 32), Close);
            PrototypeUi.Button(panel.transform, "Unload cargo", new Vector2(240, -604), new Vector2(200, 32), () => { session.Expedition.Unload(); session.Saves.SaveNow(); Refresh(); });
            PrototypeUi.Button(panel.transform, "Part (2 metal)", new Vector2(454, -604), new Vector2(212, 32), () => { session.Expedition.CraftSparePart(); Refresh(); });
            // The canvas starts hidden; the Show call after it selects the missions tab and fills
            // every label.
            canvas.gameObject.SetActive(false);
            Show(false, false);
        }

        private void Show(bool modules, bool forTrash)
        {
            trash = forTrash; missions.SetActive(!modules); equipment.SetActive(modules); Refresh();
        }

        public bool Open()
        {
            // Refuses if the session is not ready, the front-end menu is open, controls are
            // already disabled, or the expedition is not docked.
            if (!session.IsReady || session.Frontend.IsOpen || !session.Player.ControlsEnabled || session.Expedition.Phase != ExpeditionPhase.Docked) return false;
            canvas.gameObject.SetActive(true); session.Player.ControlsEnabled = false; session.Player.MenuOpen = true;
            Cursor.lockState = CursorLockMode.None; Cursor.visible = true; Refresh(); return true;
        }

        public void Close()
        {
            // Records the frame on which controls came back, for the player code to read.
            canvas.gameObject.SetActive(false); session.Player.MenuOpen = false; session.Player.ControlsEnabled = true; session.Player.InputResumeFrame = Time.frameCount;
            Cursor.lockState = CursorLockMode.Locked; Cursor.visible = false;
        }

        public bool Launch(MissionKind kind, int index)
        {
            // The campaign index may equal the completed count but not exceed it. With 2
            // completed, missions 0 to 2 launch and 3 is refused, matching Refresh's interactable
            // rule.
            if (kind == MissionKind.Campaign && index > session.Expedition.CompletedCampaignMissions) return false;
            // The tick count seeds the mission. On refusal, the screen is refreshed so any
            // notice from the expedition appears.
            if (!session.Expedition.BeginMission(kind, index, System.Environment.TickCount)) { Refresh(); return false; }
            // Close re-enables controls, so they are switched off again only after it; swapping
            // these two lines would leave the player moving during the launch.
            Close();
            session.Player.ControlsEnabled = false;
            return true;
        }

        public void Refresh()
        {
            var exp = session.Expedition; if (exp == null) return;
            for (int i = 0; i < campaign.Length; i++)
            {
                // Below the completed count reads Completed, equal reads Available, and above
                // reads Locked.
                campaign[i].interactable = i <= exp.CompletedCampaignMissions;
                campaign[i].GetComponentInChildren<TextMeshProUGUI>().text = GameText.T("Campaign {0}: {1} - {2}", i + 1, Title(i), GameText.T(i < exp.CompletedCampaignMissions ? "Completed" : (i == exp.CompletedCampaignMissions ? "Available" : "Locked")));
            }
            RobotEquipment eq = trash ? session.Trash.Equipment : exp.Equipment;
            for (int i = 0; i < slots.Length; i++)
            {
                RobotSlot slot = (RobotSlot)i; int level = eq.Level(slot); int cost = eq.Cost(slot);
                // A tier can be bought only below 2, and only when available metal and spare parts
                // both cover its costs.
                slots[i].interactable = level < 2 && session.Economy.Available(Resource.Metal) >= cost && session.Economy.Available(Resource.SpareParts) >= eq.PartsCost(slot);
                slots[i].GetComponentInChildren<TextMeshProUGUI>().text = RobotEquipment.SlotName(slot) + " " + GameText.T("Tier {0} / {1} metal + {2} parts", level, cost, eq.PartsCost(slot)) + "\n" + RobotEquipment.Effect(slot, trash);
            }
            // The T.R.A.S.H. percentage is 100 × Battery / capacity, so 30 of 120 shows 25%.
            robotStats.text = GameText.T("Cargo {0:0}/{1:0}", exp.CargoUsed, exp.CargoCapacity) + " | " + GameText.T("Battery {0:0}% / spares {1} / B: swap", exp.BatteryPercent, exp.SpareBatteries) + "\n" + GameText.T("Metal available {0:0} / aboard {1:0}", session.Economy.Available(Resource.Metal), exp.DockedCargo(Resource.Metal)) + " | " + GameText.T("Parts {0:0}", session.Economy.Available(Resource.SpareParts)) + " | " + GameText.T("T.R.A.S.H. battery {0:0}%", 100f * session.Trash.Battery / session.Trash.Equipment.BatteryCapacity);
            objective.text = exp.Notice + "\n" + GameText.T(exp.AutopilotUnlocked ? "Return-to-Home autopilot online." : "Autopilot offline. Recover antennas in campaign mission 1.");
            cargoToggle.text = GameText.T(exp.KeepCargoAboard ? "Keep cargo aboard: ON" : "Keep cargo aboard: OFF");
        }

        private void Update()
        {
            if (!IsOpen) return;
            // Reapplied every frame while open, which overrides any cursor lock set since Open.
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
            if (Time.unscaledTime >= nextRefresh)
            {
                // Unscaled time is used, so the 0.5-second repaint keeps running even when the
                // time scale is zero.
                nextRefresh = Time.unscaledTime + .5f;
                Refresh();
            }
        }
    }
}
