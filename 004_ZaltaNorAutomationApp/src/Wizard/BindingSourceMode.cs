namespace ZaltaNor.Automation.App.Wizard;

/// <summary>
/// Where a bound value is taken from.
/// </summary>
public enum BindingSourceMode
{
    Column = 0,
    Const = 1,
    Expr = 2,
    Rules = 3,
}
