/*
 * Runs the salvage expedition loop. A ship travels between the island dock and a remote site, an
 * automaton explores and mines there over a datalink, and the cargo comes home into the island
 * economy. The Phase value drives Update: Docked charges the battery and keeps the ship moored,
 * Outbound and Returning advance a travel fraction over about five seconds, and Exploring handles
 * battery drain, signal loss, return requests and mining input. ConfigureMission builds each site
 * in a fresh scene and refills the shared room and deposit lists. Co-op guests and replicas
 * forward many actions as commands, and Capture, Import and ApplyReplica carry the same state
 * through SavedExpedition records.
 */
namespace Callaro.Prototype;

using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// Does nothing until Initialize has set the session, because Update returns while session is null.
/// Most state-changing methods check session.IsReplica or CoopRuntime.Guest first, so only the
/// authoritative side mutates shared expedition state.
/// </summary>
public sealed class ExpeditionSystem : MonoBehaviour
{
    /// <summary>
    /// Root object of the current mission site, living in its own scene. ConfigureMission replaces
    /// it, ReleaseMissionScene nulls it, and the site stays inactive except while exploring.
    /// </summary>
    GameObject site;
    /// <summary>
    /// Snapshot of ObjectiveMet taken by ReturnHomeCore when leaving the site. ArrivedHome reads it
    /// later to decide whether campaign progress advances.
    /// </summary>
    bool missionSuccess;
    PrototypeSession session;
    Transform ship;
    /// <summary>
    /// Island end of the flight. Update recomputes it from the dock building every docked frame
    /// while a dock exists.
    /// </summary>
    Vector3 shipDock;
    /// <summary>
    /// Site end of the flight, two units up and ten back from Destination. NearShip measures
    /// against it.
    /// </summary>
    Vector3 shipLanding;
    /// <summary>
    /// Fraction of the current flight leg. It grows by deltaTime / 5 and is not clamped, so it can
    /// pass 1 on the arrival frame.
    /// </summary>
    float travel;
    /// <summary>
    /// Island player's position, recorded at launch and on entering the site, and restored by
    /// ReturnHomeCore.
    /// </summary>
    Vector3 homePosition;

    /// <summary>
    /// Host-side check of a pickup reported over the network with the reporter's position. The clue
    /// path needs campaign mission 3, an unrecovered beacon and the position within Equipment.Reach
    /// of it. Otherwise the antenna with the given index must exist on mission 0 and be within
    /// reach. Both paths also require remote play and a live signal.
    /// </summary>
    public bool RecoverNetworkPickup(int index, Vector3 position, bool clue)
    {
        if (!Remote || MissionType != MissionKind.Campaign || !SignalAvailable) return false;
        if (clue)
        {
            var beacon = site.GetComponentInChildren<MissionBeacon>();
            if (MissionIndex != 3 || beacon == null || ClueRecovered
                || Vector3.Distance(position, beacon.transform.position) > Equipment.Reach) return false;
            ClueRecovered = true;
            beacon.gameObject.SetActive(false);
            return true;
        }
        var antenna = site.GetComponentsInChildren<AutopilotAntenna>().FirstOrDefault(a => a.Index == index);
        if (MissionIndex != 0 || antenna == null
            || Vector3.Distance(position, antenna.transform.position) > Equipment.Reach) return false;
        // Each antenna index owns one bit: index 0 sets 1 and index 1 sets 2. Both together give
        // 3, the value ObjectiveMet and the summary test for.
        AntennasRecovered |= 1 << index;
        antenna.gameObject.SetActive(false);
        return true;
    }

    /// <summary>
    /// Makes a replica match a host snapshot. The site is rebuilt only when seed, mission, type or
    /// layout differ; otherwise only the phase switch and the per-field state are applied.
    /// </summary>
    public void ApplyReplica(SavedExpedition data)
    {
        bool away = data.phase == (int)ExpeditionPhase.Exploring;
        // Leaves the remote view first when the host is no longer exploring, so the local player
        // gets controls and view back.
        if (Remote && !away) ReturnHomeCore();
        if (Seed != data.seed || MissionIndex != data.mission || (int)MissionType != data.type
            || MissionLayout != data.layout)
        {
            // After EnterRemote the automaton sits at the root of the old site scene. Parenting it
            // under this object pulls it out before ConfigureMission unloads that scene.
            Automaton.transform.SetParent(transform, true);
            ConfigureMission((MissionKind)data.type, data.mission, data.seed, data.layout);
            if (away) EnterRemote();
        }
        else if (away && !Remote) EnterRemote();
        // Module levels are compared before Restore overwrites them, so visuals are rebuilt only
        // when something changed. Null modules compare as ten zeros.
        bool moduleRefreshNeeded = !Equipment.Capture().SequenceEqual(data.automatonModules ?? new int[10]);
        Equipment.Restore(data.automatonModules);
        session.Trash.Equipment.Restore(data.trashModules);
        if (moduleRefreshNeeded) ApplyEquipment();
        Phase = (ExpeditionPhase)data.phase;
        Remote = away;
        travel = data.travel;
        Battery = data.battery;
        CompletedCampaignMissions = data.completed;
        AutopilotUnlocked = data.autopilot;
        KeepCargoAboard = data.keepCargo;
        SpareBatteries = data.spareBatteries;
        // When away, the signal also needs the automaton within SignalRange of Destination or the
        // nearest room. A host position just out of range therefore reads as lost here.
        SignalAvailable = !data.signalLost && (!away || SignalDistance(Automaton.transform.position) <= Equipment.SignalRange);
        ClueRecovered = data.clue;
        AntennasRecovered = data.antennas;
        missionSuccess = data.success;
        // Resources missing from the arrays, or a null array, read as zero, so shorter records
        // still load.
        foreach (Resource r in Enum.GetValues(typeof(Resource)))
        {
            cargo[r] = data.cargo != null && (int)r < data.cargo.Length ? data.cargo[(int)r] : 0;
            trip[r] = data.totals != null && (int)r < data.totals.Length ? data.totals[(int)r] : 0;
        }
        // Remaining amounts are matched by list index. This relies on both sides building the same
        // seed and layout, which produces deposits in the same order.
        for (int i = 0; i < deposits.Count && i < data.deposits.Length; i++) deposits[i].Initialize(deposits[i].Resource, data.deposits[i]);
        // The true argument includes inactive antennas, so one hidden earlier is shown again when
        // its bit is clear.
        foreach (var antenna in site.GetComponentsInChildren<AutopilotAntenna>(true))
            antenna.gameObject.SetActive((AntennasRecovered & (1 << antenna.Index)) == 0);
        foreach (var beacon in site.GetComponentsInChildren<MissionBeacon>(true))
            beacon.gameObject.SetActive(!ClueRecovered);
        site.SetActive(away);
        // Away puts the ship at the landing spot and Returning runs landing to dock. Any other
        // phase runs dock to landing, with no arc height unlike Update; for example, Outbound at
        // travel 0.5 gives the midpoint.
        ship.position = away ? shipLanding : Vector3.Lerp(Phase == ExpeditionPhase.Returning ? shipLanding : shipDock,
            Phase == ExpeditionPhase.Returning ? shipDock : shipLanding, Mathf.Clamp01(travel));
        if (Phase == ExpeditionPhase.Docked) ship.position = shipDock;
        // Controls stay off while the signal is down or any menu is open on this side.
        Automaton.ControlsEnabled = away && SignalAvailable && !Automaton.MenuOpen && !session.Frontend.IsOpen;
    }

    /// <summary>
    /// Tracks only miner key 0, the local one. For example, 1.5 seconds of work at 3 seconds per
    /// unit shows 0.5.
    /// </summary>
    public float MiningProgress => miners.TryGetValue(0, out var state)
        ? Mathf.Clamp01(state.Work / Equipment.MiningSecondsPerUnit) : 0;
    public bool MiningActive { get; private set; }
    public float ReturnHintUntil { get; private set; }

    /// <summary>
    /// Ship zone is a vertical cylinder: under 4 units above or below the landing height and within
    /// 4.5 units horizontally. A point 4 units sideways and 3 up counts; 5 units sideways does not.
    /// </summary>
    public bool NearShip(Vector3 position) =>
        Mathf.Abs(position.y - shipLanding.y) < 4 && Vector2.Distance(new Vector2(position.x, position.z),
            new Vector2(shipLanding.x, shipLanding.z)) <= 4.5f;

    /// <summary>
    /// Checks are ordered: position first, then a guest forwards the request, then a connected host
    /// waits for the whole team before returning itself.
    /// </summary>
    public bool RequestReturn()
    {
        if (!Remote || !NearShip(Automaton.transform.position))
        {
            Notice = GameText.T("Return to the ship to leave this mission.");
            // Unscaled time keeps the three-second hint running even if timeScale is zero.
            ReturnHintUntil = Time.unscaledTime + 3;
            return false;
        }
        if (CoopRuntime.Guest)
        {
            CoopRuntime.Instance.Command("return");
            return true;
        }
        // Reached only by a single-player or host side, since guests returned above.
        if (CoopRuntime.Connected && !CoopRuntime.Instance.TeamAtShip())
        {
            Notice = GameText.T("Waiting for the team at the ship.");
            ReturnHintUntil = Time.unscaledTime + 3;
            return false;
        }
        ReturnHomeCore();
        return true;
    }

    /// <summary>
    /// Skips the position and team checks of RequestReturn.
    /// </summary>
    public void EmergencyReturn() => ReturnHomeCore();

    /// <summary>
    /// Clears only the local miner entry; other network miners keep their target and partial work.
    /// </summary>
    public void StopMining()
    {
        MiningActive = false;
        if (miners.TryGetValue(0, out var state)) { state.Target = null; state.Work = 0; }
    }

    /// <summary>
    /// Idle drain is 0.25 per second and sprint drain 1.25, divided by Efficiency. Two seconds of
    /// sprint with Efficiency 1.25 costs 2. Battery never goes below zero.
    /// </summary>
    public void DrainActivity(float seconds, bool sprint)
    {
        if (seconds <= 0) return;
        Battery = Mathf.Max(0, Battery - seconds * (sprint ? 1.25f : .25f) / Equipment.Efficiency);
    }

    /// <summary>
    /// Miner key 0 is the local automaton and position defaults to its transform. Other keys let
    /// the host mine on behalf of network players at their reported positions. Returns the units
    /// actually taken, or zero.
    /// </summary>
    public int MineFor(SalvageDeposit deposit, float seconds, ulong miner = 0,
        Vector3? position = null)
    {
        // Rejects non-finite or non-positive time and out-of-reach or exhausted deposits before
        // any state changes.
        if (!Remote || !SignalAvailable || Battery <= 0 || deposit == null || !deposit.gameObject.activeInHierarchy
            || deposit.Remaining <= 0 || seconds <= 0 || !float.IsFinite(seconds)
            || Vector3.Distance(position ?? Automaton.transform.position,
                deposit.transform.position) > Equipment.Reach) return 0;
        // Partial free space does not count: capacity 20 with 17.4 used leaves 2.
        int freeSpace = Mathf.FloorToInt(CargoCapacity - CargoUsed);
        if (freeSpace <= 0) { Notice = GameText.T("Cargo full. Return to the ship."); return 0; }
        if (!miners.TryGetValue(miner, out var state)) miners[miner] = state = new MiningState();
        // Switching deposits discards partial work, so progress never carries from one deposit to
        // another.
        if (state.Target != deposit) { state.Target = deposit; state.Work = 0; }
        // A guest sends the mining time to the host and only wraps its local work for the progress
        // bar. The host adds the cargo, so this returns 0.
        if (CoopRuntime.Guest)
        {
            CoopRuntime.Instance.Command("mine", deposits.IndexOf(deposit), seconds);
            state.Work = (state.Work + seconds) % Equipment.MiningSecondsPerUnit;
            MiningActive = true;
            Automaton.GetComponent<UnitFoley>()?.Mine();
            return 0;
        }
        // Mining costs 0.9 battery per second divided by Efficiency, and the seconds granted are
        // capped by what the battery can pay. With Efficiency 1 and battery 0.45, only 0.5 seconds
        // count and the battery ends at 0.
        float allowed = Mathf.Min(seconds, Battery * Equipment.Efficiency / .9f);
        Battery = Mathf.Max(0, Battery - allowed * .9f / Equipment.Efficiency);
        state.Work += allowed;
        if (miner == 0)
        {
            // Sound and the mining flag are raised only for the local miner, so host-side mining
            // for others stays silent here.
            MiningActive = true;
            Automaton.GetComponent<UnitFoley>()?.Mine();
        }
        // The small epsilon keeps float rounding from losing a unit that is exactly complete.
        // Units are capped by free space and what is left: Work 6.2 at 3 seconds per unit gives 2,
        // cut to 1 if only one slot is free.
        int units = Mathf.Min(Mathf.FloorToInt((state.Work + .00001f) / Equipment.MiningSecondsPerUnit),
            Mathf.Min(freeSpace, deposit.Remaining));
        if (units <= 0) return 0;
        // Leftover work carries into the next unit. In the 6.2 example with one unit taken, 3.2
        // remains, and the cap can leave it above one unit's time.
        state.Work = Mathf.Max(0, state.Work - units * Equipment.MiningSecondsPerUnit);
        // Cargo and trip totals add what Take returned, which may be less than the units asked
        // for.
        int removed = deposit.Take(units);
        // Cargo and trip are separate counters: cargo empties on Unload, while trip keeps the
        // mission's totals for ObjectiveMet and the summary.
        cargo[deposit.Resource] = CargoAmount(deposit.Resource) + removed;
        trip[deposit.Resource] = TripAmount(deposit.Resource) + removed;
        Notice = GameText.T("Recovered {0} {1}", removed, GameText.T(deposit.Resource.ToString()));
        return removed;
    }

    void CreateBoardingTerminal()
    {
        // Placed under the site root, so it is destroyed with the site scene and rebuilt for every
        // mission.
        var terminal = PrototypeGeometry.Shape(site.transform, "Ship boarding terminal", PrimitiveType.Cube,
            new(2.5f, 1.6f, -7), new(.6f, 1.6f, .5f), PrototypeGeometry.Brass);
        terminal.AddComponent<ShipBoardingTerminal>();
        PrototypeGeometry.Label(terminal.transform, GameText.T("SHIP / F TO BOARD"), new(0, 1.2f, 0));
    }

    /// <summary>
    /// Default scene when no site exists, as after ReleaseMissionScene on destroy.
    /// </summary>
    public UnityEngine.SceneManagement.Scene MissionScene => site == null ? default : site.scene;
    public MissionKind MissionType { get; private set; }
    public int MissionIndex { get; private set; }
    public int Seed { get; private set; }
    public int CompletedCampaignMissions { get; private set; }
    public bool ClueRecovered { get; private set; }

    public float CargoAmount(Resource resource) => cargo.TryGetValue(resource, out var amount) ? amount : 0;
    public float TripAmount(Resource resource) => trip.TryGetValue(resource, out var amount) ? amount : 0;

    /// <summary>
    /// Procgen runs always count as met. Campaign missions need both antennas (bits 3), 15 metal or
    /// 15 charred wood recovered this trip, or the recorder, by index.
    /// </summary>
    public bool ObjectiveMet => MissionType == MissionKind.Procgen
        || MissionIndex == 0 && AntennasRecovered == 3
        || MissionIndex == 1 && TripAmount(Resource.Metal) >= 15
        || MissionIndex == 2 && TripAmount(Resource.CharredWood) >= 15
        || MissionIndex == 3 && ClueRecovered;

    public string Objective => GameText.T(MissionType == MissionKind.Procgen
        ? "Collect resources and loot, then return."
        : MissionIndex == 0 ? "Recover both autopilot antennas and return."
        : MissionIndex == 1 ? "Recover 15 metal and return."
        : MissionIndex == 2 ? "Recover 15 charred wood and return."
        : "Retrieve the flight recorder and return.");

    /// <summary>
    /// The antenna line maps the bit mask to a count: 3 shows 2, a single bit shows 1. Otherwise
    /// each resource with a positive trip total is listed.
    /// </summary>
    public string MiningSummary => GameText.T("Cargo {0:0}/{1:0}", CargoUsed, CargoCapacity)
        + " | " + GameText.T("Battery {0:0}% / spares {1} / B: swap", BatteryPercent, SpareBatteries) + "\n" +
        (MissionType == MissionKind.Campaign && MissionIndex == 0
            ? GameText.T("Autopilot antennas {0}/2", AntennasRecovered == 3 ? 2 :
                AntennasRecovered > 0 ? 1 : 0)
            : !trip.Values.Any(v => v > 0)
            ? GameText.T("No resources collected yet.")
            : string.Join(" | ", trip.Where(p => p.Value > 0)
            .Select(p => GameText.T("{0}: {1:0}", GameText.T(p.Key.ToString()), p.Value))));

    /// <summary>
    /// A replica forwards the launch and reports success without local checks. Campaign missions
    /// use the fixed seed 4100 + index, so every player gets the same site.
    /// </summary>
    public bool BeginMission(MissionKind kind, int index, int seed)
    {
        if (session.IsReplica)
        {
            CoopRuntime.Instance.Command("launch", index, 0, default, default, kind == MissionKind.Campaign);
            return true;
        }
        // Cargo is unloaded before the index check, so it is emptied even if the mission is then
        // refused.
        if (Phase != ExpeditionPhase.Docked) return false;
        if (CargoUsed > 0) Unload();
        // Only missions up to the first uncompleted one are open: with 1 completed, indexes 0 and
        // 1 are allowed and 2 is not.
        if (kind == MissionKind.Campaign && (index < 0 || index >= CampaignCount || index > CompletedCampaignMissions))
            return false;
        ConfigureMission(kind, index, kind == MissionKind.Campaign ? 4100 + index : seed);
        return Launch();
    }

    /// <summary>
    /// Resets per-mission state, releases the previous site scene and builds a new one. Layout 1,
    /// the default, builds linked rooms and layout 0 the older single platform. The site is left
    /// inactive until EnterRemote.
    /// </summary>
    void ConfigureMission(MissionKind kind, int index, int seed, int layout = 1)
    {
        MissionType = kind; MissionIndex = index; Seed = seed; MissionLayout = layout;
        ClueRecovered = false; AntennasRecovered = 0; missionSuccess = false; trip.Clear();
        ReleaseMissionScene();
        deposits.Clear();
        // The GUID suffix keeps the name unique even while a previous scene with the same seed is
        // still unloading asynchronously.
        var scene = UnityEngine.SceneManagement.SceneManager.CreateScene((kind == MissionKind.Procgen ? "Procgen_" : "Campaign_")
            + seed + "_" + Guid.NewGuid().ToString("N"));
        site = new GameObject(kind == MissionKind.Procgen ? "Procedural salvage run" : "Campaign salvage site");
        UnityEngine.SceneManagement.SceneManager.MoveGameObjectToScene(site, scene);
        // Every layout is built relative to Destination, far from the island.
        site.transform.position = Destination;
        rooms.Clear();

        if (layout == 0) BuildLegacySite(kind, index, seed);
        else BuildModularSite(kind, index, seed);
        CreateBoardingTerminal();
        miners.Clear();
        // Syncs colliders of the newly placed geometry with their transforms before any physics
        // query, such as Aim or SignalDistance checks, runs against them.
        Physics.SyncTransforms();
        // The site is built active and then hidden, so its objects exist but cannot be seen or hit
        // until the expedition arrives.
        site.SetActive(false);
    }

    /// <summary>
    /// One 24 by 24 platform holding ten deposits on a 3 by 4 grid of twelve spots. Campaign sites
    /// use fixed spots and 30 units each; procgen shuffles the spots, jitters positions and rolls
    /// 15 to 40 units.
    /// </summary>
    void BuildLegacySite(MissionKind kind, int index, int seed)
    {
        PrototypeGeometry.Shape(site.transform, "Ruin platform", PrimitiveType.Cube,
            Vector3.zero, new(24, 1, 24), new(.29f, .31f, .29f));
        var random = new System.Random(seed);
        foreach (float x in new[] { -10f, 10 })
            PrototypeGeometry.Shape(site.transform, "Broken industrial wall", PrimitiveType.Cube,
                new(x, 2.5f, 2), new(.5f, 4, 18), PrototypeGeometry.Metal);
        var resources = new[] { Resource.Metal, Resource.CharredWood, Resource.Metal,
            Resource.CharredWood, Resource.Charcoal, Resource.Food, Resource.Water,
            Resource.Metal, Resource.CharredWood, Resource.Oxygen };
        var spots = new List<Vector3>();
        // Spots sit at x -6, 0, 6 and z -4, 1, 6, 11; only the first ten are used.
        for (int row = 0; row < 4; row++) for (int column = 0; column < 3; column++)
                spots.Add(new((column - 1) * 6, 1.1f, -4 + row * 5));
        if (kind == MissionKind.Procgen)
            for (int i = spots.Count - 1; i > 0; i--)
            {
                // Fisher-Yates shuffle, drawn from the same seeded generator, so a seed always
                // gives the same arrangement.
                int other = random.Next(i + 1);
                (spots[i], spots[other]) = (spots[other], spots[i]);
            }
        for (int i = 0; i < resources.Length; i++)
        {
            var resource = resources[i];
            // One jitter in -0.3 to 0.3 shifts x and z equally, so nodes move along a diagonal.
            float jitter = kind == MissionKind.Procgen ? (float)random.NextDouble() * .6f - .3f : 0;
            var node = PrototypeGeometry.Shape(site.transform, "Salvage " + resource,
                i >= 4 && i <= 6 ? PrimitiveType.Cube : PrimitiveType.Cylinder,
                spots[i] + new Vector3(jitter, 0, jitter), new(1.4f, 1.3f, 1.4f),
                resource == Resource.CharredWood ? new(.22f, .17f, .12f)
                : resource == Resource.Metal ? PrototypeGeometry.Brass : PrototypeGeometry.Teal);
            var deposit = node.AddComponent<SalvageDeposit>();
            // Next's upper bound is exclusive, so the roll is 15 to 40.
            deposit.Initialize(resource, kind == MissionKind.Procgen ? random.Next(15, 41) : 30);
            deposits.Add(deposit);
            PrototypeGeometry.Label(node.transform, resource.ToString(), new(0, 1.5f, 0));
        }
        // Both antennas stand in front of the grid at x -4 and 4.
        if (kind == MissionKind.Campaign && index == 0)
            for (int i = 0; i < 2; i++)
            {
                var antenna = PrototypeGeometry.Shape(site.transform, "Autopilot antenna " + i, PrimitiveType.Cylinder,
                    new(-4 + i * 8, 1.8f, -8), new(.35f, 1.4f, .35f), PrototypeGeometry.Teal);
                antenna.AddComponent<AutopilotAntenna>().Index = i;
                PrototypeGeometry.Shape(antenna.transform, "Receiver dish", PrimitiveType.Sphere,
                    new(0, .8f, 0), new(2, .2f, 2), PrototypeGeometry.Brass, false);
            }
        if (kind == MissionKind.Campaign && index == 3)
            PrototypeGeometry.Shape(site.transform, "Flight recorder", PrimitiveType.Cube,
                new(4, 1.2f, -8), new(.7f, .7f, .7f), new(.5f, .4f, .8f)).AddComponent<MissionBeacon>();
    }

    /// <summary>
    /// Hides the site and drops the reference before the unload starts, so nothing uses the old
    /// site while the scene unloads.
    /// </summary>
    void ReleaseMissionScene()
    {
        if (site == null) return;
        var scene = site.scene;
        site.SetActive(false);
        site = null;
        // Unloading is skipped for a scene that is invalid or already unloaded.
        if (scene.IsValid() && scene.isLoaded)
            UnityEngine.SceneManagement.SceneManager.UnloadSceneAsync(scene);
    }

    void OnDestroy() => ReleaseMissionScene();

    /// <summary>
    /// Local variant aimed with a raycast. A replica forwards only the index and leaves bit setting
    /// to the host.
    /// </summary>
    public bool RecoverAntenna()
    {
        if (!Remote || MissionType != MissionKind.Campaign || MissionIndex != 0 ||
            !Automaton.Aim(Equipment.Reach, out var hit)) return false;
        var antenna = hit.collider.GetComponent<AutopilotAntenna>();
        if (antenna == null) return false;
        if (session.IsReplica)
        {
            CoopRuntime.Instance.Command("antenna", antenna.Index);
            return true;
        }
        AntennasRecovered |= 1 << antenna.Index;
        antenna.gameObject.SetActive(false);
        // Reports 1 until both bits are set, even if the same antenna is hit twice.
        Notice = GameText.T("Autopilot antennas {0}/2", AntennasRecovered == 3 ? 2 : 1);
        return true;
    }

    /// <summary>
    /// Requires an unrecovered recorder under the aim ray; a replica forwards the request and
    /// changes nothing locally.
    /// </summary>
    public bool RecoverClue()
    {
        if (!Remote || MissionType != MissionKind.Campaign || MissionIndex != 3 || ClueRecovered ||
            !Automaton.Aim(Equipment.Reach, out var hit) || hit.collider.GetComponent<MissionBeacon>() == null)
            return false;
        if (session.IsReplica)
        {
            CoopRuntime.Instance.Command("clue");
            return true;
        }
        ClueRecovered = true;
        hit.collider.gameObject.SetActive(false);
        Notice = GameText.T("Flight recorder recovered. Return to the island.");
        return true;
    }

    /// <summary>
    /// Campaign progress advances only when the finished mission is the first uncompleted one. With
    /// 2 completed, succeeding at mission 2 makes 3, while replaying mission 1 changes nothing.
    /// Finishing mission 0 also unlocks autopilot.
    /// </summary>
    void ArrivedHome()
    {
        if (missionSuccess && MissionType == MissionKind.Campaign && MissionIndex == CompletedCampaignMissions)
        {
            // Clamped so progress cannot pass CampaignCount.
            CompletedCampaignMissions = Mathf.Min(CampaignCount, CompletedCampaignMissions + 1);
            if (MissionIndex == 0) AutopilotUnlocked = true;
        }
        site?.SetActive(false);
        // Cargo stays aboard when retention is on, and the economy can still spend it through
        // DockedCargo and SpendDocked.
        if (!KeepCargoAboard) Unload();
        session.Trash?.SayReturned();
        session.Saves?.SaveNow();
    }

    /// <summary>
    /// Also the upper clamp for CompletedCampaignMissions in ArrivedHome and Import.
    /// </summary>
    public const int CampaignCount = 4;
    public IslandPlayer Automaton { get; private set; }
    public ExpeditionPhase Phase { get; private set; } = ExpeditionPhase.Docked;
    public bool Remote { get; private set; }
    public Vector3 Destination { get; private set; }
    public float Battery { get; private set; } = 100;
    public bool SignalAvailable { get; private set; } = true;
    /// <summary>
    /// Sum of everything aboard, including fractional amounts; MineFor floors the free space.
    /// </summary>
    public float CargoUsed
    {
        get { float sum = 0; foreach (var value in cargo.Values) sum += value; return sum; }
    }
    public string Notice { get; private set; } = "";
    public IReadOnlyList<SalvageDeposit> Deposits => deposits;
    /// <summary>
    /// Order matters: the economy delegates are hooked first, then a default procgen site is built
    /// so site is never null, then the automaton and ship are created. The automaton starts hidden
    /// and without controls.
    /// </summary>
    public void Initialize(PrototypeSession owner)
    {
        session = owner; Destination = new Vector3(10000, 25, 10000);
        session.Economy.DockedCargo = DockedCargo;
        session.Economy.SpendDockedCargo = SpendDocked;
        // The fixed seed gives the same placeholder site on every start.
        ConfigureMission(MissionKind.Procgen, 0, 1337);
        var body = new GameObject("Starter Automaton");
        body.transform.SetParent(transform, false);
        Automaton = body.AddComponent<IslandPlayer>();
        Automaton.Initialize(Destination + new Vector3(0, .6f, -8));
        Automaton.View.enabled = false; Automaton.ControlsEnabled = false;
        PrototypeGeometry.Shape(body.transform, "Automaton chassis", PrimitiveType.Capsule,
            new(0, .8f, 0), new(.6f, .5f, .6f), PrototypeGeometry.Metal, false);
        PrototypeGeometry.Shape(body.transform, "Battery pack", PrimitiveType.Cube,
            new(0, .9f, -.32f), new(.4f, .6f, .25f), PrototypeGeometry.Brass, false);

        // Fallback mooring beside an island cell, replaced by the dock mooring as soon as a dock
        // exists.
        shipDock = session.Island.CellCenter(new Vector2Int(1, -1)) + new Vector3(5, 1, 0);
        if (session.Construction.Count(BlueprintKind.Dock) > 0)
            shipDock = DockMooring();
        shipLanding = Destination + new Vector3(0, 2, -10);
        // The ship is parented under this object, so it survives site scene unloads.
        ship = new GameObject("Expedition Ship").transform; ship.SetParent(transform, false); ship.position = shipDock;
        PrototypeGeometry.Shape(ship, "Hull", PrimitiveType.Cube, Vector3.zero, new(2.5f, .7f, 4.5f), PrototypeGeometry.Metal, false);
        PrototypeGeometry.Shape(ship, "Cargo hold", PrimitiveType.Cube, new(0, .7f, 0), new(2, .8f, 2), PrototypeGeometry.Brass, false);
        PrototypeGeometry.Shape(ship, "Lift envelope", PrimitiveType.Sphere,
            new(0, 2.2f, 0), new(2.5f, 2, 4), new(.68f, .64f, .49f), false);
        PrototypeGeometry.Label(ship, "EXPEDITION SHIP", new(0, 3.6f, 0));
    }

    /// <summary>
    /// Refuses unless docked, not remote and no planner is active. Then it checks buildings,
    /// unloads cargo and requires a battery of at least 20.
    /// </summary>
    public bool Launch()
    {
        if (Phase != ExpeditionPhase.Docked || Remote ||
            session.Planner is { Active: true }) return false;
        // A pending dismantle of a built (not concept) dock or garage blocks launch just like a
        // missing one.
        foreach (var order in session.Construction.Orders)
            if (order.Dismantle && order.Target is { Concept: false } &&
                (order.Kind == BlueprintKind.Dock || order.Kind == BlueprintKind.Garage))
            { Notice = GameText.T("Expedition needs a dock and garage."); return false; }
        if (session.Construction.Count(BlueprintKind.Dock) == 0 ||
            session.Construction.Count(BlueprintKind.Garage) == 0)
        { Notice = GameText.T("Expedition needs a dock and garage."); return false; }
        if (CargoUsed > 0) Unload();
        // Compared against the raw Battery value, not BatteryPercent.
        if (Battery < 20) { Notice = GameText.T("Automaton is charging at the dock."); return false; }
        homePosition = session.Player.transform.position;
        session.Construction.FindBuilding(BlueprintKind.Dock, out _);
        shipDock = DockMooring(); ship.position = shipDock;
        // The signal is reset so a loss on the previous trip does not carry over.
        Phase = ExpeditionPhase.Outbound; travel = 0; SignalAvailable = true;
        Notice = GameText.T("Ship outbound. Preparing datalink.");
        return true;
    }

    /// <summary>
    /// Closes the mission menu and planner, shows the site and moves the automaton into the site
    /// scene. It then swaps control and camera from the island player to the automaton.
    /// </summary>
    void EnterRemote()
    {
        if (session.Missions != null && session.Missions.IsOpen) session.Missions.Close();
        if (session.Planner != null && session.Planner.Active) session.Planner.End();
        site.SetActive(true);
        // MoveGameObjectToScene works only on root objects, so the automaton is unparented first.
        Automaton.transform.SetParent(null, true);
        UnityEngine.SceneManagement.SceneManager.MoveGameObjectToScene(Automaton.gameObject, site.scene);
        // Lands the automaton at the same point the fall rescue in Update uses.
        Automaton.Teleport(Destination + new Vector3(0, .7f, -8));
        homePosition = session.Player.transform.position;
        session.Player.ControlsEnabled = false; session.Player.View.enabled = false;
        Automaton.ControlsEnabled = true; Automaton.MenuOpen = false; Automaton.View.enabled = true;
        // ApplyEquipment runs on every arrival, so visuals match any upgrades made while docked.
        Remote = true; Phase = ExpeditionPhase.Exploring; ApplyEquipment();
        Notice = GameText.T("Datalink active. Hold LMB to mine. Return at ship.");
    }

    /// <summary>
    /// Routed through RequestReturn, so the ship and team checks apply.
    /// </summary>
    public void ReturnHome() => RequestReturn();

    /// <summary>
    /// The phase guard stops a second return from reapplying the teleport and resetting travel.
    /// Success is read from ObjectiveMet before the site is hidden.
    /// </summary>
    void ReturnHomeCore()
    {
        if (Phase == ExpeditionPhase.Docked || Phase == ExpeditionPhase.Returning) return;
        StopMining();
        missionSuccess = ObjectiveMet;
        // Parenting under this object takes the automaton out of the site scene, so it survives
        // when that scene is unloaded.
        Automaton.transform.SetParent(transform, true);
        site?.SetActive(false);
        Remote = false; Automaton.ControlsEnabled = false; Automaton.View.enabled = false;
        session.Player.ControlsEnabled = true; session.Player.View.enabled = true;
        session.Player.Teleport(homePosition); session.Player.MenuOpen = false;
        Phase = ExpeditionPhase.Returning; travel = 0;
        Notice = GameText.T("Return to home: bringing the cargo back.");
    }

    /// <summary>
    /// Mining stops and control is cut first. A replica only shows a notice, autopilot sends the
    /// ship home, and otherwise the player can press F, B or R.
    /// </summary>
    public void LoseSignal()
    {
        StopMining();
        SignalAvailable = false; Automaton.ControlsEnabled = false;
        if (session.IsReplica)
        {
            Notice = GameText.T("Signal lost. Return toward the ship.");
            return;
        }
        if (AutopilotUnlocked)
        {
            ReturnHomeCore();
            Notice = GameText.T("Autopilot: signal lost. Returning with cargo.");
            return;
        }
        Notice = GameText.T("Signal lost. F: reconnect / B: battery / return at ship.");
    }

    /// <summary>
    /// Uses one frame of time, so mining speed follows frame time.
    /// </summary>
    public int Harvest(SalvageDeposit deposit) => MineFor(deposit, Time.deltaTime, 0, null);

    /// <summary>
    /// Any open menu or missed aim clears the local mining state, so progress resets when the
    /// player looks away.
    /// </summary>
    public int TryMine()
    {
        if (!Remote || Automaton.MenuOpen || session.Frontend.IsOpen) { StopMining(); return 0; }
        if (!Automaton.Aim(Equipment.Reach, out var hit) ||
            hit.collider.GetComponent<SalvageDeposit>() == null) { StopMining(); return 0; }
        return Harvest(hit.collider.GetComponent<SalvageDeposit>());
    }

    /// <summary>
    /// A replica forwards the request. Otherwise nothing happens until docked, and then each
    /// resource aboard is refunded to the economy and zeroed.
    /// </summary>
    public void Unload()
    {
        if (session.IsReplica)
        {
            CoopRuntime.Instance.Command("unload");
            return;
        }
        if (Phase != ExpeditionPhase.Docked) return;
        foreach (Resource r in Enum.GetValues(typeof(Resource)))
            if (cargo.TryGetValue(r, out var amount)) { session.Economy.Refund(r, amount); cargo[r] = 0; }
        // Economy overflow above 0.01 is reported, since refunds beyond storage are still usable
        // for building.
        Notice = session.Economy.DockOverflow > 0.01f
            ? GameText.T("Cargo unloaded. Dock overflow: {0:0}. Available for building; expand storage.",
                session.Economy.DockOverflow)
            : GameText.T("Cargo unloaded. Charging automaton.");
    }

    /// <summary>
    /// Eight units out and one up from the dock building's center.
    /// </summary>
    Vector3 DockMooring() => session.Construction.BuildingCenter(BlueprintKind.Dock) + new Vector3(0, 1, 8);

    public float CargoCapacity => Equipment.CargoCapacity;

    /// <summary>
    /// Each cargo unit counts as 0.15 while docked and nothing while away.
    /// </summary>
    public float DockedCargoMass => Phase == ExpeditionPhase.Docked ? CargoUsed * .15f : 0;

    /// <summary>
    /// For example, battery 50 with capacity 200 reads 25.
    /// </summary>
    public float BatteryPercent => 100 * Battery / Equipment.BatteryCapacity;

    /// <summary>
    /// Zero while away, so the economy cannot count cargo that is not at the dock.
    /// </summary>
    public float DockedCargo(Resource resource) =>
        Phase == ExpeditionPhase.Docked ? CargoAmount(resource) : 0;

    /// <summary>
    /// All or nothing: negative amounts, or more than is aboard, are refused with no change.
    /// </summary>
    public bool SpendDocked(Resource resource, float amount)
    {
        if (Phase != ExpeditionPhase.Docked || amount < 0 || CargoAmount(resource) < amount) return false;
        cargo[resource] = CargoAmount(resource) - amount;
        return true;
    }

    /// <summary>
    /// The trash flag selects the other robot's equipment. Both robots refresh their visuals and
    /// the game saves after a successful upgrade, which needs docking and a garage.
    /// </summary>
    public bool UpgradeRobot(bool trash, RobotSlot slot)
    {
        if (session.IsReplica)
        {
            CoopRuntime.Instance.Command("upgrade", (int)slot, 0, default, default, trash);
            return true;
        }
        if (Phase != ExpeditionPhase.Docked || session.Construction.Count(BlueprintKind.Garage) == 0 ||
            !(trash ? session.Trash.Equipment : Equipment).Upgrade(slot, session.Economy)) return false;
        ApplyEquipment();
        session.Trash.ApplyEquipment();
        session.Saves.SaveNow();
        return true;
    }

    /// <summary>
    /// Sets movement speed and rebuilds the equipment visuals from scratch on each call.
    /// </summary>
    public void ApplyEquipment()
    {
        if (Automaton == null) return;
        Automaton.MovementMultiplier = Equipment.Speed;
        var old = Automaton.transform.Find("Installed equipment");
        // Destroy takes effect only at the end of the frame, so the old set is hidden at once.
        if (old != null) { old.gameObject.SetActive(false); Destroy(old.gameObject); }
        var visual = new GameObject("Installed equipment").transform;
        visual.SetParent(Automaton.transform, false);
        // The right arm always shows a drill and the left arm only once its level is nonzero.
        foreach (RobotSlot slot in new[] { RobotSlot.LeftArm, RobotSlot.RightArm })
            if (Equipment.Level(slot) != 0 || slot != RobotSlot.LeftArm)
            {
                float side = slot == RobotSlot.LeftArm ? -1 : 1;
                PrototypeGeometry.Shape(visual, "Modular drill", PrimitiveType.Cylinder,
                    new(side * .45f, 1.23f, .65f), new(.14f, .36f, .14f), PrototypeGeometry.Brass, false)
                    .transform.localRotation = Quaternion.Euler(90, 0, 0);
                PrototypeGeometry.Shape(visual, "Drill motor", PrimitiveType.Cube,
                    new(side * .45f, 1.2f, .3f), new(.25f, .25f, .3f), PrototypeGeometry.Metal, false);
            }
        // The backpack grows 0.15 in height per level: level 2 gives 0.85.
        if (Equipment.Level(RobotSlot.Backpack) > 0)
            PrototypeGeometry.Shape(visual, "Cargo backpack", PrimitiveType.Cube,
                new(0, 1, -.48f), new(.65f, .55f + .15f * Equipment.Level(RobotSlot.Backpack), .4f),
                PrototypeGeometry.Brass, false);
        var battery = Automaton.transform.Find("Battery pack");
        // Scales the pack made in Initialize with the battery level instead of adding a new part.
        if (battery != null) battery.localScale = new Vector3(.4f, .6f + .15f * Equipment.Level(RobotSlot.Battery), .25f);
        Automaton.GetComponent<UnitFoley>()?.RefreshTools();
    }

    /// <summary>
    /// Turning retention off unloads at once, but Unload does nothing unless docked.
    /// </summary>
    public void ToggleCargoRetention()
    {
        if (session.IsReplica)
        {
            CoopRuntime.Instance.Command("retain");
            return;
        }
        KeepCargoAboard = !KeepCargoAboard;
        if (!KeepCargoAboard) Unload();
        session.Saves.SaveNow();
    }

    /// <summary>
    /// Costs 2 charcoal per pack, up to 4 spares, and only while docked.
    /// </summary>
    public bool PrepareBattery()
    {
        if (session.IsReplica)
        {
            CoopRuntime.Instance.Command("pack");
            return true;
        }
        if (Phase != ExpeditionPhase.Docked || SpareBatteries >= 4 ||
            !session.Economy.SpendConstruction(Resource.Charcoal, 2)) return false;
        SpareBatteries++;
        session.Saves.SaveNow();
        return true;
    }

    /// <summary>
    /// Only in the field; a battery within 0.01 of capacity is not swapped, so no spare is spent
    /// for nothing.
    /// </summary>
    public bool SwapBattery()
    {
        if (session.IsReplica)
        {
            CoopRuntime.Instance.Command("battery");
            return true;
        }
        if (!Remote || SpareBatteries <= 0 || Battery >= Equipment.BatteryCapacity - .01f) return false;
        SpareBatteries--;
        Battery = Equipment.BatteryCapacity;
        Notice = GameText.T("Battery replaced. Spare packs: {0}", SpareBatteries);
        session.Saves.SaveNow();
        return true;
    }

    /// <summary>
    /// Turns 2 metal into 1 spare part while docked.
    /// </summary>
    public bool CraftSparePart()
    {
        if (session.IsReplica)
        {
            CoopRuntime.Instance.Command("parts");
            return true;
        }
        // If SpendConstruction fails, no part is granted.
        if (Phase != ExpeditionPhase.Docked || !session.Economy.SpendConstruction(Resource.Metal, 2)) return false;
        session.Economy.Refund(Resource.SpareParts, 1);
        session.Saves.SaveNow();
        return true;
    }

    /// <summary>
    /// Needs charge and a position within SignalRange of Destination or a room, the same test
    /// Update uses to drop the signal.
    /// </summary>
    public bool Reconnect()
    {
        if (!Remote || Battery <= 0 || SignalDistance(Automaton.transform.position) > Equipment.SignalRange) return false;
        SignalAvailable = true; Automaton.ControlsEnabled = true;
        Notice = GameText.T("Datalink restored.");
        return true;
    }

    /// <summary>
    /// Runs one step of the phase machine per frame. Docked charges the battery, travel phases move
    /// the ship, and the exploring branch handles fall rescue, input, drain and signal loss.
    /// </summary>
    void Update()
    {
        // Field updates must not advance under frontend overlays.
        if (session == null || !session.IsReady) return;
        // A replica simulates only while its automaton is in the field.
        if (session.IsReplica && !Remote) return;
        // An open frontend pauses single player and replicas; a connected host keeps simulating so
        // guests are not frozen.
        if (session.Frontend.IsOpen && (!CoopRuntime.Connected || session.IsReplica))
        {
            StopMining();
            return;
        }
        if (Phase == ExpeditionPhase.Docked)
        {
            // The authoritative island charges the robot; a replica receives the result
            // rather than recharging independently.
            if (!session.IsReplica && (session.Survival == null || session.Survival.Model.UtilitiesPowered))
                Battery = Mathf.Min(Equipment.BatteryCapacity, Battery + Time.deltaTime * 5);
            // Keeps the ship on the mooring if the dock is rebuilt or moved.
            if (session.Construction.Count(BlueprintKind.Dock) > 0)
            {
                shipDock = DockMooring(); ship.position = shipDock;
            }
        }
        else if (Phase == ExpeditionPhase.Outbound || Phase == ExpeditionPhase.Returning)
        {
            // Dividing by 5 makes each leg take about five seconds.
            travel += Time.deltaTime / 5;
            bool returning = Phase == ExpeditionPhase.Returning;
            // The sine adds an arc of up to 5 units: travel 0.5 sits 5 above the straight line,
            // and both ends sit on it.
            ship.position = Vector3.Lerp(returning ? shipLanding : shipDock, returning ? shipDock : shipLanding,
                Mathf.Clamp01(travel)) + Vector3.up * Mathf.Sin(Mathf.Clamp01(travel) * Mathf.PI) * 5;
            // Arrival on the return leg goes through ArrivedHome; arrival outbound opens the
            // datalink.
            if (travel >= 1) { if (returning) { Phase = ExpeditionPhase.Docked; ArrivedHome(); } else EnterRemote(); }
        }
        else if (Remote)
        {
            // A robot that falls off the site, out of the first room's entrance for one, is put
            // back at its landing point before the fall takes it out of signal range.
            if (Automaton.transform.position.y < Destination.y - 5) Automaton.Teleport(Destination + new Vector3(0, .7f, -8));
            // With the robot menu open, mining stops but idle drain continues on the authoritative
            // side.
            if (Automaton.MenuOpen)
            {
                StopMining();
                if (!session.IsReplica) DrainActivity(Time.deltaTime, false);
                return;
            }
            // B is checked before the signal test, so a battery can be swapped while disconnected.
            if (Input.GetKeyDown(KeyCode.B)) SwapBattery();
            // Without a signal only R and F are handled, and there is no drain.
            if (!SignalAvailable)
            {
                if (Input.GetKeyDown(KeyCode.R)) { RequestReturn(); return; }
                if (Input.GetKeyDown(KeyCode.F)) Reconnect();
                return;
            }
            // Guests skip drain, since the host keeps the battery.
            if (!CoopRuntime.Guest)
                DrainActivity(Time.deltaTime, Automaton.IsSprinting);
            // The L key forces a signal loss through the same path as an empty battery or leaving
            // range.
            if (Battery <= 0 || SignalDistance(Automaton.transform.position) > Equipment.SignalRange ||
                Input.GetKeyDown(KeyCode.L))
                { LoseSignal(); return; }
            if (Input.GetKeyDown(KeyCode.R))
            {
                RequestReturn();
                return;
            }
            // Holding LeftAlt suppresses mining even with the button down.
            if (!Automaton.MenuOpen && !Input.GetKey(KeyCode.LeftAlt) &&
                Input.GetMouseButton(0)) TryMine();
            else StopMining();
        }
    }

    /// <summary>
    /// Marks the record as progression 1, so Import skips its conversion for older records. Cargo
    /// and totals are written in Enum.GetValues order and read back by each value's integer.
    /// </summary>
    public SavedExpedition Capture() => new()
    {
        layout = MissionLayout, progression = 1, antennas = AntennasRecovered,
        spareBatteries = SpareBatteries, autopilot = AutopilotUnlocked,
        keepCargo = KeepCargoAboard, signalLost = !SignalAvailable,
        automatonModules = Equipment.Capture(), trashModules = session.Trash.Equipment.Capture(),
        trashBattery = session.Trash.Battery,
        phase = (int)Phase, type = (int)MissionType, mission = MissionIndex, seed = Seed,
        completed = CompletedCampaignMissions, travel = travel, battery = Battery,
        yaw = Automaton.transform.eulerAngles.y, clue = ClueRecovered, success = missionSuccess,
        cargo = Enum.GetValues(typeof(Resource)).Cast<Resource>().Select(CargoAmount).ToArray(),
        totals = Enum.GetValues(typeof(Resource)).Cast<Resource>().Select(TripAmount).ToArray(),
        deposits = deposits.Select(d => d.Remaining).ToArray(), home = homePosition,
        automaton = Automaton.transform.position, view = Automaton.View.transform.localRotation
    };

    /// <summary>
    /// Restores equipment and all expedition state from a save and rebuilds the site from its seed
    /// and layout. Progression 0 records are converted: campaign indexes move up one, completion is
    /// implied, spare packs and the trash battery are reset, and the automaton is shifted to the
    /// current Destination.
    /// </summary>
    public void Import(SavedExpedition saved)
    {
        Equipment.Restore(saved.automatonModules);
        session.Trash.Equipment.Restore(saved.trashModules);
        session.Trash.ApplyEquipment();
        session.Trash.RestoreBattery(saved.progression == 0 ? 100 : saved.trashBattery);
        // For example, a progression 0 record with 1 completed mission loads with 2 and autopilot
        // unlocked.
        bool implicitCompletion = saved.progression == 0 && (saved.completed > 0 ||
            (saved.type == (int)MissionKind.Campaign && saved.phase != (int)ExpeditionPhase.Docked));
        int loadedMission = saved.progression == 0 && saved.type == (int)MissionKind.Campaign
            ? saved.mission + 1 : saved.mission;
        ConfigureMission((MissionKind)saved.type, loadedMission, saved.seed, saved.layout);
        // Clamped to 0 to CampaignCount, whatever the record holds.
        CompletedCampaignMissions = Mathf.Clamp(saved.completed + (implicitCompletion ? 1 : 0), 0, CampaignCount);
        AutopilotUnlocked = saved.autopilot || implicitCompletion;
        KeepCargoAboard = saved.keepCargo;
        // Progression 0 saves start with two spare packs; others are clamped to the 0 to 4 range
        // PrepareBattery allows.
        SpareBatteries = saved.progression == 0 ? 2 : Mathf.Clamp(saved.spareBatteries, 0, 4);
        // Keeps only the two antenna bits.
        AntennasRecovered = saved.antennas & 3;
        SignalAvailable = !saved.signalLost;
        ClueRecovered = saved.clue; missionSuccess = saved.success;
        Phase = (ExpeditionPhase)saved.phase; travel = saved.travel;
        Battery = Mathf.Clamp(saved.battery, 0, Equipment.BatteryCapacity);
        homePosition = saved.home;
        cargo.Clear(); trip.Clear();
        foreach (Resource r in Enum.GetValues(typeof(Resource)))
        {
            cargo[r] = saved.cargo != null && (int)r < saved.cargo.Length ? saved.cargo[(int)r] : 0;
            trip[r] = saved.totals != null && (int)r < saved.totals.Length ? saved.totals[(int)r] : 0;
        }
        // Remaining amounts are matched by index, so the site must be rebuilt from the same seed
        // and layout first, as ConfigureMission above did.
        for (int i = 0; i < deposits.Count && saved.deposits != null && i < saved.deposits.Length; i++)
            deposits[i].Initialize(deposits[i].Resource, saved.deposits[i]);
        if (ClueRecovered)
        {
            var beacon = site.GetComponentInChildren<MissionBeacon>(true);
            if (beacon != null) beacon.gameObject.SetActive(false);
        }
        // Remote status comes from the phase, so a save made while exploring resumes in the field.
        Remote = Phase == ExpeditionPhase.Exploring;
        site.SetActive(Remote);
        var position = saved.automaton;
        // Moves old positions by the offset between the current Destination and (60, 25, 0).
        if (saved.progression == 0) position += Destination - new Vector3(60, 25, 0);
        Automaton.Teleport(position);
        Automaton.RestoreView(saved.yaw, saved.view);
        ApplyEquipment();
        foreach (var antenna in site.GetComponentsInChildren<AutopilotAntenna>(true))
            if ((AntennasRecovered & (1 << antenna.Index)) != 0) antenna.gameObject.SetActive(false);
        // Both robots start without controls, with only the camera that matches the phase enabled.
        Automaton.ControlsEnabled = false;
        Automaton.View.enabled = Remote;
        session.Player.ControlsEnabled = false; session.Player.View.enabled = !Remote;
        if (Remote)
        {
            Automaton.transform.SetParent(null, true);
            UnityEngine.SceneManagement.SceneManager.MoveGameObjectToScene(Automaton.gameObject, site.scene);
            ship.position = shipLanding;
        }
        // Docked cargo is unloaded on load unless retention is on.
        if (Phase == ExpeditionPhase.Docked && CargoUsed > 0 && !KeepCargoAboard) Unload();
    }

    public IReadOnlyList<MissionRoom> Rooms => rooms;
    public int MissionLayout { get; private set; }

    /// <summary>
    /// Signal is measured to the nearest of Destination and one unit above each room's origin. A
    /// robot 30 units from Destination but 5 from a room reads 5.
    /// </summary>
    public float SignalDistance(Vector3 position)
    {
        float best = Vector3.Distance(position, Destination);
        foreach (var room in rooms)
            best = Mathf.Min(best, Vector3.Distance(position, room.transform.position + Vector3.up));
        return best;
    }

    /// <summary>
    /// Builds a seeded chain of grid cells from the origin. Each step goes up, or sideways with
    /// half odds unless the previous step was sideways, and x stays within -3 to 3. Since y never
    /// falls and a row holds at most two cells, no cell repeats. A count of 1 or less returns only
    /// the origin.
    /// </summary>
    public static List<Vector2Int> GenerateRoomPath(int seed, int count)
    {
        var random = new System.Random(seed);
        var path = new List<Vector2Int> { Vector2Int.zero };
        bool previousWasSideways = false;
        for (int i = 1; i < count; i++)
        {
            var current = path[i - 1];
            var step = Vector2Int.up;
            if (!previousWasSideways && random.NextDouble() < .5)
            {
                step = random.Next(2) == 0 ? Vector2Int.left : Vector2Int.right;
                // A sideways step that would pass x 3 becomes a step up, and is then not counted
                // as sideways.
                if (Mathf.Abs(current.x + step.x) > 3) step = Vector2Int.up;
            }
            path.Add(current + step);
            previousWasSideways = step.x != 0;
        }
        return path;
    }

    /// <summary>
    /// Builds one 18 unit room per path cell, so neighbouring floors touch edge to edge. Every room
    /// gets walls or doorways, decor, a light, a repeater and two deposits; antennas or the
    /// recorder are added for campaign missions 0 and 3.
    /// </summary>
    void BuildModularSite(MissionKind kind, int mission, int seed)
    {
        var random = new System.Random(seed);
        // Procgen runs get 12 to 16 rooms and campaigns always 10. The path generator uses the
        // same seed in its own generator.
        int count = kind == MissionKind.Procgen ? random.Next(12, 17) : 10;
        var path = GenerateRoomPath(seed, count);
        var resources = new[] { Resource.Metal, Resource.CharredWood, Resource.Food,
            Resource.Water, Resource.Charcoal, Resource.Oxygen, Resource.SpareParts };
        for (int i = 0; i < count; i++)
        {
            var room = new GameObject("Room " + (i + 1)).transform;
            room.SetParent(site.transform, false);
            room.localPosition = new Vector3(path[i].x * 18, 0, path[i].y * 18);
            var segment = room.gameObject.AddComponent<MissionRoom>();
            segment.Cell = path[i]; segment.Order = i;
            // The first room always gets kind 0 and the others one of the next eight values.
            segment.Kind = (MissionRoomKind)(i == 0 ? 0 : 1 + random.Next(8));
            rooms.Add(segment);
            // Wall tint goes from the first color at kind 0 to the second at kind 8.
            var wall = Color.Lerp(new(.19f, .25f, .27f), new(.34f, .3f, .24f), (int)segment.Kind / 8f);
            PrototypeGeometry.Shape(room, "Room floor", PrimitiveType.Cube, Vector3.zero, new(18, 1, 18), wall);
            PrototypeGeometry.Shape(room, "Room ceiling", PrimitiveType.Cube, new(0, 4.8f, 0), new(18, .2f, 18),
                PrototypeGeometry.Metal);
            // The previous/next exploration cell decides whether this wall becomes a doorway.
            foreach (var direction in new[] { Vector2Int.down, Vector2Int.left, Vector2Int.up, Vector2Int.right })
            {
                // A side opens when it faces the previous or next cell in the chain. The first
                // room also opens downward as the entrance.
                bool doorway = (i == 0 && direction == Vector2Int.down)
                    || (i > 0 && path[i - 1] - path[i] == direction)
                    || (i + 1 < count && path[i + 1] - path[i] == direction);
                var wallRoot = new GameObject(doorway ? "Walk-through doorway" : "Room wall").transform;
                wallRoot.SetParent(room, false);
                // The rotation turns a wall built at local z -9 (the floor edge) to face the
                // chosen direction; down needs no turn.
                wallRoot.localRotation = Quaternion.Euler(0,
                    direction == Vector2Int.down ? 0 : direction == Vector2Int.left ? 90
                    : direction == Vector2Int.up ? 180 : 270, 0);
                if (doorway)
                {
                    // Two 7.5 wide panels centred at plus and minus 5.25 leave a 3 wide gap, and
                    // the header closes the gap from height 3.0 up to 4.7.
                    foreach (float side in new[] { -1f, 1f })
                        PrototypeGeometry.Shape(wallRoot, "Door side", PrimitiveType.Cube,
                            new(side * 5.25f, 2.6f, -9), new(7.5f, 4.2f, .2f), wall);
                    PrototypeGeometry.Shape(wallRoot, "Door header", PrimitiveType.Cube,
                        new(0, 3.85f, -9), new(3, 1.7f, .2f), PrototypeGeometry.Brass);
                }
                else PrototypeGeometry.Shape(wallRoot, "Closed wall", PrimitiveType.Cube,
                    new(0, 2.6f, -9), new(18, 4.2f, .2f), wall);
            }
            DecorateRoom(room, segment.Kind);
            var light = new GameObject("Room light").AddComponent<Light>();
            light.transform.SetParent(room, false); light.transform.localPosition = new(0, 3.8f, 0);
            light.type = LightType.Point; light.range = 15; light.intensity = 1.4f;
            light.color = segment.Kind == MissionRoomKind.Botany
                ? new Color(.6f, .85f, .7f) : new Color(.95f, .85f, .66f);
            light.shadows = LightShadows.None;
            PrototypeGeometry.Shape(room, "Site datalink repeater", PrimitiveType.Cube,
                new(0, 3.6f, 6.5f), new(.45f, .45f, .3f), PrototypeGeometry.Teal, false);
            PrototypeGeometry.Label(room, GameText.T(segment.Kind.ToString()) + " / " + (i + 1),
                new(0, 3.3f, 7.5f));
            for (int deposit = 0; deposit < 2; deposit++)
            {
                // Resources cycle through the seven-entry list two per room: room 3 takes entries
                // 6 and 0, SpareParts and Metal.
                var resource = resources[(i * 2 + deposit) % resources.Length];
                var node = PrototypeGeometry.Shape(room, "Salvage " + resource,
                    PrimitiveType.Cube, new(deposit == 0 ? -5 : 5, 1.1f, deposit == 0 ? 2.5f : -2.5f),
                    new(.8f, 1, .8f), resource == Resource.Metal ? PrototypeGeometry.Brass : PrototypeGeometry.Teal);
                var salvage = node.AddComponent<SalvageDeposit>();
                // Campaign deposits hold 5 each; procgen rolls 3 to 7.
                salvage.Initialize(resource, kind == MissionKind.Campaign ? 5 : random.Next(3, 8));
                deposits.Add(salvage);
                PrototypeGeometry.Label(node.transform, GameText.T(resource.ToString()), new(0, 1.1f, 0));
            }
        }
        if (kind == MissionKind.Campaign && mission == 0)
            for (int i = 0; i < 2; i++)
            {
                // Antennas go in the 4th and 9th rooms, which campaign sites, always ten rooms
                // long, contain.
                var antenna = PrototypeGeometry.Shape(rooms[i == 0 ? 3 : 8].transform,
                    "Autopilot antenna " + i, PrimitiveType.Cylinder, new(4, 1.8f, 3), new(.35f, 1.4f, .35f), PrototypeGeometry.Teal);
                antenna.AddComponent<AutopilotAntenna>().Index = i;
                PrototypeGeometry.Shape(antenna.transform, "Receiver dish", PrimitiveType.Sphere,
                    new(0, .8f, 0), new(2, .2f, 2), PrototypeGeometry.Brass, false);
            }
        if (kind == MissionKind.Campaign && mission == 3)
            PrototypeGeometry.Shape(rooms[count - 1].transform, "Flight recorder", PrimitiveType.Cube,
                new(4, 1.2f, 3), new(.7f, .7f, .7f), new(.5f, .4f, .8f)).AddComponent<MissionBeacon>();
    }

    /// <summary>
    /// Places one prop per corner at x and z of plus or minus 5, chosen by room kind. Kinds with no
    /// case, including the first room's kind 0, get plain support columns.
    /// </summary>
    static void DecorateRoom(Transform room, MissionRoomKind kind)
    {
        foreach (float x in new[] { -5f, 5 })
            foreach (float z in new[] { -5f, 5 })
            {
                var position = new Vector3(x, 1.2f, z);
                switch (kind)
                {
                    case MissionRoomKind.CargoBay:
                        PrototypeGeometry.Shape(room, "Cargo crates", PrimitiveType.Cube, position, new(2.3f, 1.5f, 2.3f), PrototypeGeometry.Brass);
                        break;
                    case MissionRoomKind.Workshop:
                        PrototypeGeometry.Shape(room, "Workshop bench", PrimitiveType.Cube, position, new(3, 1.2f, 1.6f), PrototypeGeometry.Metal);
                        PrototypeGeometry.Shape(room, "Machine head", PrimitiveType.Cylinder, position + Vector3.up, new(.7f, .6f, .7f), PrototypeGeometry.Brass);
                        break;
                    case MissionRoomKind.Botany:
                        PrototypeGeometry.Shape(room, "Hydroponic planter", PrimitiveType.Cube, position, new(2.5f, .8f, 2.5f), PrototypeGeometry.Metal);
                        PrototypeGeometry.Shape(room, "Overgrown plants", PrimitiveType.Sphere,
                            position + Vector3.up, new(2, 1, 2), new(.18f, .4f, .22f), false);
                        break;
                    case MissionRoomKind.Power:
                        PrototypeGeometry.Shape(room, "Power capacitor", PrimitiveType.Cylinder,
                            position + Vector3.up * .5f, new(1.6f, 1.5f, 1.6f), PrototypeGeometry.Teal);
                        break;
                    case MissionRoomKind.Quarters:
                        PrototypeGeometry.Shape(room, "Crew bunk", PrimitiveType.Cube, position, new(3, 1, 1.6f), new(.32f, .28f, .22f));
                        break;
                    case MissionRoomKind.Collapsed:
                        PrototypeGeometry.Shape(room, "Collapsed machinery", PrimitiveType.Cube, position,
                            new(2.2f, 1.6f, 2), new(.25f, .24f, .23f)).transform.localRotation = Quaternion.Euler(15, 25, 12);
                        break;
                    case MissionRoomKind.Communications:
                        PrototypeGeometry.Shape(room, "Communications rack", PrimitiveType.Cube,
                            position + Vector3.up * .4f, new(1.5f, 2.4f, 1), PrototypeGeometry.Teal);
                        break;
                    default:
                        PrototypeGeometry.Shape(room, "Structural support", PrimitiveType.Cylinder,
                            position + Vector3.up, new(.45f, 2.2f, .45f), PrototypeGeometry.Metal);
                        break;
                }
            }
    }

    /// <summary>
    /// Set by finishing campaign mission 0, or implied when loading an older save; LoseSignal then
    /// returns the ship automatically.
    /// </summary>
    public bool AutopilotUnlocked { get; private set; }
    public bool KeepCargoAboard { get; private set; }
    public int AntennasRecovered { get; private set; }
    /// <summary>
    /// Starts at two; PrepareBattery caps it at four and SwapBattery spends one.
    /// </summary>
    public int SpareBatteries { get; private set; } = 2;

    public RobotEquipment Equipment { get; } = new();

    /// <summary>
    /// Mining progress keyed by miner id: 0 is the local automaton, other keys are network players
    /// mined for by the host.
    /// </summary>
    readonly Dictionary<ulong, MiningState> miners = new();

    /// <summary>
    /// Partial mining time toward the next unit on the current target; a new target resets it.
    /// </summary>
    sealed class MiningState
    {
        public SalvageDeposit Target;
        public float Work;
    }
    /// <summary>
    /// Resources collected during the current mission, cleared by ConfigureMission and used by
    /// ObjectiveMet and the summary.
    /// </summary>
    readonly Dictionary<Resource, float> trip = new();
    /// <summary>
    /// Resources aboard the ship; they survive the trip until Unload refunds them.
    /// </summary>
    readonly Dictionary<Resource, float> cargo = new();
    /// <summary>
    /// Deposits of the current site in build order. Saves, replicas and network mine commands
    /// address them by this index.
    /// </summary>
    readonly List<SalvageDeposit> deposits = new();
    /// <summary>
    /// Rooms of the current modular site, used by SignalDistance; a legacy site leaves it empty.
    /// </summary>
    readonly List<MissionRoom> rooms = new();
}
