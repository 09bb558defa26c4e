namespace VALMEBEX.Server.Configuration
{
    /// <summary>
    /// Strategy for targeting clients on the retries phase of pre-emptive detection.
    /// </summary>
    public enum TargetedScan
    {
        /// <summary>
        /// Target default for software.
        /// </summary>
        Auto,

        /// <summary>
        /// No targeted scan.
        /// </summary>
        Off,

        /// <summary>
        /// Targeted scan.
        /// </summary>
        On
    }
}
