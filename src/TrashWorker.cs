/*
 * Runs the construction robot each frame. It either charges at the garage, waits, or flies a
 * three-leg route to a pad beside the current work order and works there. Battery drains while
 * flying and working and refills only at the garage, while Equipment sets speed, efficiency,
 * capacity, work speed and route height. Say throttles spoken lines and passes them to
 * WindowsTrashVoice. Initialize must run first, because it sets the session and adds the voice and
 * foley components.
 */
using System;
using Unity.Netcode;
using UnityEngine;

namespace Callaro.Prototype
{
    public sealed class TrashWorker : MonoBehaviour
    {
        private PrototypeSession session;
        public RobotEquipment Equipment { get; } = new RobotEquipment();
        public float Battery { get; private set; } = 100f;
        public string State { get; private set; } = "";
        /// <summary>
        /// Holds the untranslated key last passed to Say; SpeechUntil is 7 unscaled seconds after
        /// it was set.
        /// </summary>
        public string SpeechKey { get; private set; } = "My enthusiasm module is still loading.";
        public float SpeechUntil { get; private set; }
        /// <summary>
        /// Starts 100 s in the past, so the first Say is never throttled.
        /// </summary>
        private float lastSpeech = -100f;
        private void Say(string key)
        {
            // Lines less than 4 unscaled seconds apart are dropped, and the timing keeps counting
            // during a pause.
            if (Time.unscaledTime - lastSpeech < 4f) return;
            SpeechKey = key;
            SpeechUntil = Time.unscaledTime + 7f;
            nextIdle = Time.time + 600f;
            lastSpeech = Time.unscaledTime;
            // voice is null until Initialize, so lines said before then only set the key.
            voice?.Speak(GameText.T(key));
        }
        public void SayAssigned() => Say("Work order received. Lowering expectations.");
        public void SayReturned() => Say("Mission returned. I counted all the useful pieces.");
        public void SayResourcesLow() => Say("Supplies depleted. Even I cannot recycle nothing.");
        public void SayBlocked() => Say("Route blocked. My optimism was already offline.");
        public void SayCompleted(bool dismantled) => Say(dismantled ? "Recycling is construction with an alibi." : "Done. You are welcome, probably.");
        private WorkOrder activeOrder;
        private bool recharging;
        private Vector3 workPad;
        /// <summary>
        /// 0 climbs straight up, 1 crosses at cruise height, and 2 descends to workPad.
        /// </summary>
        private int travelPhase;
        private float nextIdle;
        private WindowsTrashVoice voice;
        private UnitFoley foley;
        public void Initialize(PrototypeSession owner)
        {
            session = owner; nextIdle = Time.time + 600f; voice = gameObject.AddComponent<WindowsTrashVoice>(); foley = gameObject.AddComponent<UnitFoley>();
            // In unified scenes it starts at a fixed offset from the island origin; otherwise it
            // starts one unit above cell (1, -1).
            transform.position = session.UnifiedScene ? session.Island.transform.position + new Vector3(-4f, 1.2f, -5f) : session.Island.CellCenter(new Vector2Int(1, -1)) + Vector3.up;
            PrototypeGeometry.Shape(transform, "Support chassis", PrimitiveType.Sphere, Vector3.zero, new Vector3(0.8f, 0.55f, 0.65f), PrototypeGeometry.Brass);
            PrototypeGeometry.Shape(transform, "Sensor", PrimitiveType.Sphere, new Vector3(0, 0.12f, .35f), Vector3.one * .25f, PrototypeGeometry.Teal);
            PrototypeGeometry.Shape(transform, "Tool arm", PrimitiveType.Cylinder, new Vector3(.4f, -.2f, 0), new Vector3(.1f, .35f, .1f), PrototypeGeometry.Metal);
            PrototypeGeometry.Label(transform, "T.R.A.S.H.", new Vector3(0, .65f, 0));
        }
        public void RestoreBattery(float value) => Battery = Mathf.Clamp(value, 0f, Equipment.BatteryCapacity);
        public void ApplyEquipment()
        {
            Transform arm = transform.Find("Tool arm");
            // Each LeftArm level widens the arm by .03 and each RightArm level lengthens it by .1,
            // so levels 2 and 2 give .16 by .55; does nothing if Tool arm is missing.
            if (arm != null) arm.localScale = new Vector3(.1f + .03f * Equipment.Level(RobotSlot.LeftArm), .35f + .1f * Equipment.Level(RobotSlot.RightArm), .1f);
        }
        private void Update()
        {
            // && binds before ||, so an open frontend pauses the robot only when no co-op
            // connection exists; replicas never drive it.
            if (session == null || !session.IsReady || session.IsReplica || session.Frontend.IsOpen && !CoopRuntime.Connected) return;
            WorkOrder order = session.Construction.Current;
            // Charging starts at a battery of 1 or less, or when the robot is idle below full, and
            // then lasts until full even if an order appears.
            if (Battery <= 1f || ((!session.Construction.AutomationEnabled || order == null) && Battery < Equipment.BatteryCapacity)) recharging = true;
            if (Battery >= Equipment.BatteryCapacity) recharging = false;
            if (recharging)
            {
                // Parks 5 units south of the garage centre and 1.2 up.
                Vector3 garage = session.Construction.BuildingCenter(BlueprintKind.Garage) + new Vector3(0, 1.2f, -5f);
                transform.position = Vector3.MoveTowards(transform.position, garage, 4f * Equipment.Speed * Time.deltaTime);
                // Charging needs both arrival within 0.15 units and powered utilities, where the
                // scene has survival; at 5 per second an empty 100-capacity battery takes 20 seconds.
                if (Vector3.Distance(transform.position, garage) < .15f && (session.Survival == null || session.Survival.Model.UtilitiesPowered)) Battery = Mathf.Min(Equipment.BatteryCapacity, Battery + Time.deltaTime * 5f);
                State = GameText.T("Charging at garage.");
                activeOrder = null;
                return;
            }
            if (!session.Construction.AutomationEnabled || order == null)
            {
                State = GameText.T(order == null ? "Waiting for work." : "Manual mode.");
                // Idle chatter happens only with no order, and at most once per 600 s, since Say
                // pushes nextIdle forward.
                if (Time.time >= nextIdle && order == null) Say(UnityEngine.Random.value > .5f ? "My enthusiasm module is still loading." : "Structurally sound. Emotionally questionable.");
                activeOrder = null;
                return;
            }
            // A new order, or one resumed after charging or manual mode, resets the route, so the
            // robot climbs again from its current position.
            if (activeOrder != order)
            {
                activeOrder = order; workPad = FindWorkPad(order); travelPhase = 0;
            }
            // Cruise height is 11 above the island plus one unit per Sensors level, so level 3
            // flies at 14.
            float top = session.Island.transform.position.y + 11f + Equipment.Level(RobotSlot.Sensors);
            Vector3 target = travelPhase == 0 ? new Vector3(transform.position.x, top, transform.position.z) : travelPhase == 1 ? new Vector3(workPad.x, top, workPad.z) : workPad;
            transform.position = Vector3.MoveTowards(transform.position, target, 4f * Equipment.Speed * Time.deltaTime);
            // Drains .2 per second divided by Efficiency, also while working; at efficiency 1, a
            // battery of 100 lasts 500 s.
            Battery = Mathf.Max(0f, Battery - Time.deltaTime * .2f / Equipment.Efficiency);
            if (Vector3.Distance(transform.position, target) > .1f) { State = GameText.T("Flying to work: {0}", PrototypeHud.NameFor(order.Kind)); return; }
            // Arrival within .1 switches the target to the next leg and spends that frame without
            // moving.
            if (travelPhase < 2) { travelPhase++; return; }
            State = GameText.T("Working: {0}", PrototypeHud.NameFor(order.Kind));
            transform.Rotate(0, 55f * Time.deltaTime, 0);
            // Progress scales with WorkSpeed, and calling Build every frame keeps the .08 s
            // construction loop playing.
            session.Construction.Work(Time.deltaTime * Equipment.WorkSpeed);
            foley.Build();
        }
        /// <summary>
        /// Returns the first of four spots (-z, +z, -x, then +x of the footprint) whose column,
        /// radius .45 and up to 11 above the island, touches no non-trigger collider on any layer.
        /// </summary>
        private Vector3 FindWorkPad(WorkOrder order)
        {
            Vector2Int size = BuildingArchitecture.Footprint(order.Kind);
            Vector3 building = session.Island.transform.TransformPoint(BuildingArchitecture.Center(order.Cell, size));
            // A footprint of 2 by 3 gives z offsets of ±6.5 and x offsets of ±4.5, each 1.2 up.
            Vector3[] offsets = { new Vector3(0, 1.2f, -(size.y * 2) - 0.5f), new Vector3(0, 1.2f, size.y * 2 + 0.5f), new Vector3(-(size.x * 2) - 0.5f, 1.2f, 0), new Vector3(size.x * 2 + 0.5f, 1.2f, 0) };
            foreach (Vector3 offset in offsets)
            {
                Vector3 pad = building + offset; Vector3 top = new Vector3(pad.x, session.Island.transform.position.y + 11f, pad.z);
                if (!Physics.CheckCapsule(pad, top, 0.45f, ~0, QueryTriggerInteraction.Ignore)) return pad;
            }
            // If all four spots are blocked, the robot hovers 6 above the building centre.
            return building + Vector3.up * 6f;
        }
    }
}
