using System.Globalization;
using System.Text.RegularExpressions;

namespace GameLauncher.Core;

/// <summary>
/// La marque du launcher : son nom, ses adresses et les mots de sa monnaie. La marque de
/// <see cref="Fabrication"/> est compilée ; l'identité que donne le serveur (<see cref="IdentiteRecue"/>)
/// peut ensuite remplacer ses textes, jamais ses adresses.
/// </summary>
public sealed record Marque
{
    /// <summary>La marque compilée dans le launcher.</summary>
    public static Marque Fabrication { get; } = new()
    {
        Nom = "GameLauncher",
        NomDeFichier = "GameLauncher",
        Protocole = "gamelauncher",
        UrlSite = "https://jeu.exemple.invalid",
        UrlPatch = "https://maj.exemple.invalid",
        Discord = "https://discord.gg/exemple",
        MonnaiePluriel = "Ogrines",
        MonnaieSingulier = "Ogrine",
        DeMonnaie = "d'Ogrines",
        DeMarque = "de GameLauncher",
        Feminin = true,
        CleAnnonceRelais = "",
    };

    public static Marque Actuelle { get; private set; } = Fabrication;

    /// <summary>Levé quand une autre marque est posée : les textes se retraduisent.</summary>
    public static event Action<Marque>? Changee;

    public static void Definir(Marque marque)
    {
        if (marque == Actuelle) return;
        Actuelle = marque;
        Changee?.Invoke(marque);
    }

    public string Nom { get; init; } = "";
    /// <summary>Nom des fichiers, dossiers et verrous (sans espace).</summary>
    public string NomDeFichier { get; init; } = "";
    /// <summary>Le schéma des liens du launcher (sans les deux-points).</summary>
    public string Protocole { get; init; } = "";
    public string UrlSite { get; init; } = "";
    public string UrlPatch { get; init; } = "";
    public string Discord { get; init; } = "";
    public string MonnaiePluriel { get; init; } = "";
    public string MonnaieSingulier { get; init; } = "";
    /// <summary>« d'Ogrines » : la monnaie après « de ».</summary>
    public string DeMonnaie { get; init; } = "";
    /// <summary>« de GameLauncher » : le nom après « de ».</summary>
    public string DeMarque { get; init; } = "";
    /// <summary>La monnaie est un nom féminin : les accords suivent.</summary>
    public bool Feminin { get; init; }
    /// <summary>La clé publique qui signe les annonces du relais du jeu ; vide = pas de relais.</summary>
    public string CleAnnonceRelais { get; init; } = "";

    /// <summary>Le mot accordé au genre de la monnaie.</summary>
    public string Accord(string masculin, string feminin) => Feminin ? feminin : masculin;

    /// <summary>« 500 Ogrines » : le montant et la monnaie au bon nombre.</summary>
    public string Montant(long montant, IFormatProvider? format)
        => montant.ToString("N0", format ?? CultureInfo.CurrentCulture) + "\u00A0"
           + (Math.Abs(montant) == 1 ? MonnaieSingulier : MonnaiePluriel);

    private static readonly Regex Accords = new(@"\{accord:([^|}]*)\|([^}]*)\}", RegexOptions.Compiled);

    /// <summary>Les textes portent la marque en variables : {marque}, {de.marque}, {monnaie}, {de.monnaie},
    /// {monnaie.un} et {accord:masculin|féminin}.</summary>
    public static string Texte(string texte)
    {
        if (!texte.Contains('{')) return texte;
        Marque m = Actuelle;
        texte = texte.Replace("{marque}", m.Nom).Replace("{de.marque}", m.DeMarque)
            .Replace("{monnaie}", m.MonnaiePluriel).Replace("{de.monnaie}", m.DeMonnaie)
            .Replace("{monnaie.un}", m.MonnaieSingulier);
        return Accords.Replace(texte, a => m.Accord(a.Groups[1].Value, a.Groups[2].Value));
    }
}

/// <summary>
/// L'identité envoyée par le serveur (/api/launcher/identite) : une empreinte, le chemin de son logo et
/// les textes qu'il remplace. Un champ absent laisse celui de la marque en place.
/// </summary>
public sealed record IdentiteRecue
{
    public string? Empreinte { get; init; }
    public string? Logo { get; init; }
    public string? Nom { get; init; }
    public string? DeMarque { get; init; }
    public string? MonnaiePluriel { get; init; }
    public string? MonnaieSingulier { get; init; }
    public string? DeMonnaie { get; init; }
    public bool? Feminin { get; init; }

    public Marque PoseeSur(Marque marque) => marque with
    {
        Nom = Nom ?? marque.Nom,
        DeMarque = DeMarque ?? marque.DeMarque,
        MonnaiePluriel = MonnaiePluriel ?? marque.MonnaiePluriel,
        MonnaieSingulier = MonnaieSingulier ?? marque.MonnaieSingulier,
        DeMonnaie = DeMonnaie ?? marque.DeMonnaie,
        Feminin = Feminin ?? marque.Feminin,
    };
}
