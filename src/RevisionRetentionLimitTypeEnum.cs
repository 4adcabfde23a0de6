namespace home_file_manager {

    /// <summary>
    /// The enumeration to define the modes of Revision Retention Limit Type available.
    /// </summary>
    public enum RevisionRetentionLimitTypeEnum {
        /// <summary>
        /// Size is first and so is the default; NoLimit is the last member.
        /// </summary>
        Size,
        Duration,
        NoLimit
    }
}
