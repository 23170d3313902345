/*
 * Data shapes for the streamer-season panel and for a gift-code reply, each property bound to an
 * explicit camelCase JSON name by JsonPropertyName. The nesting follows the reply:
 * EspaceStreamerReponse wraps EspaceStreamerState, which holds the tiers, the weekly budget and
 * the list of codes. Initializers give the value kept when a property is missing from the JSON,
 * either empty strings and lists or fixed numbers such as 20, 100, 50 and 1.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json.Serialization;

namespace GameLauncher.Core;

/// <summary>Le panorama de la saison streamer.</summary>
public sealed class EspaceStreamerReponse
{
    /// <summary>
    /// null! only silences the nullable warning; a reply without streamer leaves this null, and
    /// reading its members would then throw.
    /// </summary>
    [JsonPropertyName("streamer")]
    public EspaceStreamerState Streamer { get; set; } = null!;
}

public sealed class EspaceStreamerState
{
    [JsonPropertyName("nom")]
    public string Nom { get; set; } = "";

    [JsonPropertyName("chaine")]
    public string Chaine { get; set; } = "";

    [JsonPropertyName("logo")]
    public string? Logo { get; set; }

    [JsonPropertyName("logoAValider")]
    public string? LogoAValider { get; set; }

    [JsonPropertyName("codeParrainage")]
    public string CodeParrainage { get; set; } = "";

    [JsonPropertyName("pourcentParrain")]
    public int PourcentParrain { get; set; } = 20;

    [JsonPropertyName("codeStreamer")]
    public string? CodeStreamer { get; set; }

    [JsonPropertyName("filleuls")]
    public int Filleuls { get; set; }

    [JsonPropertyName("amenes")]
    public int Amenes { get; set; }

    [JsonPropertyName("monnaie")]
    public long Monnaie { get; set; }

    [JsonPropertyName("paliers")]
    public List<PalierStreamer> Paliers { get; set; } = new();

    /// <summary>
    /// Nullable, unlike the lists, so a missing or null semaine stays null.
    /// </summary>
    [JsonPropertyName("semaine")]
    public SemaineStreamer? Semaine { get; set; }

    [JsonPropertyName("codes")]
    public List<CodeStreamer> Codes { get; set; } = new();
}

/// <summary>Le budget de la semaine.</summary>
public sealed class SemaineStreamer
{
    [JsonPropertyName("minimum")]
    public int Minimum { get; set; } = 100;

    [JsonPropertyName("pas")]
    public int Pas { get; set; } = 50;

    /// <summary>
    /// Not nullable, so an absent finLe leaves DateTime's default value; UtiliseLe in CodeStreamer
    /// is nullable and can stay null instead.
    /// </summary>
    [JsonPropertyName("finLe")]
    public DateTime FinLe { get; set; }

    [JsonPropertyName("budget")]
    public int Budget { get; set; }

    [JsonPropertyName("reste")]
    public int Reste { get; set; }
}

public sealed class CodeStreamer
{
    [JsonPropertyName("id")]
    public int Id { get; set; }

    [JsonPropertyName("code")]
    public string Code { get; set; } = "";

    [JsonPropertyName("recompense")]
    public string Recompense { get; set; } = "";

    [JsonPropertyName("quantite")]
    public int Quantite { get; set; } = 1;

    /// <summary>
    /// Nullable int here, whereas Quantite in CodeCadeauRecompense is a long; a JSON number beyond
    /// the int range fails deserialization of the whole reply.
    /// </summary>
    [JsonPropertyName("monnaie")]
    public int? Monnaie { get; set; }

    [JsonPropertyName("objet")]
    public string? Objet { get; set; }

    [JsonPropertyName("etat")]
    public string Etat { get; set; } = "";

    [JsonPropertyName("finLe")]
    public DateTime FinLe { get; set; }

    [JsonPropertyName("utiliseLe")]
    public DateTime? UtiliseLe { get; set; }

    [JsonPropertyName("personnage")]
    public string? Personnage { get; set; }

    [JsonPropertyName("deLaSemaine")]
    public bool DeLaSemaine { get; set; }

    [JsonPropertyName("supprimable")]
    public bool Supprimable { get; set; }
}

public sealed class PalierStreamer
{
    [JsonPropertyName("seuil")]
    public int Seuil { get; set; }

    [JsonPropertyName("quantite")]
    public int Quantite { get; set; }

    [JsonPropertyName("coffre")]
    public string Coffre { get; set; } = "";

    [JsonPropertyName("atteint")]
    public bool Atteint { get; set; }

    [JsonPropertyName("prochain")]
    public bool Prochain { get; set; }
}

/// <summary>La réponse au dépôt d'un code cadeau.</summary>
public sealed class CodeCadeauResultat
{
    /// <summary>
    /// Stays empty when the reply has no statut.
    /// </summary>
    [JsonPropertyName("statut")]
    public string Statut { get; set; } = "";

    [JsonPropertyName("message")]
    public string? Message { get; set; }

    [JsonPropertyName("recompense")]
    public CodeCadeauRecompense? Recompense { get; set; }
}

public sealed class CodeCadeauRecompense
{
    [JsonPropertyName("nom")]
    public string Nom { get; set; } = "";

    /// <summary>
    /// A long, so large quantities fit; defaults to 1 when absent.
    /// </summary>
    [JsonPropertyName("quantite")]
    public long Quantite { get; set; } = 1;

    [JsonPropertyName("image")]
    public string? Image { get; set; }

    [JsonPropertyName("monnaie")]
    public int? Monnaie { get; set; }
}
