/*
 * Maps a JSON document with camelCase keys onto the launcher's size, version, download address and
 * SHA-256 hash, a mandatory flag, site and Discord links, news items and a TS client flag. Only
 * SiteValide computes anything; every other member is plain data.
 */
using System.Text.Json.Serialization;

namespace GameLauncher.Core;

public sealed class LauncherManifest
{
    [JsonPropertyName("launcherSize")]
    public long LauncherSize { get; set; }
    [JsonPropertyName("launcherVersion")]
    public string LauncherVersion { get; set; } = "";
    [JsonPropertyName("launcherUrl")]
    public string LauncherUrl { get; set; } = "";
    [JsonPropertyName("launcherSha256")]
    public string LauncherSha256 { get; set; } = "";
    /// <summary>
    /// If the JSON leaves out this key, the initializer's value is kept, so the update counts as
    /// mandatory.
    /// </summary>
    [JsonPropertyName("mandatory")]
    public bool Mandatory { get; set; } = true;
    [JsonPropertyName("discord")]
    public string Discord { get; set; } = "";
    [JsonPropertyName("website")]
    public string Website { get; set; } = "";
    /// <summary>
    /// Le site, seulement s'il s'agit d'une adresse http/https absolue ; sinon null.
    /// </summary>
    [JsonIgnore]
    public string? SiteValide
        => Uri.TryCreate(Website?.Trim(), UriKind.Absolute, out var u)
           && (u.Scheme == Uri.UriSchemeHttps || u.Scheme == Uri.UriSchemeHttp)
            ? Website!.Trim() : null;
    [JsonPropertyName("news")]
    public List<NewsItem> News { get; set; } = new();
    [JsonPropertyName("clientTs")]
    public bool ClientTs { get; set; }
}
