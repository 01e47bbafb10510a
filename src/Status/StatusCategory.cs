namespace LanraTec.Common.Status {
    /// <summary>
    /// Status category.
    /// </summary>
    public enum StatusCategory {
        /// <summary>
        /// Configuration.
        /// </summary>
        Config,
        /// <summary>
        /// General error.
        /// </summary>
        Error,
        /// <summary>
        /// General information.
        /// </summary>
        Info,
        /// <summary>
        /// General success.
        /// </summary>
        Success,
        /// <summary>
        /// General warning.
        /// </summary>
        Warning,
        /// <summary>
        /// Screen only message.
        /// </summary>
        ScreenOnly
    }
}
