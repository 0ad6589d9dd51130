using System;
using System.Text.Json.Serialization;

namespace ZaltaNor.Licensing.Models;

/// <summary>
/// Licenční token. Výrobce ho vystaví a pošle uživateli jako .labelytoken soubor.
/// Ověřuje se offline pomocí public key v aplikaci.
/// </summary>
public sealed class LicenseToken
{
    /// <summary>Verze formátu tokenu</summary>
    [JsonPropertyName("v")]
    [JsonPropertyOrder(1)]
    public int Version { get; init; } = 1;

    /// <summary>Identifikátor tokenu</summary>
    [JsonPropertyName("tid")]
    [JsonPropertyOrder(2)]
    public string TokenId { get; init; } = "";

    /// <summary>Licenční klíč od výrobce</summary>
    [JsonPropertyName("key")]
    [JsonPropertyOrder(3)]
    public string LicenseKey { get; init; } = "";

    /// <summary>Jméno zákazníka / firmy, která licenci koupila</summary>
    [JsonPropertyName("cust")]
    [JsonPropertyOrder(4)]
    public string Customer { get; init; } = "";

    /// <summary>Product identifikátor</summary>
    [JsonPropertyName("prod")]
    [JsonPropertyOrder(5)]
    public string ProductId { get; init; } = "";

    /// <summary>Edice licence</summary>
    [JsonPropertyName("ed")]
    [JsonPropertyOrder(6)]
    public string Edition { get; init; } = "";

    /// <summary>Čas vystavení tokenu v UTC</summary>
    [JsonPropertyName("issued")]
    [JsonPropertyOrder(7)]
    public DateTime IssuedAt { get; init; }

    /// <summary>
    /// Datum expirace. Pokud null, licence nevyprší.
    /// </summary>
    [JsonPropertyName("expires")]
    [JsonPropertyOrder(8)]
    public DateTime? ExpiresAt { get; init; }

    /// <summary>HW fingerprint stroje, na který je token vystaven</summary>
    [JsonPropertyName("hw")]
    [JsonPropertyOrder(9)]
    public string HardwareFingerprint { get; init; } = "";

    /// <summary>Jméno stroje, na který je token vystaven (informativní)</summary>
    [JsonPropertyName("mn")]
    [JsonPropertyOrder(10)]
    public string MachineName { get; init; } = "";

    /// <summary>Feature flags — pole stringů, pokud token neobsahuje, je pole prázdné</summary>
    [JsonPropertyName("feat")]
    [JsonPropertyOrder(11)]
    public string[] Features { get; init; } = Array.Empty<string>();

    /// <summary>Počet dnů ochranné lhůty po vypršení</summary>
    [JsonPropertyName("grace")]
    [JsonPropertyOrder(12)]
    public int GraceDays { get; init; }

    /// <summary>Volná poznámka od výrobce</summary>
    [JsonPropertyName("notes")]
    [JsonPropertyOrder(13)]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Notes { get; init; }

    /// <summary>
    /// Konec aktivního období updatů. Pokud null → výchozí IssuedAt.AddYears(1).
    /// </summary>
    [JsonPropertyName("mx")]
    [JsonPropertyOrder(14)]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public DateTime? MaintenanceExpiresAt { get; init; }
}
