namespace ZaltaNor.Designer.Services;

/// <summary>A published release an update check compares the running build against.</summary>
public sealed record ReleaseDescriptor;
