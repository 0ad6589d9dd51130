namespace ZaltaNor.Designer.Views;

/// <summary>The answer of <see cref="SavePromptDialog"/>: save, close without saving, or stay.</summary>
public enum PromptResult
{
    Save,
    Discard,
    Cancel
}
