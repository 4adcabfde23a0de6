namespace home_file_manager {
    /// <summary>
    /// The enumeration to define the state of Share available.
    /// </summary>
    public enum ShareStateEnum {
        /// <summary>
        /// Unknown is first, so a newly created value starts as Unknown rather than NotShared.
        /// </summary>
        Unknown,
        NotShared,
        Shared
    }

    /// <summary>
    /// The event handler for sharing status changed.
    /// </summary>
    public delegate void ShareStateEventHandler(object sender, ShareStateEventArgs e);
}
