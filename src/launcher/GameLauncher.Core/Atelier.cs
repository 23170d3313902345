/*
 * Data shape of the workshop state that EncyclopedieService.AtelierAsync reads from the site. It
 * is deserialized with case-insensitive property names, and numbers sent as JSON strings are also
 * accepted.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GameLauncher.Core;

/// <summary>L'atelier — le panier de craft, servi par l'<b>API du site</b> sur
/// <c>/api/launcher/atelier</c>.</summary>
public sealed class EtatAtelier
{
    /// <summary>
    /// Nullable, so it stays null when the reply omits it. The list properties below start empty,
    /// so an absent array leaves an empty list rather than null.
    /// </summary>
    public int? Liste { get; set; }

    public int MaxListes { get; set; }

    public List<ListeAtelier> Listes { get; set; } = new();

    public List<MembreAtelier> Membres { get; set; } = new();

    public List<LignePanier> Panier { get; set; } = new();

    public bool LectureSeule { get; set; }

    public bool AvecStock { get; set; }

    public int MaxMembres { get; set; }

    public int MaxLignes { get; set; }

    public List<string> Personnages { get; set; } = new();

    public List<IngredientAtelier> Ingredients { get; set; } = new();

    public long CoutEstime { get; set; }

    public bool PrixComplets { get; set; }

    public List<MetierDuPlan> Metiers { get; set; } = new();
}
