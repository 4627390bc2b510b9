using System;
using System.Collections.Generic;
using System.Linq;

namespace EvvoNia.AAT.Core
{
    /// <summary>One framed message read from the device.</summary>
    public sealed class AatMessage
    {
        public AatMessage(char type, string key, string data, string raw)
        {
            Type = type;
            Key = key;
            // Null becomes empty, so handlers can split Data without a null check.
            Data = data ?? string.Empty;
            Raw = raw;
        }

        public char Type { get; }

        public string Key { get; }

        /// <summary>The rest of the body; never null.</summary>
        public string Data { get; }

        public string Raw { get; }
    }

    /// <summary>One zone's reading out of a device GETALL.</summary>
    public sealed class AatZoneStatus
    {
        public int Zone { get; set; }
        public int Input { get; set; }
        public int Volume { get; set; }
        public bool Muted { get; set; }
        public int Bass { get; set; }
        public int Treble { get; set; }
        public int Balance { get; set; }
    }

    /// <summary>A decoded device report about itself.</summary>
    public sealed class AatGetAll
    {
        public string Model { get; set; }
        public string Firmware { get; set; }
        /// <summary>
        /// When false, HandleGetAll ignores Zones.
        /// </summary>
        public bool PowerOn { get; set; }

        /// <summary>The device's configured <c>TCPTIMEOUT</c> in seconds, 0 when not reported.</summary>
        public int TcpTimeout { get; set; }

        /// <summary>
        /// HandleGetAll reads at most ZoneCount entries and skips entries whose zone number is
        /// outside 1..ZoneCount.
        /// </summary>
        public List<AatZoneStatus> Zones { get; } = new List<AatZoneStatus>();
    }
}
