using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace EvvoNia.AAT.Core
{
    /// <summary>
    /// One output of the multiroom, as the driver keeps track of it, confirmed or
    /// corrected by the device's answers.
    /// </summary>
    public sealed class AatZone
    {
        public AatZone(int number)
        {
            Number = number;
        }

        public int Number { get; }

        /// <summary>Whether the zone is in use.</summary>
        public bool IsOn { get; set; }

        /// <summary>Input 1..8, as the device calls them.</summary>
        public int Input { get; set; }

        /// <summary>Device volume level.</summary>
        public int Volume { get; set; }
        public bool Muted { get; set; }
        /// <summary>
        /// The default is the midpoint of the 0..14 range that SetTone clamps bass and treble to;
        /// Treble uses the same default.
        /// </summary>
        public int Bass { get; set; } = 7;
        public int Treble { get; set; } = 7;
        /// <summary>
        /// The default is the midpoint of the 0..20 range that SetBalance clamps to.
        /// </summary>
        public int Balance { get; set; } = 10;

        /// <summary>True once a GETALL answer has been read for this zone.</summary>
        public bool HasStatus { get; set; }

        /// <summary>
        /// All fields are value types, so the copy is independent; callers get a snapshot they can
        /// read outside the controller's lock.
        /// </summary>
        public AatZone Clone() => (AatZone)MemberwiseClone();
    }

    /// <summary>
    /// Drives the AAT multiroom over TCP/ASCII.
    ///
    /// Concurrency model:
    /// - exactly one <see cref="Session"/> exists at a time, and all its I/O happens on its
    ///   own read and write loops;
    /// - shared state is read and mutated only while holding <see cref="_lock"/>;
    /// - zone and state events are raised outside the lock and protected, so an exception
    ///   in a handler does not reach a reading loop;
    /// - only one background run exists per configuration, replaced wholesale by <see cref="Restart"/>.
    /// </summary>
    public sealed class AatController : IDisposable
    {
        /// <summary>The lowest supported firmware.</summary>
        public const string MinFirmware = "1.13";

        /// <summary>Zones on the multiroom.</summary>
        public const int ZoneCount = 6;

        /// <summary>Inputs on the multiroom.</summary>
        public const int InputCount = 8;

        private readonly AatZone[] _zones = new AatZone[ZoneCount];
        /// <summary>
        /// Each zone's volume ceiling in percent starts at 100, meaning no limit, until
        /// SetMaxVolume lowers it.
        /// </summary>
        private readonly int[] _maxPercent = new int[ZoneCount];
        private readonly object _lock = new object();
        private readonly Action<string> _log;

        private CancellationTokenSource _runCts;
        private Session _session;
        private AatState _state;
        private string _host = string.Empty;
        private int _port = 5000;
        private bool _disposed;
        private bool _triedTimeout;
        /// <summary>
        /// This holds the device's last reported TCPTIMEOUT in seconds; 0 means it was not
        /// reported.
        /// </summary>
        private int _deviceTimeout;

        public AatController(Action<string> log)
        {
            _log = log;
            for (var i = 0; i < ZoneCount; i++)
            {
                _zones[i] = new AatZone(i + 1);
                _maxPercent[i] = 100;
            }
        }

        /// <summary>Pause after each command written to the device.</summary>
        public TimeSpan CommandDelay { get; set; } = TimeSpan.FromMilliseconds(250);

        /// <summary>
        /// Interval at which a "GETALL" is sent to test the connection; after more than two
        /// intervals without any answer the connection is dropped.
        /// </summary>
        public TimeSpan KeepAlive { get; set; } = TimeSpan.FromSeconds(60);

        /// <summary>Pause before respawning after a lost or failed connection.</summary>
        public TimeSpan ReconnectDelay { get; set; } = TimeSpan.FromSeconds(5);

        /// <summary>How long the driver waits for the control socket to open.</summary>
        public TimeSpan ConnectTimeout { get; set; } = TimeSpan.FromSeconds(5);

        /// <summary>Time after "RESET" before the connection is restarted.</summary>
        public TimeSpan ResetReconnectDelay { get; set; } = TimeSpan.FromSeconds(5);

        /// <summary>
        /// Consulted before every user-driven change; when it returns false the command is
        /// dropped and logged, while queries keep working.
        /// </summary>
        public Func<bool> CommandsAllowed { get; set; } = () => true;

        /// <summary>Whether percent is mapped to the device level logarithmically.</summary>
        public bool Logarithmic { get; set; } = true;

        /// <summary>The reason of the last failed or lost connection, empty while connected.</summary>
        public string LastError { get; private set; } = string.Empty;

        /// <summary>
        /// Observer for reception and dispatch diagnostics, kept off the log. Receives
        /// "RX [body]" for each received message and "TX frame" for each sent one.
        /// </summary>
        public Action<string> Trace { get; set; }

        /// <summary>Raised from a background thread whenever the connection state changes.</summary>
        public event Action StateChanged;

        /// <summary>Raised from a background thread after a zone's state has changed.</summary>
        public event Action<int> ZoneChanged;

        /// <summary>Raised from a background thread after the device itself changed state
        /// (power, model, firmware or the zone count).</summary>
        public event Action DeviceChanged;

        public AatState State
        {
            get { lock (_lock) { return _state; } }
        }

        public bool IsOnline => State == AatState.Online;

        public string Host { get { lock (_lock) { return _host; } } }
        public int Port { get { lock (_lock) { return _port; } } }

        /// <summary>Seconds until the next connection attempt, or 0 outside the waiting state.</summary>
        public int RetrySeconds { get; private set; }

        /// <summary>Empty until the first GETALL is answered.</summary>
        public string Model { get; private set; } = string.Empty;

        /// <summary>Empty until the first GETALL is answered.</summary>
        public string Firmware { get; private set; } = string.Empty;

        /// <summary>Whether the firmware is known to be below the supported floor.</summary>
        public bool FirmwareOutdated
            => !string.IsNullOrEmpty(Firmware) && !AatProtocol.FirmwareAtLeast(Firmware, MinFirmware);

        /// <summary>Null until the power state is known, then whether the unit is on.</summary>
        public bool? Powered { get; private set; }

        /// <summary>Zone count reported by the device in its last GETALL, 0 before the first one.</summary>
        public int ZonesReported { get; private set; }

        /// <summary>Messages received and parsed on the current connection.</summary>
        public int Received { get; private set; }

        public AatZone Zone(int number)
        {
            lock (_lock)
            {
                // This returns null for a number outside 1..ZoneCount. Callers that loop over
                // 1..ZoneCount can dereference the result directly.
                return Valid(number) ? _zones[number - 1].Clone() : null;
            }
        }

        public int ZonesOn
        {
            get { lock (_lock) { return _zones.Count(z => z.IsOn); } }
        }

        /// <summary>Sets the configured ceiling of a zone's volume dial; clamped to 10..100 %.</summary>
        public void SetMaxVolume(int zone, int percent)
        {
            if (!Valid(zone))
                return;
            // The value is clamped, so 5 becomes 10 and 150 becomes 100.
            lock (_lock)
                _maxPercent[zone - 1] = Math.Max(10, Math.Min(100, percent));
        }

        /// <summary>The device level the ceiling percent maps to; 87 for an unknown zone.</summary>
        public int MaxLevel(int zone)
        {
            lock (_lock)
                return Valid(zone) ? VolumeMath.MaxDeviceLevel(_maxPercent[zone - 1], Logarithmic) : AatProtocol.VolumeMax;
        }

        /// <summary>A zone's level as a percentage of its configured ceiling.</summary>
        public int VolumePercent(AatZone zone)
            => zone == null ? 0 : VolumeMath.ToPercent(Math.Min(zone.Volume, MaxLevel(zone.Number)), MaxLevel(zone.Number), Logarithmic);

        private static bool Valid(int zone) => zone >= 1 && zone <= ZoneCount;

        /// <summary>
        /// Points the driver at a host. A changed value stops the current background
        /// work and respawns it.
        /// </summary>
        public void Configure(string host, int port)
        {
            // Null becomes empty and surrounding spaces are trimmed, so " host " and "host"
            // compare equal below.
            host = host ?? string.Empty;
            host = host.Trim();

            lock (_lock)
            {
                if (_disposed)
                    return;
                // The same host and port with a live run is a no-op. After Stop, _runCts is null,
                // so the same values start a new run.
                if (host == _host && port == _port && _runCts != null)
                    return;

                _host = host;
                _port = port;
            }

            // This is called after the lock is released, because Restart raises StateChanged, and
            // events must be raised outside the lock.
            Restart();
        }

        /// <summary>Re-evaluates the configuration and reconnects.</summary>
        public void Restart()
        {
            CancellationTokenSource cts;

            lock (_lock)
            {
                if (_disposed)
                    return;

                // Cancelling the previous run's token before creating a new one keeps at most one
                // RunAsync loop active.
                StopLocked();

                // A blank host leaves no run and no token, so a later Configure always reaches
                // Restart again.
                if (string.IsNullOrWhiteSpace(_host))
                {
                    _state = AatState.NotConfigured;
                    cts = null;
                }
                else
                {
                    cts = new CancellationTokenSource();
                    _runCts = cts;
                }
            }

            RaiseState();

            // The loop runs until this source is cancelled by a later StopLocked.
            if (cts != null)
                Task.Run(() => RunAsync(cts.Token));
        }

        /// <summary>Stops background work and drops the connection. The next <see cref="Configure"/> restarts it.</summary>
        public void Stop()
        {
            lock (_lock)
            {
                StopLocked();
                _state = AatState.NotConfigured;
            }

            RaiseState();
        }

        /// <summary>Caller must hold <see cref="_lock"/>.</summary>
        private void StopLocked()
        {
            _runCts?.Cancel();
            _runCts = null;
            _session?.Close();
            _session = null;
        }

        private async Task RunAsync(CancellationToken ct)
        {
            while (!ct.IsCancellationRequested)
            {
                string host;
                int port;

                lock (_lock)
                {
                    // Checked again under the lock, so the NotConfigured set by a Stop that ran
                    // since the loop's check is not overwritten with Connecting.
                    if (ct.IsCancellationRequested)
                        break;
                    host = _host;
                    port = _port;
                    _state = AatState.Connecting;
                }

                RetrySeconds = 0;
                RaiseState();

                Session session = null;
                try
                {
                    session = await Session.OpenAsync(this, host, port, ConnectTimeout, ct).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    // A cancelled connect exits quietly. Whoever cancelled owns the state and
                    // LastError.
                    if (ct.IsCancellationRequested)
                        break;

                    LastError = ex.Message;
                    Log($"Falha ao conectar em {host}:{port}: {ex.Message}");
                }

                if (session != null)
                {
                    lock (_lock)
                    {
                        // Cancellation is checked under the same lock that publishes the session.
                        // A Stop or Restart that ran during the connect therefore cannot be
                        // followed by a stale session going live.
                        if (ct.IsCancellationRequested)
                        {
                            session.Close();
                            break;
                        }

                        _session = session;
                        _state = AatState.Online;
                        // The longer TCPTIMEOUT is requested at most once per connection.
                        _triedTimeout = false;
                    }

                    LastError = string.Empty;
                    Received = 0;

                    Log($"Conectado ao multiroom {host}:{port}");
                    RaiseState();

                    // A complete status query is the cheapest way to learn what the
                    // zones are actually doing.
                    session.Start();
                    // _session is already published, so this GETALL goes through Send to the new
                    // session's queue.
                    RequestStatus();

                    // This completes only when the session closes, and yields the first close
                    // reason.
                    var lostReason = await session.RunKeepAliveAsync(KeepAlive, ct).ConfigureAwait(false);

                    lock (_lock)
                    {
                        // Only this session is cleared, never one published by someone else.
                        if (ReferenceEquals(_session, session))
                            _session = null;
                    }

                    session.Close();

                    // A cancelled run leaves the state to the canceller; Stop sets NotConfigured.
                    if (ct.IsCancellationRequested)
                        return;

                    LastError = lostReason;
                    Log($"Conexão com o multiroom encerrada: {lostReason}");
                }

                lock (_lock)
                {
                    // Checked under the lock, so the NotConfigured set by a concurrent Stop is not
                    // overwritten with Disconnected.
                    if (ct.IsCancellationRequested)
                        break;
                    _state = AatState.Disconnected;
                }

                // The value is rounded up, so 5 s gives 5 and 2.5 s gives 3.
                RetrySeconds = (int)Math.Ceiling(ReconnectDelay.TotalSeconds);
                RaiseState();

                try
                {
                    await Task.Delay(ReconnectDelay, ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }

            // A cancelled run retries no more, so it reports no wait.
            RetrySeconds = 0;
        }

        // ---------- commands ----------

        /// <summary>Queues a framed command on the live session; false when there is none.</summary>
        private bool Send(string command)
        {
            Session session;
            // The session is read under the lock but used outside it. True means "queued", not
            // "written". A frame still queued when the session closes is never sent.
            lock (_lock)
                session = _session;

            if (session == null)
            {
                Log($"Sem conexão com o multiroom: comando '{command}' não enviado.");
                return false;
            }

            session.Enqueue(AatProtocol.Frame(command));
            return true;
        }

        private bool Allowed()
        {
            // A null delegate counts as allowed.
            if (CommandsAllowed == null || CommandsAllowed())
                return true;
            Log("Comando ignorado (licença)");
            return false;
        }

        // ---------- device ----------

        public void RequestStatus() => Send("GETALL");

        public bool PowerOn() { if (!Allowed()) return false; return Send("PWRON"); }
        public bool PowerOff() { if (!Allowed()) return false; return Send("PWROFF"); }

        /// <summary>
        /// Restarts the unit; after <see cref="ResetReconnectDelay"/> the connection is
        /// restarted, unless the background run was replaced meanwhile.
        /// </summary>
        public bool Reset()
        {
            if (!Allowed()) return false;
            if (!Send("RESET")) return false;

            CancellationTokenSource cts;
            lock (_lock)
                cts = _runCts;

            // The continuation captured the run active when RESET was sent. If Stop or Restart
            // replaced it during the delay, the restart is skipped. After Dispose, Restart returns
            // at once.
            Task.Delay(ResetReconnectDelay).ContinueWith(_ =>
            {
                lock (_lock)
                {
                    if (!ReferenceEquals(_runCts, cts) || cts == null)
                        return;
                }
                Restart();
            });
            return true;
        }

        // ---------- power and input ----------

        /// <summary>
        /// Powers the unit when it is known to be off, takes the zone out of standby,
        /// unmutes it and reads its audio settings back.
        /// </summary>
        public bool ZoneOn(int zone)
        {
            if (!Valid(zone) || !Allowed())
                return false;

            // Only a known "off" sends PWRON. While the power state is unknown (null), nothing is
            // sent.
            if (Powered == false)
                Send("PWRON");

            // The local state is changed before sending. ZoneChanged fires even with no session.
            // Device replies correct the state afterwards.
            Update(zone, z =>
            {
                z.IsOn = true;
                z.Muted = false;
            });

            Send($"ZSTDBYOFF {zone}");
            // The result reflects the MUTEOFF frame only; the other sends are not checked.
            var sent = Send($"MUTEOFF {zone}");
            // These queries are queued after ZSTDBYOFF and MUTEOFF, so their answers reflect the
            // new state.
            ReadAudio(zone);
            return sent;
        }

        /// <summary>Marks a zone off and mutes it.</summary>
        public bool ZoneOff(int zone)
        {
            if (!Valid(zone) || !Allowed())
                return false;

            Update(zone, z => z.IsOn = false);
            // A zone is turned off by muting it. HandleGetAll relies on the same rule when it
            // first derives IsOn from Muted.
            return Send($"MUTEON {zone}");
        }

        public void AllZonesOff()
        {
            for (var zone = 1; zone <= ZoneCount; zone++)
            {
                // Zone never returns null for 1..ZoneCount.
                if (Zone(zone).IsOn)
                    ZoneOff(zone);
            }
        }

        public bool SetInput(int zone, int input)
        {
            if (!Valid(zone) || input < 1 || input > InputCount || !Allowed())
                return false;

            // The snapshot is taken before ZoneOn, so state.Input is the input the zone had before
            // this call.
            var state = Zone(zone);
            if (!state.IsOn)
                ZoneOn(zone);

            Update(zone, z => z.Input = input);
            // When the input already matches, nothing is sent and the result is true, even with no
            // session.
            return state.Input == input || Send($"INPSET {zone} {input}");
        }

        public bool SetMute(int zone, bool muted)
        {
            if (!Valid(zone) || !Allowed())
                return false;

            Update(zone, z => z.Muted = muted);
            return Send($"{(muted ? "MUTEON" : "MUTEOFF")} {zone}");
        }

        /// <summary>
        /// Absolute level, clamped to the zone's ceiling. A muted zone is unmuted first.
        /// </summary>
        public bool SetVolumePercent(int zone, double percent)
        {
            if (!Valid(zone) || !Allowed())
                return false;

            var max = MaxLevel(zone);
            // Clamped between 0 and the zone's ceiling level.
            var level = Math.Max(0, Math.Min(max, VolumeMath.ToDevice(percent, max, Logarithmic)));
            // MUTEOFF is queued ahead of VOLSET, and the send queue keeps that order.
            UnmuteIfNeeded(zone);
            Update(zone, z => z.Volume = level);
            return Send($"VOLSET {zone} {level}");
        }

        /// <summary>
        /// One relative volume step per press, sent only while the level is within
        /// 0 and the zone's ceiling.
        /// </summary>
        public bool VolumeUp(int zone) => PulseVolume(zone, true);
        public bool VolumeDown(int zone) => PulseVolume(zone, false);

        private bool PulseVolume(int zone, bool up)
        {
            if (!Valid(zone) || !Allowed())
                return false;

            // The bound check below uses the last known level. A zone already at its ceiling sends
            // no VOL+ and returns false, but it is still unmuted.
            var state = Zone(zone);
            UnmuteIfNeeded(zone);

            // The local volume is not stepped here. The device's VOL reply updates it through
            // Handle.
            if (up)
                return state.Volume < MaxLevel(zone) && Send($"VOL+ {zone}");

            return state.Volume > 0 && Send($"VOL- {zone}");
        }

        public bool SetBass(int zone, int level) => SetTone(zone, level, "BASSSET", (z, v) => z.Bass = v);
        public bool SetTreble(int zone, int level) => SetTone(zone, level, "TREBLESET", (z, v) => z.Treble = v);

        private bool SetTone(int zone, int level, string command, Action<AatZone, int> apply)
        {
            if (!Valid(zone) || !Allowed())
                return false;

            // Clamped to 0..14, so 20 becomes 14 and -3 becomes 0.
            level = Math.Max(0, Math.Min(AatProtocol.ToneMax, level));
            Update(zone, z => apply(z, level));
            return Send($"{command} {zone} {level}");
        }

        public bool SetBalance(int zone, int level)
        {
            if (!Valid(zone) || !Allowed())
                return false;

            // Clamped to 0..20.
            level = Math.Max(0, Math.Min(AatProtocol.BalanceMax, level));
            Update(zone, z => z.Balance = level);
            return Send($"BALSET {zone} {level}");
        }

        private void UnmuteIfNeeded(int zone)
        {
            if (!Zone(zone).Muted)
                return;

            Update(zone, z => z.Muted = false);
            Send($"MUTEOFF {zone}");
        }

        /// <summary>Queries a zone's volume, mute, bass, treble and balance.</summary>
        private void ReadAudio(int zone)
        {
            Send($"VOLGET {zone}");
            Send($"MUTEGET {zone}");
            Send($"BASSGET {zone}");
            Send($"TREBLEGET {zone}");
            Send($"BALGET {zone}");
        }

        // ---------- receiving ----------

        internal void HandleRaw(string body)
        {
            var message = AatProtocol.Parse(body);
            if (message == null)
            {
                Log($"Mensagem fora do formato esperado, ignorada: {body}");
                return;
            }

            // Only parsed messages are counted. This runs on the session's read loop only.
            Received++;

            // Handler errors are logged and swallowed so the read loop keeps reading.
            try
            {
                Handle(message);
            }
            catch (Exception ex)
            {
                Log($"Erro ao tratar {message.Key}: {ex.Message}");
            }
        }

        private void Handle(AatMessage msg)
        {
            var (zone, rest) = AatProtocol.SplitZone(msg.Data);

            switch (msg.Key)
            {
                case "GETALL":
                    HandleGetAll(msg.Data);
                    return;

                case "PWRGET":
                    SetPowered(AatProtocol.IsOn(msg.Data));
                    return;
                case "PWRON":
                    SetPowered(true);
                    return;
                case "PWROFF":
                    SetPowered(false);
                    return;

                // A MUTETOG reply carries the resulting state, so it is read like MUTEGET.
                case "MUTEGET":
                case "MUTETOG":
                    if (Valid(zone)) Update(zone, z => z.Muted = AatProtocol.IsOn(rest));
                    return;
                case "MUTEON":
                    if (Valid(zone)) Update(zone, z => z.Muted = true);
                    return;
                case "MUTEOFF":
                    if (Valid(zone)) Update(zone, z => z.Muted = false);
                    return;

                case "VOLGET":
                case "VOLSET":
                case "VOL":
                    // ApplyVolume drops levels outside 0 and the zone's ceiling.
                    if (Valid(zone) && AatProtocol.TryInt(rest, out var volume))
                        ApplyVolume(zone, volume);
                    return;

                case "INPGET":
                case "INPSET":
                    if (Valid(zone) && AatProtocol.TryInt(rest, out var input))
                        Update(zone, z => z.Input = input);
                    return;

                case "BASSGET":
                case "BASSSET":
                case "BASS":
                    if (Valid(zone) && AatProtocol.TryInt(rest, out var bass))
                        Update(zone, z => z.Bass = bass);
                    return;
                case "TREBLE":
                case "TREBLEGET":
                case "TREBLESET":
                    if (Valid(zone) && AatProtocol.TryInt(rest, out var treble))
                        Update(zone, z => z.Treble = treble);
                    return;
                case "BALGET":
                case "BALSET":
                // RIGHT and LEFT replies carry the resulting balance level.
                case "RIGHT":
                case "LEFT":
                    if (Valid(zone) && AatProtocol.TryInt(rest, out var balance))
                        Update(zone, z => z.Balance = balance);
                    return;

                case "RESET":
                    Log("Reiniciando multiroom...");
                    return;

                case "ZSTDBYGET":
                case "ZSTDBYOFF":
                case "ZSTDBYTOG":
                case "ZSTDBYON":
                    // Standby replies are only logged; they never change IsOn.
                    if (Valid(zone) && AatProtocol.IsOn(rest))
                        Log($"Zona {zone} em standby.");
                    return;
            }
        }

        private void HandleGetAll(string data)
        {
            var all = AatProtocol.ParseGetAll(data);
            if (all == null)
            {
                Log($"GETALL fora do formato: {data}");
                return;
            }

            // Computed before Model and Firmware are overwritten below.
            var identified = all.Model != Model || all.Firmware != Firmware;

            // The outdated-firmware warning is logged only when the firmware differs from the last
            // one seen. The keep-alive GETALL repeats every interval and does not log it again.
            if (all.Firmware != Firmware &&
                !AatProtocol.FirmwareAtLeast(all.Firmware, MinFirmware))
                Log($"Versão do firmware antiga: {all.Firmware}, necessita atualização!");

            Model = all.Model;
            Firmware = all.Firmware;
            if (identified)
                DeviceChanged?.Invoke();

            // This runs before the power check, so the TCPTIMEOUT request is made even while the
            // unit is off.
            ApplyDeviceTimeout(all.TcpTimeout);

            SetPowered(all.PowerOn);

            // An unpowered unit's zone readings are skipped; SetPowered(false) has already marked
            // every zone off.
            if (!all.PowerOn)
                return;

            // Capped at ZoneCount. A report with no zones leaves ZonesReported unchanged.
            var count = Math.Min(ZoneCount, all.Zones.Count);
            if (count > 0 && count != ZonesReported)
            {
                ZonesReported = count;
                DeviceChanged?.Invoke();
            }

            foreach (var status in all.Zones.Where(z => Valid(z.Zone)))
            {
                Update(status.Zone, z =>
                {
                    // Only the first reading derives IsOn: an unmuted zone counts as on. After
                    // that, IsOn follows commands and power changes.
                    if (!z.HasStatus)
                        z.IsOn = !status.Muted;
                    z.HasStatus = true;
                    z.Input = status.Input;
                    z.Muted = status.Muted;
                    z.Bass = status.Bass;
                    z.Treble = status.Treble;
                    z.Balance = status.Balance;
                });
                // Routed through ApplyVolume so an out-of-range level is dropped.
                ApplyVolume(status.Zone, status.Volume);
            }
        }

        private void ApplyVolume(int zone, int level)
        {
            // A level above the configured ceiling is ignored, and the previous level is kept.
            if (level < 0 || level > MaxLevel(zone))
                return;
            Update(zone, z => z.Volume = level);
        }

        /// <summary>
        /// When the device reports a TCP timeout that is not longer than the keep-alive
        /// interval, asks once per connection for a longer one, on supported firmware only.
        /// </summary>
        private void ApplyDeviceTimeout(int timeout)
        {
            _deviceTimeout = timeout;

            // With KeepAlive at 60 s, a device timeout of 30 sends "TCPTIMEOUT 90", and a timeout
            // of 120 sends nothing.
            var keepAliveSeconds = (int)Math.Ceiling(KeepAlive.TotalSeconds);
            if (_deviceTimeout > 0 && _deviceTimeout <= keepAliveSeconds && !_triedTimeout && AatProtocol.FirmwareAtLeast(Firmware, MinFirmware))
            {
                _triedTimeout = true;
                Send($"TCPTIMEOUT {(keepAliveSeconds + 30).ToString(CultureInfo.InvariantCulture)}");
            }
        }

        private void SetPowered(bool on)
        {
            // The first report always passes this check, because Powered starts null.
            if (Powered == on)
                return;

            Powered = on;
            Log(on ? "Multiroom ligado." : "Multiroom desligado.");

            // An unpowered unit has every zone off.
            if (!on)
            {
                // Zones are marked off before DeviceChanged fires.
                for (var zone = 1; zone <= ZoneCount; zone++)
                    Update(zone, z => z.IsOn = false);
            }

            // Unlike ZoneChanged, this is not wrapped here. A handler exception reaches
            // HandleRaw's catch and ends handling of the current message.
            DeviceChanged?.Invoke();
        }

        private void Update(int zone, Action<AatZone> change)
        {
            bool changed;

            lock (_lock)
            {
                var current = _zones[zone - 1];
                // The snapshot exists only for the comparison below. HasStatus is not compared, so
                // setting it alone raises no event.
                var before = current.Clone();
                change(current);

                changed = before.IsOn != current.IsOn
                    || before.Input != current.Input
                    || before.Volume != current.Volume
                    || before.Muted != current.Muted
                    || before.Bass != current.Bass
                    || before.Treble != current.Treble
                    || before.Balance != current.Balance;
            }

            // Raised outside the lock.
            if (changed)
            {
                try
                {
                    ZoneChanged?.Invoke(zone);
                }
                catch (Exception ex)
                {
                    Log($"ZoneChanged: {ex.Message}");
                }
            }
        }

        private void RaiseState()
        {
            try
            {
                StateChanged?.Invoke();
            }
            catch (Exception ex)
            {
                Log($"StateChanged: {ex.Message}");
            }
        }

        internal void Log(string message) => _log?.Invoke(message);

        public void Dispose()
        {
            lock (_lock)
            {
                if (_disposed)
                    return;
                _disposed = true;
                StopLocked();
            }
        }

        // ---------- one TCP connection and its read/write loops ----------

        private sealed class Session
        {
            private readonly AatController _owner;
            private readonly TcpClient _tcp;
            private readonly NetworkStream _stream;

            private readonly ConcurrentQueue<string> _queue = new ConcurrentQueue<string>();
            /// <summary>
            /// Each Enqueue releases once, so the semaphore count matches the number of queued
            /// frames.
            /// </summary>
            private readonly SemaphoreSlim _signal = new SemaphoreSlim(0);
            private readonly CancellationTokenSource _cts = new CancellationTokenSource();
            /// <summary>
            /// Continuations run asynchronously, so the thread calling Close, such as the read
            /// loop, does not run RunKeepAliveAsync's tail inline.
            /// </summary>
            private readonly TaskCompletionSource<string> _closed = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);

            /// <summary>
            /// Keep-alive ticks since the last received body; the read loop resets it to 0.
            /// </summary>
            private int _missed;

            private Session(AatController owner, TcpClient tcp)
            {
                _owner = owner;
                _tcp = tcp;
                _stream = tcp.GetStream();
            }

            public static async Task<Session> OpenAsync(AatController owner, string host, int port, TimeSpan timeout, CancellationToken ct)
            {
                // NoDelay sends the short command frames at once instead of holding them for
                // batching.
                var tcp = new TcpClient { NoDelay = true };

                try
                {
                    using (var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct))
                    {
                        timeoutCts.CancelAfter(timeout);
                        // ConnectAsync here takes no token, so closing the client is what aborts a
                        // pending connect.
                        using (timeoutCts.Token.Register(() => tcp.Close()))
                        {
                            try
                            {
                                // Only the timeout firing, without outer cancellation, becomes a
                                // TimeoutException. Outer cancellation rethrows the original
                                // exception.
                                await tcp.ConnectAsync(host, port).ConfigureAwait(false);
                            }
                            catch (Exception) when (timeoutCts.IsCancellationRequested && !ct.IsCancellationRequested)
                            {
                                throw new TimeoutException("timeout");
                            }
                        }
                    }

                    // A run cancelled right after the connect throws here, so the catch below
                    // closes the socket.
                    ct.ThrowIfCancellationRequested();

                    try
                    {
                        tcp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);
                    }
                    catch
                    {
                        // Keep-alive is only a second line of defense; the GETALL path is the real test.
                    }

                    return new Session(owner, tcp);
                }
                catch
                {
                    // The socket is closed on every failure; only a returned Session owns it.
                    tcp.Close();
                    throw;
                }
            }

            public void Start()
            {
                Task.Run(ReadLoopAsync);
                Task.Run(SendLoopAsync);
            }

            public void Enqueue(string frame)
            {
                _queue.Enqueue(frame);
                _signal.Release();
            }

            /// <summary>
            /// Sends a GETALL every interval and closes the session once more than two
            /// intervals have passed without any received message.
            /// </summary>
            public async Task<string> RunKeepAliveAsync(TimeSpan interval, CancellationToken ct)
            {
                // Cancelling the run closes the session, which completes _closed and ends this
                // loop.
                using (ct.Register(() => Close()))
                {
                    while (true)
                    {
                        // With a 60 s interval, GETALL goes out at 60 s and 120 s. At 180 s
                        // without any message _missed reaches 3 and the session closes.
                        var delay = Task.Delay(interval);
                        var finished = await Task.WhenAny(_closed.Task, delay).ConfigureAwait(false);

                        if (finished == _closed.Task)
                            return _closed.Task.Result;

                        if (Interlocked.Increment(ref _missed) > 2)
                        {
                            Close("no answer");
                            return _closed.Task.Result;
                        }

                        Enqueue(AatProtocol.Frame("GETALL"));
                    }
                }
            }

            private async Task SendLoopAsync()
            {
                try
                {
                    while (!_cts.IsCancellationRequested)
                    {
                        // Close cancels _cts, which ends this wait with OperationCanceledException
                        // and a quiet exit.
                        await _signal.WaitAsync(_cts.Token).ConfigureAwait(false);

                        if (!_queue.TryDequeue(out var frame))
                            continue;

                        _owner.Trace?.Invoke($"TX {frame}");

                        // Characters outside ASCII are replaced when encoded.
                        var bytes = Encoding.ASCII.GetBytes(frame);
                        await _stream.WriteAsync(bytes, 0, bytes.Length, _cts.Token).ConfigureAwait(false);
                        // After each write the loop pauses for CommandDelay. With 250 ms, the five
                        // queries of ReadAudio take at least 1.25 s to go out.
                        await _stream.FlushAsync(_cts.Token).ConfigureAwait(false);

                        // Outgoing commands are paced.
                        await Task.Delay(_owner.CommandDelay, _cts.Token).ConfigureAwait(false);
                    }
                }
                catch (OperationCanceledException)
                {
                }
                catch (Exception ex)
                {
                    // A write failure closes the session, and its reason becomes the keep-alive
                    // result.
                    Close($"write failed: {ex.Message}");
                }
            }

            private async Task ReadLoopAsync()
            {
                var buffer = new byte[4096];
                var pending = new StringBuilder();
                // This is the reason used when a read returns 0, meaning the peer closed the
                // connection.
                var reason = "closed by the multiroom";

                try
                {
                    while (!_cts.IsCancellationRequested)
                    {
                        var read = await _stream.ReadAsync(buffer, 0, buffer.Length, _cts.Token).ConfigureAwait(false);
                        if (read <= 0)
                            break;

                        // pending persists across reads, so text left in it is joined with the
                        // next chunk.
                        pending.Append(Encoding.ASCII.GetString(buffer, 0, read));

                        foreach (var body in AatProtocol.Extract(pending))
                        {
                            // Any body counts as a sign of life, parsed or not.
                            Interlocked.Exchange(ref _missed, 0);
                            _owner.Trace?.Invoke($"RX [{body}]");
                            _owner.HandleRaw(body);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A read aborted by Close reports "closed" rather than the exception text.
                    reason = _cts.IsCancellationRequested ? "closed" : ex.Message;
                }

                Close(reason);
            }

            public void Close(string reason = "closed")
            {
                // The first Close wins, and its reason is the one RunKeepAliveAsync returns. Later
                // calls do nothing.
                if (!_closed.TrySetResult(reason))
                    return;

                _cts.Cancel();
                try
                {
                    _tcp.Close();
                }
                catch
                {
                }
            }
        }
    }
}
