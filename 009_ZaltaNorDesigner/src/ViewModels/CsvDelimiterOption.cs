/*
 * Pairs a delimiter choice's readable caption with the separator value it stores.
 */
namespace ZaltaNor.Designer.ViewModels;

public sealed record CsvDelimiterOption(string Label, string Value);
