using ZaltaNor.Core.Models;


namespace ZaltaNor.Engine.Printing {
    /// <summary>
    /// How the sheet counter advances while labels are printed.
    /// </summary>
    public enum SheetCounterMode {
        /// <summary>
        /// Advances the counter once per printed label.
        /// </summary>
        AdvanceAfterEachLabel,
        /// <summary>
        /// The counter is advanced by a callback for each label.
        /// </summary>
        PerLabelCallback,
        /// <summary>
        /// The counter is left alone.
        /// </summary>
        None,
    }
}
