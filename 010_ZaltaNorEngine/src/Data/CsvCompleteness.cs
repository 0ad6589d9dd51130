namespace ZaltaNor.Engine.Data {
    /// <summary>
    /// Incomplete means the last row may still be partly written.
    /// </summary>
    public enum CsvCompleteness {
        Incomplete,
        /// <summary>The last row is complete, but the file doesn't end with a line break after it.</summary>
        CompleteWithoutLineBreak,
        /// <summary>Every row and the file end include a line terminator.</summary>
        Complete,
    }
}
