using System;
using System.Text.Json.Serialization;

namespace ZaltaNor.Licensing.Models;

/// <summary>
/// Žádost o aktivaci — vygeneruje ji instalace a uloží do .labelyrequest souboru.
/// Tento soubor předává uživatel výrobci, který podle něj vystaví
/// aktivační soubor .labelytoken a vrátí mu ho.
/// 
/// Soubor SE NEPODPISUJE — obsahuje jen hardware fingerprint a identifikační údaje,
/// žádná auth hodnota. Token vystavuje nástroj výrobce, který má privátní klíč.
/// </summary>
public sealed class ActivationRequest
{
    [JsonPropertyName("v")]
    [JsonPropertyOrder(1)]
    public int Version { get; init; } = 1;

    /// <summary>Licenční klíč od výrobce</summary>
    [JsonPropertyName("key")]
    [JsonPropertyOrder(2)]
    public string LicenseKey { get; init; } = "";

    /// <summary>Hardware fingerprint stroje</summary>
    [JsonPropertyName("hw")]
    [JsonPropertyOrder(3)]
    public string HardwareFingerprint { get; init; } = "";

    /// <summary>Lidsky čitelný název stroje, pro verifikaci výrobce</summary>
    [JsonPropertyName("mn")]
    [JsonPropertyOrder(4)]
    public string MachineName { get; init; } = "";

    /// <summary>Product identifikátor</summary>
    [JsonPropertyName("prod")]
    [JsonPropertyOrder(5)]
    public string ProductId { get; init; } = "";

    /// <summary>OS info uživatele (diagnostika)</summary>
    [JsonPropertyName("os")]
    [JsonPropertyOrder(6)]
    public string OsVersion { get; init; } = "";

    /// <summary>Čas vytvoření žádosti v UTC</summary>
    [JsonPropertyName("created")]
    [JsonPropertyOrder(7)]
    public DateTime CreatedAt { get; init; } = DateTime.UtcNow;
}
