namespace home_file_manager {

    /// <summary>
    /// The enumeration to define the modes of Auto Revision available.
    /// </summary>
    public enum AutoRevisionEnum {
        /// <summary>
        /// Enabled is the first member, so it has value zero and is the default of an unset field.
        /// </summary>
        Enabled,
        Disabled
    }
}
