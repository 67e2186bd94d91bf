/*
 * Runs local co-op checks across several processes. Colony.Launch starts each peer with a shared
 * check folder, and the peers coordinate through marker files in it: host.network, *.ready and
 * *.result. Host launches the host peer, waits for host.network and then writes host.ready to let
 * guests in. Join connects this test process's own CoopRuntime to port 7789 and polls until it is
 * connected or refused. Each test collects the processes it launches and kills them in a finally
 * block, so a failed assertion does not leave peers running.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Callaro.Prototype;
using UnityEngine;
using Xunit;

namespace Callaro.Tests
{
    public class CoopTests
    {
        /// <summary>
        /// Join's polling stops as soon as Status contains this text, and the tests check for it
        /// with Contains rather than equality.
        /// </summary>
        const string Refusal = "Game full, incompatible build, or nickname already in use.";

        /// <summary>
        /// Appends the folder argument to the role arguments, so Peer(f, "-callaro-coop-check",
        /// "host") launches with "-callaro-coop-check", "host", "-callaro-check-dir", f.
        /// </summary>
        static Process Peer(string folder, params string[] role) => Colony.Launch(role.Concat(new[] { "-callaro-check-dir", folder }).ToArray());

        static void Wait(System.Func<bool> condition, int seconds)
        {
            // Polls every 100 ms for up to seconds * 10 tries, so 60 seconds gives 600 tries, and
            // stops early once the condition holds.
            for (int i = 0; i < seconds * 10 && !condition(); i++) Thread.Sleep(100);
            // Evaluates the condition once more so that a timeout fails the test. Conditions that
            // call Colony.Step advance the game one extra time here.
            Assert.True(condition());
        }

        /// <summary>Starts the check's host in a new folder, waits for its network and lets guests in.</summary>
        static string Host(List<Process> peers)
        {
            string folder = Path.Combine(Colony.Fresh(), "coop");
            Directory.CreateDirectory(folder);
            peers.Add(Peer(folder, "-callaro-coop-check", "host"));
            // The host peer writes host.network once its network is up; guests launched earlier
            // would have nothing to join.
            Wait(() => File.Exists(Path.Combine(folder, "host.network")), 60);
            // host.ready counts as one of the *.ready files that the four-player test waits for.
            File.WriteAllText(Path.Combine(folder, "host.ready"), "ready");
            return folder;
        }

        /// <summary>Joins this process's co-op runtime to the local host and waits for its answer.</summary>
        static string Join(string nickname)
        {
            Colony.Open();
            CoopRuntime.Instance.SetTestNickname(nickname);
            Assert.True(CoopRuntime.Instance.StartLocal(false, 7789));
            // Allows up to 300 rounds of one step plus a 10 ms sleep, about three seconds of
            // waiting at least. The status is returned whether the join succeeded, was refused or
            // timed out, and callers assert on it.
            for (int i = 0; i < 300 && !CoopRuntime.Instance.Status.Contains(Refusal) && !CoopRuntime.Connected; i++) { Colony.Step(); Thread.Sleep(10); }
            return CoopRuntime.Instance.Status;
        }

        [Fact]
        public void FourProcessesPassTheLocalCheckAndAFifthPlayerIsRefused()
        {
            var peers = new List<Process>();
            try
            {
                string folder = Host(peers);
                // Three guests numbered 1 to 3 join, so with the host there are four players.
                foreach (var n in new[] { "1", "2", "3" }) peers.Add(Peer(folder, "-callaro-coop-check", "guest", "-callaro-peer", n));
                // Four ready files mean host.ready plus one file from each of the three guests.
                Wait(() => Directory.GetFiles(folder, "*.ready").Length >= 4, 90);
                // This process joins as a fifth player and must receive the refusal.
                Assert.Contains(Refusal, Join("Fifth"));
                Assert.False(CoopRuntime.Connected);
                // Each peer must exit within 150 seconds with code 0 before its result file is
                // read.
                foreach (var p in peers) { Assert.True(p.WaitForExit(150000)); Assert.Equal(0, p.ExitCode); }
                foreach (var id in new[] { "host", "1", "2", "3" })
                    Assert.StartsWith("PASS", File.ReadAllText(Path.Combine(folder, id + ".result")));
            }
            finally { foreach (var p in peers) if (!p.HasExited) p.Kill(true); }
        }

        [Fact]
        public void AGuestWhoLeavesIsRemovedFromTheOtherGuestsWorld()
        {
            var peers = new List<Process>();
            try
            {
                string folder = Host(peers);
                peers.Add(Peer(folder, "-callaro-coop-check", "guest", "-callaro-peer", "1"));
                Join("Second");
                Assert.True(CoopRuntime.Connected);
                // Guest 1's avatar is looked up as the child "Co-op Check-1" under the runtime's
                // transform.
                System.Func<Transform> avatar = () => CoopRuntime.Instance.transform.Find("Co-op Check-1");
                Wait(() => { Colony.Step(); return avatar() != null; }, 60);
                // peers[0] is the host, so peers[1] is guest 1; killing it simulates that guest
                // leaving.
                peers[1].Kill(true);
                Wait(() => { Colony.Step(); return avatar() == null; }, 10);
            }
            finally { foreach (var p in peers) if (!p.HasExited) p.Kill(true); }
        }

        /// <summary>Moves the local player in short hops, as walking does, so the host takes each pose.</summary>
        static void Walk(PrototypeSession session, Vector3 target)
        {
            // Hops of 0.1 units each, with a step and a 5 ms sleep after each hop, until the
            // player is within 0.6 units of the target.
            while (Vector3.Distance(session.Player.transform.position, target) > .6f)
            {
                session.Player.Teleport(Vector3.MoveTowards(session.Player.transform.position, target, .1f));
                Colony.Step(); Thread.Sleep(5);
            }
        }

        [Fact]
        public void AGuestWhoFallsOffTheIslandCanBuildAgainAfterRespawning()
        {
            var peers = new List<Process>();
            try
            {
                Host(peers);
                Join("Second");
                var session = Object.FindAnyObjectByType<PrototypeSession>();
                Wait(() => { Colony.Step(); return session.IsReady; }, 30);
                Walk(session, new Vector3(-6, 25.6f, -18));
                // The player must first fall below y = 0, then be put back above y = 20, with ten
                // steps per poll.
                Wait(() => { Colony.Step(10); return session.Player.transform.position.y < 0; }, 10);
                Wait(() => { Colony.Step(10); return session.Player.transform.position.y > 20; }, 10);
                // The host takes the respawn once enough time has passed for the jump.
                Colony.Step(); Thread.Sleep(4000);
                // Stands 1.5 units on the negative z side of the ICR position, since Vector3.back
                // is (0, 0, -1).
                Walk(session, session.Construction.IcrPosition + Vector3.back * 1.5f);
                Thread.Sleep(500);
                session.Construction.Queue(new Vector2Int(4, 0), BlueprintKind.Frame);
                // One order appearing shows the queued frame at cell (4, 0) was accepted after the
                // respawn.
                Wait(() => { Colony.Step(); return session.Construction.Orders.Count == 1; }, 10);
            }
            finally { foreach (var p in peers) p.Kill(true); }
        }

        [Fact]
        public void JoiningFromARunningGameAfterALongFrameLeavesOneReplica()
        {
            var peers = new List<Process>();
            try
            {
                Host(peers);
                // A solo session runs first, so joining has to replace it with a replica.
                var solo = Colony.Start();
                CoopRuntime.Instance.SetTestNickname("Second");
                Assert.True(CoopRuntime.Instance.StartLocal(false, 7789));
                // The approval and several snapshots arrive during one long frame.
                Thread.Sleep(1500);
                Colony.Step();
                Assert.True(CoopRuntime.Connected);
                Assert.True(Colony.Replacement(solo).IsReplica);
                Colony.Step(10);
                // After ten more steps exactly one active root object may carry a
                // PrototypeSession; the replaced solo session must not stay active.
                Assert.Single(UnityEngine.SceneManagement.SceneManager.GetActiveScene().GetRootGameObjects(), r => r.activeSelf && r.GetComponent<PrototypeSession>() != null);
            }
            finally { foreach (var p in peers) p.Kill(true); }
        }

        [Fact]
        public void ASecondPlayerWithTheSameNicknameInOtherCaseIsRefused()
        {
            var peers = new List<Process>();
            try
            {
                Host(peers);
                // The nickname differs from the host's only in letter case, and the host must
                // refuse it just as it refuses a full game.
                Assert.Contains(Refusal, Join("CHECK-HOST"));
                Assert.False(CoopRuntime.Connected);
            }
            finally { foreach (var p in peers) p.Kill(true); }
        }
    }
}
