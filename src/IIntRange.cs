namespace home_file_manager {

    /// <summary>
    /// The interface of the numerical range.
    /// </summary>
    public interface IIntRange {
        /// <summary>
        /// Implementers supply both bounds; nothing here enforces that the minimum does not exceed
        /// the maximum.
        /// </summary>
        int IntRangeMin {
            get;
        }
        /// <summary>
        /// Nothing in this interface states whether the maximum is inclusive or exclusive.
        /// </summary>
        int IntRangeMax {
            get;
        }
    }
}
