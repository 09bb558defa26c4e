namespace VALMEBEX.Server
{
    /// <summary>
    /// Members keep the default values 0, 1 and 2 in declared order.
    /// </summary>
    public enum SessionAccessLevel
    {
        /// <summary>
        /// No Session set.
        /// </summary>
        None,

        /// <summary>
        /// Read-only Session.
        /// </summary>
        ReadOnly,

        /// <summary>
        /// Read-write Session.
        /// </summary>
        ReadWrite
    }
}
