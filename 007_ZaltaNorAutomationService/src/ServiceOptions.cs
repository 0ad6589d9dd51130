namespace ZaltaNor.Automation.Service;

/// <summary>Performs the licence check and returns its result.</summary>
public delegate string LicenceCheck();
