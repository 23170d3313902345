/*
 * Data shapes for the ranking JSON: a list of servers and, for one server, a set of boards that
 * each hold ordered rows of player entries. Every property is bound to a lower-camel JSON name
 * through JsonPropertyName.
 */
using System.Text.Json.Serialization;

namespace GameLauncher.Core;

/// <summary>
/// The properties are redeclared from the positional parameters so the JSON name attributes sit on
/// them, and System.Text.Json fills them through the constructor.
/// </summary>
public sealed record RankingServerInfo(ushort Id, string Nom, bool ParDefaut)
{
    [JsonPropertyName("id")]
    public ushort Id { get; init; } = Id;

    [JsonPropertyName("nom")]
    public string Nom { get; init; } = Nom;

    [JsonPropertyName("parDefaut")]
    public bool ParDefaut { get; init; } = ParDefaut;
}

public sealed class RankingServersResponse
{
    [JsonPropertyName("servers")]
    public List<RankingServerInfo> Servers { get; set; } = [];
}

public sealed class RankingEmblem
{
    [JsonPropertyName("symbolShape")]
    public int SymbolShape { get; set; }

    [JsonPropertyName("symbolColor")]
    public int SymbolColor { get; set; }

    [JsonPropertyName("backgroundShape")]
    public int BackgroundShape { get; set; }

    [JsonPropertyName("backgroundColor")]
    public int BackgroundColor { get; set; }
}

public sealed class RankingRow
{
    [JsonPropertyName("place")]
    public int Place { get; set; }

    [JsonPropertyName("id")]
    public int Id { get; set; }

    [JsonPropertyName("breed")]
    public int Breed { get; set; }

    [JsonPropertyName("sex")]
    public bool Sex { get; set; }

    [JsonPropertyName("name")]
    public string Name { get; set; } = "";

    /// <summary>
    /// A long, so large totals fit; Place gives the order within the board.
    /// </summary>
    [JsonPropertyName("value")]
    public long Value { get; set; }

    /// <summary>
    /// Detail, Extra, Look, Xp and Emblem stay null when the JSON leaves them out, so readers have
    /// to check them before use.
    /// </summary>
    [JsonPropertyName("detail")]
    public string? Detail { get; set; }

    [JsonPropertyName("extra")]
    public string? Extra { get; set; }

    [JsonPropertyName("look")]
    public string? Look { get; set; }

    [JsonPropertyName("xp")]
    public long? Xp { get; set; }

    [JsonPropertyName("emblem")]
    public RankingEmblem? Emblem { get; set; }
}

public sealed class RankingBoard
{
    [JsonPropertyName("key")]
    public string Key { get; set; } = "";

    [JsonPropertyName("title")]
    public string Title { get; set; } = "";

    [JsonPropertyName("unit")]
    public string Unit { get; set; } = "";

    [JsonPropertyName("podium")]
    public int Podium { get; set; }

    /// <summary>
    /// Empty rather than null when the board arrives without rows.
    /// </summary>
    [JsonPropertyName("rows")]
    public List<RankingRow> Rows { get; set; } = [];
}

public sealed class Rankings
{
    [JsonPropertyName("generatedAt")]
    public DateTime GeneratedAt { get; set; }

    /// <summary>
    /// Null when the payload gives no next refresh time, unlike GeneratedAt, which falls back to
    /// DateTime's default.
    /// </summary>
    [JsonPropertyName("nextRefreshAt")]
    public DateTime? NextRefreshAt { get; set; }

    [JsonPropertyName("serverId")]
    public ushort ServerId { get; set; }

    [JsonPropertyName("renderVersion")]
    public string? RenderVersion { get; set; }

    /// <summary>
    /// Starts as an empty list, so a reply without boards still leaves the list ready to enumerate.
    /// </summary>
    [JsonPropertyName("boards")]
    public List<RankingBoard> Boards { get; set; } = [];
}
