namespace ZaltaNor.Core.GS1
{
    /// <summary>
    /// The result of validating a single GS1 AI + value pair.
    /// </summary>
    /// <param name="IsValid">
    /// True when the AI is recognised, the value length is within bounds,
    /// and the check digit (where applicable) passes validation.
    /// </param>
    /// <param name="ErrorMessage">
    /// A human-readable description of the failure, or null when <see cref="IsValid"/> is true.
    /// </param>
    public sealed record Gs1ValidationResult(
        bool   IsValid,
        string? ErrorMessage,
        string AI,
        string Value)
    {
        /// <summary>Factory for a passing result.</summary>
        public static Gs1ValidationResult Ok(string ai, string value)
            => new(IsValid: true, ErrorMessage: null, AI: ai, Value: value);

        /// <summary>Factory for a failing result with a descriptive error message.</summary>
        public static Gs1ValidationResult Fail(string ai, string value, string errorMessage)
            => new(IsValid: false, ErrorMessage: errorMessage, AI: ai, Value: value);
    }
}
