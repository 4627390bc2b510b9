namespace EvvoNia.AAT.Core
{
    /// <summary>Connection state of the <see cref="AatController"/>.</summary>
    public enum AatState
    {
        /// <summary>No host configured, or stopped.</summary>
        NotConfigured,

        /// <summary>Opening the control socket.</summary>
        Connecting,

        /// <summary>Connected; commands are sent.</summary>
        Online,

        /// <summary>The connection failed or was lost; a retry is pending.</summary>
        Disconnected
    }
}
