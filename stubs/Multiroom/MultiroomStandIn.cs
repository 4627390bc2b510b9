// Stand-in for the AAT Multiroom PMR device, which these machines lack: a TCP server on
// 127.0.0.1 that keeps a unit's state (power, firmware, TCP timeout, six zones) and answers
// the driver's commands from it. Run alone: dotnet run --project stubs/Multiroom -- <port> [firmware]
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace EvvoNia.AAT.Stubs
{
    /// <summary>One output of the stand-in unit.</summary>
    public sealed class ZoneState
    {
        public int Input = 1;
        public int Volume = 20;
        public int Bass = 7;
        public int Treble = 7;
        public int Balance = 10;
        public bool Muted;
        public bool Standby;
    }

    /// <summary>
    /// Serves several clients at once. Each command is applied to the state and answered as
    /// "R001 ..."; a change is announced to the other clients as "N001 ...".
    /// </summary>
    public sealed class MultiroomStandIn : IDisposable
    {
        /// <summary>Range of each zone level, by the stem of the commands that set it.</summary>
        private static readonly Dictionary<string, (int Min, int Max)> Ranges = new Dictionary<string, (int, int)>
        {
            ["INP"] = (1, 8), ["VOL"] = (0, 87), ["BASS"] = (0, 14), ["TREBLE"] = (0, 14), ["BAL"] = (0, 20)
        };

        private readonly TcpListener _listener;
        private readonly List<TcpClient> _clients = new List<TcpClient>();

        public MultiroomStandIn(int port = 0, string firmware = "V2.00")
        {
            Firmware = firmware;
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            Task.Run(AcceptLoopAsync);
        }

        public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;
        public string Firmware { get; set; }
        public bool Power { get; set; } = true;
        public int TcpTimeout { get; set; } = 120;
        public ZoneState[] Zones { get; } = Enumerable.Range(0, 6).Select(_ => new ZoneState()).ToArray();

        /// <summary>Every command received, as "VOLSET 2 40", in order.</summary>
        public ConcurrentQueue<string> Received { get; } = new ConcurrentQueue<string>();

        public static void Main(string[] args)
        {
            var standIn = new MultiroomStandIn(args.Length > 0 ? int.Parse(args[0]) : 0,
                args.Length > 1 ? args[1] : "V2.00");
            Console.WriteLine("Multiroom stand-in on 127.0.0.1:" + standIn.Port);
            Thread.Sleep(Timeout.Infinite);
        }

        private async Task AcceptLoopAsync()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = await _listener.AcceptTcpClientAsync();
                }
                catch (Exception)
                {
                    return;
                }

                lock (_clients)
                    _clients.Add(client);
                _ = Task.Run(() => ServeAsync(client));
            }
        }

        private async Task ServeAsync(TcpClient client)
        {
            var buffer = new byte[1024];
            var pending = new StringBuilder();
            try
            {
                int read;
                while ((read = await client.GetStream().ReadAsync(buffer, 0, buffer.Length)) > 0)
                {
                    pending.Append(Encoding.ASCII.GetString(buffer, 0, read));
                    int close;
                    while ((close = pending.ToString().IndexOf(']')) >= 0)
                    {
                        var frame = pending.ToString(0, close);
                        pending.Remove(0, close + 1);
                        var open = frame.LastIndexOf('[');
                        var words = frame.Substring(open + 1).Split(' ', StringSplitOptions.RemoveEmptyEntries);
                        if (open >= 0 && words.Length > 1 && words[0] == "T001")
                            Execute(client, words[1].ToUpperInvariant(), words.Skip(2).ToArray());
                    }
                }
            }
            catch (Exception)
            {
            }

            Drop(client);
        }

        private void Execute(TcpClient client, string command, string[] args)
        {
            Received.Enqueue(string.Join(" ", new[] { command }.Concat(args)));
            string answer;
            bool changed;
            lock (Zones)
                answer = Apply(command, args, out changed);
            if (answer == null)
                return;

            Send(client, "R001 " + answer);
            if (changed)
            {
                lock (_clients)
                    foreach (var other in _clients.Where(c => c != client).ToList())
                        Send(other, "N001 " + answer);
            }

            // The unit restarts: every connection drops.
            if (command == "RESET")
            {
                lock (_clients)
                    foreach (var c in _clients.ToList())
                        Drop(c);
            }
        }

        /// <summary>Applies one command to the state; returns the answer's body, or null.</summary>
        private string Apply(string command, string[] args, out bool changed)
        {
            changed = !command.EndsWith("GET") && command != "GETALL";
            var number = args.Length > 0 && int.TryParse(args[0], out var n) ? n : 0;
            var value = args.Length > 1 && int.TryParse(args[1], out var v) ? v : 0;
            switch (command)
            {
                case "GETALL":
                    return "GETALL PMR " + Firmware + " " + OnOff(Power) + " IP " + TcpTimeout + " " + string.Join(" ",
                        Zones.Select(z => $"{z.Input} {z.Volume} {OnOff(z.Muted)} {z.Bass} {z.Treble} {z.Balance} {OnOff(z.Standby)}"));
                case "PWRGET":
                    return "PWRGET " + OnOff(Power);
                case "PWRON":
                case "PWROFF":
                    Power = command == "PWRON";
                    return command;
                case "RESET":
                    return command;
                case "TCPTIMEOUT":
                    TcpTimeout = number;
                    return command + " " + number;
            }

            if (number < 1 || number > Zones.Length)
                return null;
            var zone = Zones[number - 1];
            switch (command)
            {
                case "ZSTDBYOFF":
                    zone.Standby = false;
                    return $"{command} {number} OFF";
                case "MUTEON":
                case "MUTEOFF":
                    zone.Muted = command == "MUTEON";
                    return $"{command} {number} {OnOff(zone.Muted)}";
                case "MUTEGET":
                    return $"{command} {number} {OnOff(zone.Muted)}";
                case "VOL+":
                case "VOL-":
                    zone.Volume = Math.Max(0, Math.Min(87, zone.Volume + (command == "VOL+" ? 1 : -1)));
                    return $"{command} {number} {zone.Volume}";
            }

            var stem = command.Length > 3 ? command.Substring(0, command.Length - 3) : string.Empty;
            if (!Ranges.TryGetValue(stem, out var range))
                return null;
            ref var level = ref Level(zone, stem);
            if (command.EndsWith("SET"))
                level = Math.Max(range.Min, Math.Min(range.Max, value));
            else if (!command.EndsWith("GET"))
                return null;
            return $"{command} {number} {level}";
        }

        private static ref int Level(ZoneState zone, string stem)
        {
            switch (stem)
            {
                case "INP": return ref zone.Input;
                case "VOL": return ref zone.Volume;
                case "BASS": return ref zone.Bass;
                case "TREBLE": return ref zone.Treble;
                default: return ref zone.Balance;
            }
        }

        private static string OnOff(bool on) => on ? "ON" : "OFF";

        private void Send(TcpClient client, string body)
        {
            var bytes = Encoding.ASCII.GetBytes("[" + body + "]");
            try
            {
                lock (client)
                    client.GetStream().Write(bytes, 0, bytes.Length);
            }
            catch (Exception)
            {
                Drop(client);
            }
        }

        private void Drop(TcpClient client)
        {
            lock (_clients)
                _clients.Remove(client);
            client.Close();
        }

        public void Dispose()
        {
            _listener.Stop();
            lock (_clients)
                foreach (var c in _clients.ToList())
                    Drop(c);
        }
    }
}
