/*
 * Tests AatController against a live MultiroomStandIn on a loopback port. The constructor builds a
 * fresh device and controller for each test, with delays cut to milliseconds. Each test connects
 * through Configure, acts, and then waits with Poll.Until before it asserts. The wait is on
 * something it can observe: the controller's own state, or the exact command text the device
 * logged in Received. Controller and device talk over TCP on other threads, so an assertion made
 * without such a wait could run before the answer arrives.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using EvvoNia.AAT.Core;
using EvvoNia.AAT.Stubs;

namespace EvvoNia.AAT.Tests
{
    public sealed class ControllerTests : IDisposable
    {
        /// <summary>
        /// The constructor passes Enqueue as the controller's log callback, so every message it
        /// logs lands here and tests can look for exact texts.
        /// </summary>
        private readonly ConcurrentQueue<string> _log = new ConcurrentQueue<string>();
        /// <summary>
        /// Port 0 lets the operating system pick a free port, which Connect reads back from
        /// _device.Port.
        /// </summary>
        private readonly MultiroomStandIn _device = new MultiroomStandIn();
        private readonly AatController _controller;

        public ControllerTests()
        {
            // Short delays keep each test fast; tests that must watch a pending retry raise
            // ReconnectDelay or ResetReconnectDelay again before they act.
            _controller = new AatController(_log.Enqueue)
            {
                CommandDelay = TimeSpan.FromMilliseconds(1),
                ReconnectDelay = TimeSpan.FromMilliseconds(200),
                ResetReconnectDelay = TimeSpan.FromMilliseconds(200)
            };
        }

        public void Dispose()
        {
            _controller.Dispose();
            _device.Dispose();
        }

        private void Connect()
        {
            _controller.Configure("127.0.0.1", _device.Port);
            // Waiting until every zone is reported means the first GETALL answer was applied, so
            // later assertions see the device's state and not defaults.
            Poll.Until(() => _controller.ZonesReported == AatController.ZoneCount, "GETALL answered");
        }

        /// <summary>
        /// Received holds each command upper-cased with its arguments joined by single spaces, so
        /// the text must match exactly, for example "BALSET 1 0"; this proves the device got the
        /// command, not that the controller's view changed.
        /// </summary>
        private void Settled(string command) => Poll.Until(() => _device.Received.Contains(command), command);

        [Fact]
        public void ConnectReadsTheDeviceWithGetAll()
        {
            var changed = new ConcurrentBag<int>();
            // The handler is attached before Connect so the zone changes caused by the first
            // GETALL answer are caught.
            _controller.ZoneChanged += changed.Add;
            _device.Zones[1].Input = 3;
            _device.Zones[1].Volume = 50;
            _device.Zones[1].Bass = 9;
            _device.Zones[2].Muted = true;

            Connect();

            Assert.Equal(AatState.Online, _controller.State);
            // The device reports firmware "V2.00" by default; the controller keeps only "2.00".
            Assert.Equal(("PMR", "2.00", true), (_controller.Model, _controller.Firmware, _controller.Powered));
            var zone = _controller.Zone(2);
            // Controller zones are numbered from 1 and the device array from 0, so Zone(2) is
            // Zones[1]; treble 7 and balance 10 are ZoneState defaults, and the zone is on because
            // it is not muted.
            Assert.Equal((3, 50, 9, 7, 10, true), (zone.Input, zone.Volume, zone.Bass, zone.Treble, zone.Balance, zone.IsOn));
            // Zones[2] was muted, so zone 3 counts as off.
            Assert.False(_controller.Zone(3).IsOn);
            Assert.Contains(2, changed);
        }

        [Fact]
        public void ZoneCommandsReachTheDevice()
        {
            _device.Zones[0].Muted = true;
            Connect();

            Assert.True(_controller.ZoneOn(1));
            Settled("BALGET 1");
            // The wait for BALGET 1 shows that the switch-on sequence got at least that far; the
            // four commands that follow ZSTDBYOFF 1 must arrive in this order.
            Assert.Equal(new[] { "ZSTDBYOFF 1", "MUTEOFF 1", "VOLGET 1", "MUTEGET 1" },
                _device.Received.SkipWhile(c => c != "ZSTDBYOFF 1").Take(4));
            Assert.False(_device.Zones[0].Muted);

            Assert.True(_controller.SetInput(1, 4));
            // Input 9 is outside 1..8, so the controller refuses it and SetInput returns false.
            Assert.False(_controller.SetInput(1, 9));
            _controller.SetBass(1, 20);
            _controller.SetBalance(1, -3);
            // Balance -3 reaches the device as BALSET 1 0, so the controller clamps it before
            // sending; waiting only for this last command relies on commands being sent in call
            // order.
            Settled("BALSET 1 0");
            // Bass 20 ends as 14; the device also clamps BASSSET to its 0..14 range.
            Assert.Equal((4, 14, 0), (_device.Zones[0].Input, _device.Zones[0].Bass, _device.Zones[0].Balance));

            Assert.True(_controller.ZoneOff(1));
            Settled("MUTEON 1");
            // Switching a zone off is done by muting it (MUTEON), which is why the zone then reads
            // as off.
            Assert.False(_controller.Zone(1).IsOn);
            _controller.AllZonesOff();
            Poll.Until(() => _device.Zones.All(z => z.Muted), "all zones muted");
            // AllZonesOff mutes all six zones, so no zone counts as on.
            Assert.Equal(0, _controller.ZonesOn);
        }

        [Fact]
        public void VolumeFollowsTheZoneCeiling()
        {
            Connect();
            _controller.SetMaxVolume(2, 50);
            // The ceiling is read back instead of written as a number, so the test holds whatever
            // level the percent mapping gives.
            var ceiling = _controller.MaxLevel(2);

            _controller.SetVolumePercent(2, 150);
            Poll.Until(() => _device.Zones[1].Volume == ceiling, "volume at the ceiling");
            // 150 % is capped at the ceiling, and VolumePercent is measured against that ceiling,
            // so a zone at the ceiling reads 100.
            Assert.Equal(100, _controller.VolumePercent(_controller.Zone(2)));

            // At the ceiling VolumeUp refuses and sends nothing (checked below); VolumeDown sends
            // VOL-, which the device lowers by exactly 1.
            Assert.False(_controller.VolumeUp(2));
            Assert.True(_controller.VolumeDown(2));
            Poll.Until(() => _controller.Zone(2).Volume == ceiling - 1, "VOL- answered");
            Assert.DoesNotContain("VOL+ 2", _device.Received);
        }

        [Fact]
        public void PowerOffMarksEveryZoneOff()
        {
            Connect();
            Assert.True(_controller.PowerOff());
            Poll.Until(() => _controller.Powered == false, "power off answered");
            // The device handles PWROFF by changing only Power and leaves the zones as they were,
            // so zones reading off here comes from the controller marking them off itself.
            Assert.Equal(0, _controller.ZonesOn);
            Assert.False(_device.Power);
        }

        [Fact]
        public void DisallowedCommandsAreDroppedWhileQueriesWork()
        {
            Connect();
            // With the licence gate closed, commands that change the device are refused and
            // logged, but status reads still go out.
            _controller.CommandsAllowed = () => false;

            Assert.False(_controller.ZoneOn(1));
            Assert.False(_controller.PowerOff());
            Assert.Contains("Comando ignorado (licença)", _log);

            _device.Zones[0].Volume = 33;
            // The volume was changed directly on the device, so only a fresh GETALL can bring 33
            // into the controller.
            _controller.RequestStatus();
            Poll.Until(() => _controller.Zone(1).Volume == 33, "status read");
            Assert.True(_device.Power);
            // Neither refused call reached the device: power is still on and no ZSTDBYOFF was
            // received.
            Assert.DoesNotContain(_device.Received, c => c.StartsWith("ZSTDBYOFF"));
        }

        [Fact]
        public void ALostConnectionIsRetried()
        {
            Connect();
            var states = new ConcurrentQueue<(AatState, int)>();
            // Registered after Connect, so only states caused by the reset are recorded.
            _controller.StateChanged += () => states.Enqueue((_controller.State, _controller.RetrySeconds));
            _controller.ResetReconnectDelay = TimeSpan.FromSeconds(30);

            // The unit drops every connection when it restarts.
            _controller.Reset();
            // The device drops every connection on RESET; with the reset delay raised to 30 s, the
            // only short delay left is the 200 ms ReconnectDelay, and the test expects the retry
            // to be reported as 1 second.
            Poll.Until(() => states.Contains((AatState.Disconnected, 1)), "disconnected with a retry");
            Poll.Until(() => _controller.IsOnline, "reconnected");
            Assert.Contains("Reiniciando multiroom...", _log);
        }

        [Fact]
        public void ASilentPeerEndsWithNoAnswer()
        {
            // This listener is started but never accepts or answers. A connect to it still
            // succeeds through the listen backlog, so the only thing that can end the session is
            // the keep-alive getting no reply.
            var silent = new TcpListener(IPAddress.Loopback, 0);
            silent.Start();
            try
            {
                _controller.KeepAlive = TimeSpan.FromMilliseconds(100);
                // A 30 s ReconnectDelay keeps the controller waiting long enough for RetrySeconds
                // to be observed before Stop.
                _controller.ReconnectDelay = TimeSpan.FromSeconds(30);
                _controller.Configure("127.0.0.1", ((IPEndPoint)silent.LocalEndpoint).Port);
                Poll.Until(() => _controller.State == AatState.Disconnected, "keep-alive loss");
                Assert.Equal("no answer", _controller.LastError);

                // Stopped while it waits to retry, it reports no retry any more.
                Poll.Until(() => _controller.RetrySeconds == 30, "waiting to retry");
                _controller.Stop();
                Poll.Until(() => _controller.RetrySeconds == 0, "no retry after stop");
            }
            finally
            {
                // Runs even when a poll fails, so the port is released.
                silent.Stop();
            }
        }

        [Fact]
        public void ResetReconnectsAfterTheDelay()
        {
            Connect();
            var connects = 0;
            _controller.StateChanged += () => { if (_controller.State == AatState.Connecting) connects++; };
            // With ReconnectDelay at 30 s, a reconnect within the poll can only come from the 200
            // ms ResetReconnectDelay set in the constructor.
            _controller.ReconnectDelay = TimeSpan.FromSeconds(30);

            Assert.True(_controller.Reset());
            // connects counts entries into Connecting, which shows that a new connection attempt
            // was made and not just a state that never went offline.
            Poll.Until(() => connects > 0 && _controller.IsOnline, "restarted after reset");
        }

        [Fact]
        public void OldFirmwareIsFlagged()
        {
            _device.Firmware = "V1.10";
            Connect();
            // 1.10 is below 1.13, the minimum named in the driver's English status text: the
            // second numeric groups compare as 10 < 13.
            Assert.True(_controller.FirmwareOutdated);
            Assert.Contains("Versão do firmware antiga: 1.10, necessita atualização!", _log);
        }

        [Fact]
        public void AShortDeviceTimeoutIsLengthenedOnce()
        {
            _device.TcpTimeout = 30;
            Connect();
            // The device starts with a 30 s timeout; the controller raises it to 90, and the
            // device stores that value and reports it in later GETALL answers.
            Settled("TCPTIMEOUT 90");
            _controller.RequestStatus();
            _controller.RequestStatus();
            // Three GETALLs are the one sent on connect plus the two requested; all of them now
            // report 90.
            Poll.Until(() => _device.Received.Count(c => c == "GETALL") >= 3, "three status reads");
            // Exactly one TCPTIMEOUT over those reads shows the timeout is raised once and not on
            // every status read.
            Assert.Single(_device.Received, c => c.StartsWith("TCPTIMEOUT"));
        }
    }
}
