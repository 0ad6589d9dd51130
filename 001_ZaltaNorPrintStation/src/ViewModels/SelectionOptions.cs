namespace ZaltaNor.PrintStation.ViewModels;

/// <summary>A printer in a picker; an empty key means the template's own printer.</summary>
public sealed record PrinterOption(string Key, string Label);

/// <summary>A data source type in the settings picker.</summary>
public sealed record DataSourceOption(string Key, string Label);

/// <summary>A UI language in the settings picker.</summary>
public sealed record LanguageOption(string Code, string Name);
