using System;
using System.Globalization;

namespace EvvoNia.AAT.Core
{
    /// <summary>
    /// Panel captions and status phrases in Portuguese and English.
    /// </summary>
    public sealed class Strings
    {
        /// <summary>
        /// True selects Portuguese text; every language-dependent member branches on it.
        /// </summary>
        private readonly bool _pt;

        /// <summary>
        /// Private, so only the two shared instances below exist.
        /// </summary>
        private Strings(bool portuguese)
        {
            _pt = portuguese;
        }

        /// <summary>Portuguese instance.</summary>
        public static readonly Strings Portuguese = new Strings(true);

        /// <summary>English instance.</summary>
        public static readonly Strings English = new Strings(false);

        /// <summary>Whether this instance displays Portuguese text.</summary>
        public bool IsPortuguese
        {
            get { return _pt; }
        }

        /// <summary>Language instance for a language code (English for "en...", Portuguese otherwise).</summary>
        public static Strings For(string language)
        {
            // Case-insensitive prefix test: "en-US" and "EN" give English. Null, empty or any
            // other code, such as "es", gives Portuguese.
            return language != null && language.StartsWith("en", StringComparison.OrdinalIgnoreCase)
                ? English
                : Portuguese;
        }

        /// <summary>Label ids with a caption in Label.</summary>
        public static readonly string[] LabelIds = new[]
        {
            "lblPlatformTitle", "lblStatus", "lblConnection", "lblReconnect", "lblMultiroom",
            "lblPower", "lblPowerOn", "lblPowerOff", "lblAllZonesOff", "lblOff", "lblLicense", "lblCheckLicense",
            "lblAdvanced", "lblReset", "lblRefresh", "lblVolume", "lblMute", "lblInput",
            "lblVolumeDown", "lblVolumeUp", "lblEqualizer", "lblBass", "lblTreble", "lblBalance"
        };

        /// <summary>Label caption for an id.</summary>
        public string Label(string id)
        {
            // An id with no case comes back as its own caption, so an id without an entry shows
            // raw on the panel.
            switch (id)
            {
                // The title, "Status", "Multiroom", "Volume" and the volume steps read the same in
                // both languages.
                case "lblPlatformTitle":
                    return "AAT Multiroom PMR";
                case "lblStatus":
                    return "Status";
                case "lblConnection":
                    return _pt ? "Conexão" : "Connection";
                case "lblReconnect":
                    return _pt ? "Reconectar" : "Reconnect";
                case "lblMultiroom":
                    return "Multiroom";
                case "lblPower":
                    return _pt ? "Ligado" : "Power";
                case "lblPowerOn":
                    return _pt ? "Ligar" : "On";
                // In Portuguese this and lblOff both read "Desligar". In English they differ:
                // "Off" and "Turn off".
                case "lblPowerOff":
                    return _pt ? "Desligar" : "Off";
                case "lblAllZonesOff":
                    return _pt ? "Todas as zonas" : "All zones";
                case "lblOff":
                    return _pt ? "Desligar" : "Turn off";
                case "lblLicense":
                    return _pt ? "Licença" : "License";
                case "lblCheckLicense":
                    return _pt ? "Verificar" : "Check";
                case "lblAdvanced":
                    return _pt ? "Avançado" : "Advanced";
                case "lblReset":
                    return _pt ? "Reiniciar multiroom" : "Restart multiroom";
                case "lblRefresh":
                    return _pt ? "Atualizar" : "Refresh";
                case "lblVolume":
                    return "Volume";
                case "lblMute":
                    return _pt ? "Mudo" : "Mute";
                case "lblInput":
                    return _pt ? "Entrada" : "Input";
                case "lblVolumeDown":
                    return "Vol -";
                case "lblVolumeUp":
                    return "Vol +";
                case "lblEqualizer":
                    return _pt ? "Equalização" : "Equalizer";
                case "lblBass":
                    return _pt ? "Graves" : "Bass";
                case "lblTreble":
                    return _pt ? "Agudos" : "Treble";
                case "lblBalance":
                    return _pt ? "Balanço" : "Balance";
                default:
                    return id;
            }
        }

        /// <summary>Gateway status when no device IP is configured.</summary>
        public string NotConfigured
        {
            get { return _pt ? "Informe o IP do multiroom" : "Enter the multiroom IP address"; }
        }

        /// <summary>Gateway status while connecting.</summary>
        public string Connecting
        {
            get { return _pt ? "Conectando..." : "Connecting..."; }
        }

        /// <summary>Gateway status when connected.</summary>
        public string Connected
        {
            get { return _pt ? "Conectado" : "Connected"; }
        }

        /// <summary>Gateway status when disconnected without retry text.</summary>
        public string Disconnected
        {
            get { return _pt ? "Desconectado" : "Disconnected"; }
        }

        /// <summary>Status suffix while the license blocks commands.</summary>
        public string CommandsBlocked
        {
            get { return _pt ? "comandos bloqueados (licença)" : "commands blocked (license)"; }
        }

        /// <summary>Gateway status with the retry countdown.</summary>
        public string RetryIn(int seconds)
        {
            // Both phrases end with the number and " s", so 5 gives "Offline, retrying in 5 s".
            return _pt
                ? "Sem conexão, nova tentativa em " + seconds + " s"
                : "Offline, retrying in " + seconds + " s";
        }

        /// <summary>Gateway status when there is no answer to the probe.</summary>
        public string NoAnswer
        {
            get { return _pt ? "O multiroom não responde" : "The multiroom does not answer"; }
        }

        /// <summary>Device identification line for the status label.</summary>
        public string Device(string model, string firmware)
        {
            // A null or empty model falls back to "PMR". The firmware part is added only when
            // non-empty, giving "PMR - firmware 2.00".
            var name = string.IsNullOrEmpty(model) ? "PMR" : model;
            return string.IsNullOrEmpty(firmware) ? name : name + " - firmware " + firmware;
        }

        /// <summary>Status line reporting old firmware.</summary>
        public string FirmwareOutdated(string firmware)
        {
            // The 1.13 minimum is fixed in both texts, not taken from a parameter.
            return _pt
                ? "Firmware antigo (" + firmware + "): atualize para 1.13 ou superior"
                : "Old firmware (" + firmware + "): update to 1.13 or later";
        }

        /// <summary>Power line of the status panel ('-' while unknown).</summary>
        public string PowerStatus(bool? on)
        {
            // Null means the power state is not yet known.
            if (!on.HasValue)
            {
                return "-";
            }

            return on.Value ? (_pt ? "Ligado" : "On") : (_pt ? "Desligado" : "Off");
        }

        /// <summary>Multiroom summary line of the status panel.</summary>
        public string ZonesOn(int count)
        {
            if (_pt)
            {
                // Zero has its own phrase and one is singular. Every other count uses the plural,
                // e.g. "3 zonas ligadas".
                if (count == 0) { return "Nenhuma zona ligada"; }
                return count == 1 ? "1 zona ligada" : count + " zonas ligadas";
            }

            if (count == 0) { return "No zone on"; }
            return count == 1 ? "1 zone on" : count + " zones on";
        }

        /// <summary>Second-tap hint for a pending confirmation.</summary>
        public string ConfirmAgain
        {
            // The 10 s is fixed in the text and does not follow any timer value.
            get { return _pt ? "Toque de novo em 10 s para confirmar" : "Tap again within 10 s to confirm"; }
        }

        /// <summary>Status line after a completed action.</summary>
        public string Done
        {
            get { return _pt ? "Feito" : "Done"; }
        }

        /// <summary>Status line while the multiroom restarts.</summary>
        public string Restarting
        {
            get { return _pt ? "Reiniciando o multiroom..." : "Restarting the multiroom..."; }
        }

        /// <summary>Default zone caption when the device has no zone name.</summary>
        public string DefaultZoneName(int zone)
        {
            // Invariant formatting keeps the number in plain digits whatever the system culture.
            return (_pt ? "Zona " : "Zone ") + zone.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>Default input caption when the device has no input name.</summary>
        public string DefaultInputName(int input)
        {
            return (_pt ? "Entrada " : "Input ") + input.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>Zone tile line when the zone is off.</summary>
        public string Off
        {
            get { return _pt ? "Desligada" : "Off"; }
        }

        /// <summary>Zone tile line when the zone is muted.</summary>
        public string Muted
        {
            // In English this differs from the lblMute caption ("Muted" against "Mute"); in
            // Portuguese both read "Mudo".
            get { return _pt ? "Mudo" : "Muted"; }
        }

        /// <summary>Percentage display ('40%').</summary>
        public string Percent(int value)
        {
            return value.ToString(CultureInfo.InvariantCulture) + "%";
        }

        /// <summary>Zone tile lower line: state, muted state or 'input • level'.</summary>
        public string ZoneTile(bool on, bool muted, string input, int volume)
        {
            // Off takes precedence over mute, and mute hides the volume.
            if (!on)
            {
                return Off;
            }

            var level = muted ? Muted : Percent(volume);
            // Without an input name only the level shows; otherwise the line reads like "Input 2 •
            // 40%".
            return string.IsNullOrEmpty(input) ? level : input + " • " + level;
        }
    }
}
