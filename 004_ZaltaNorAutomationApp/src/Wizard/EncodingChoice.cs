namespace ZaltaNor.Automation.App.Wizard;

/// <summary>
/// Codepage-Option des Einrichtungsassistenten: <paramref name="Label"/> ist die Anzeige-Variante,
/// <paramref name="Value"/> der von <c>Encoding.GetEncoding(...)</c> akzeptierte Bezeichner.
/// </summary>
public sealed record EncodingChoice(string Label, string Value);
