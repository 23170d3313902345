/*
 * Holds one news entry. The shown date, title and body come from Traductions[Langue][field] when
 * that entry exists and is not blank; otherwise the French fields are used.
 */
using System.Text.Json.Serialization;

namespace GameLauncher.Core;

public sealed class NewsItem
{
    [JsonPropertyName("date")]  public string Date  { get; set; } = "";
    [JsonPropertyName("title")] public string Title { get; set; } = "";
    [JsonPropertyName("body")]  public string Body  { get; set; } = "";
    [JsonPropertyName("url")]   public string Url   { get; set; } = "";

    [JsonPropertyName("traductions")]
    public Dictionary<string, Dictionary<string, string>>? Traductions { get; set; }

    [JsonIgnore]
    public string Langue { get; set; } = "fr";

    [JsonIgnore]
    public string DateAffichee => Texte("date", Date);

    [JsonIgnore]
    public string TitreAffiche => Texte("title", Title);

    [JsonIgnore]
    public string CorpsAffiche => Texte("body", Body);

    /// <summary>
    /// Example: with Langue "en" and Traductions {"en": {"title": "Hi"}}, TitreAffiche gives "Hi",
    /// but CorpsAffiche falls back to Body.
    /// </summary>
    private string Texte(string champ, string francais)
        => Traductions is not null && Traductions.TryGetValue(Langue, out var t)
           && t.TryGetValue(champ, out var v) && !string.IsNullOrWhiteSpace(v)
            ? v
            : francais;
}
