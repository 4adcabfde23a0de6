namespace home_file_manager {

    /// <summary>
    /// The enumeration to define the modes of Revision Control available.
    /// </summary>
    public enum RevisionControlledEnum {
        /// <summary>
        /// Enabled is first, so a default value of this type reads as enabled.
        /// </summary>
        Enabled,
        Disabled
    }
}
