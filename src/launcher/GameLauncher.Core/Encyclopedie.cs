/*
 * Search criteria that EncyclopedieService.ChercherAsync turns into query parameters.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GameLauncher.Core;

/// <summary>Critères d'une recherche — les paramètres de /api/launcher/encyclopedie/objets.</summary>
public sealed class CriteresRecherche
{
    public string? Texte { get; set; }
    public int? TypeId { get; set; }
    public int? CategorieId { get; set; }
    public string? Panoplie { get; set; }
    /// <summary>
    /// Each key/value pair is sent as key:value, and the pairs are joined by commas into one effets
    /// parameter.
    /// </summary>
    public Dictionary<int, int> Effets { get; } = new();
    /// <summary>
    /// Always sent, unlike the optional filters; the range is 1 to 200 when left unchanged.
    /// </summary>
    public int NiveauMin { get; set; } = 1;
    public int NiveauMax { get; set; } = 200;
    public int? Tri { get; set; }
    public bool AvecEtheres { get; set; }
}
