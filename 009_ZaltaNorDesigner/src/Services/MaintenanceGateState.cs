namespace ZaltaNor.Designer.Services;

/// <summary>
/// Three gate outcomes; the shown code declares them but gives no rule for choosing between them.
/// </summary>
public enum MaintenanceGateState { Ok, Grace, Blocked }
