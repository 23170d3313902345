using System.Text.Json.Serialization;
using GameLauncher.Ui;

namespace GameLauncher.Core;

/// <summary>Le programme de parrainage du compte (GET <c>parrainage</c>) : le code du lien, la part sur les
/// votes des filleuls, les gains, les filleuls et la piste des cadeaux.</summary>
public sealed class ParrainageState
{
    [JsonPropertyName("code")]            public string Code { get; set; } = "";
    [JsonPropertyName("pourcentParrain")] public int PourcentParrain { get; set; }
    [JsonPropertyName("gains")]           public long Gains { get; set; }
    [JsonPropertyName("actifs")]          public int Actifs { get; set; }
    /// <summary>Le niveau qui fait un filleul actif, quand aucune règle de votes ne s'applique.</summary>
    [JsonPropertyName("niveauActif")]     public int NiveauActif { get; set; }
    /// <summary>Null : la règle du niveau. Sinon des votes puis un achat ; sans vote, l'achat seul.</summary>
    [JsonPropertyName("regleActif")]      public RegleActif? RegleActif { get; set; }
    [JsonPropertyName("filleuls")]        public List<FilleulVu> Filleuls { get; set; } = [];
    [JsonPropertyName("paliers")]         public List<PalierParrainage> Paliers { get; set; } = [];
}

/// <summary>La règle qui fait un filleul actif : ce nombre de votes, puis un achat.</summary>
public sealed class RegleActif
{
    [JsonPropertyName("votes")] public int Votes { get; set; }
}

/// <summary>Un cadeau de la piste, gagné à <see cref="A"/> filleuls actifs.</summary>
public sealed class PalierParrainage
{
    [JsonPropertyName("a")]          public int A { get; set; }
    [JsonPropertyName("recompense")] public string Recompense { get; set; } = "";
    [JsonPropertyName("ogrines")]    public int Ogrines { get; set; }
    [JsonPropertyName("atteint")]    public bool Atteint { get; set; }
}

/// <summary>Un filleul tel que le parrain le voit.</summary>
public sealed class FilleulVu
{
    [JsonPropertyName("nom")]    public string? Nom { get; set; }
    [JsonPropertyName("niveau")] public int Niveau { get; set; }
    [JsonPropertyName("votes")]  public int Votes { get; set; }
    [JsonPropertyName("actif")]  public bool Actif { get; set; }
}

/// <summary>Ce qui attend d'être envoyé en jeu (GET <c>cadeaux</c>) : les parchemins du parrainage, les
/// achats de la boutique, et les serveurs où les recevoir.</summary>
public sealed class CadeauxState
{
    /// <summary>Un état sans rien, neuf à chaque fois : le menu le vide sans toucher celui d'un autre.</summary>
    public static CadeauxState Vide => new();

    [JsonPropertyName("cadeaux")]  public List<CadeauEnAttente> Cadeaux { get; set; } = [];
    [JsonPropertyName("achats")]   public List<AchatLauncher> Achats { get; set; } = [];
    [JsonPropertyName("serveurs")] public List<ServeurCadeau> Serveurs { get; set; } = [];
}

/// <summary>Un parchemin du parrainage, à envoyer par son palier.</summary>
public sealed class CadeauEnAttente
{
    [JsonPropertyName("id")]         public int Id { get; set; }
    [JsonPropertyName("palier")]     public int Palier { get; set; }
    [JsonPropertyName("recompense")] public string Recompense { get; set; } = "";
    /// <summary>« titre » ou « ornement ».</summary>
    [JsonPropertyName("genre")]      public string Genre { get; set; } = "";
}

/// <summary>Un serveur de jeu où recevoir un cadeau.</summary>
public sealed class ServeurCadeau
{
    [JsonPropertyName("id")]          public int Id { get; set; }
    [JsonPropertyName("nom")]         public string Nom { get; set; } = "";
    /// <summary>Le compte a des personnages sur ce serveur.</summary>
    [JsonPropertyName("personnages")] public bool Personnages { get; set; }
}

/// <summary>La réponse à l'envoi d'un cadeau ou d'un gain sur un serveur.</summary>
public sealed class EnvoiCadeau
{
    /// <summary>Le mot du site : voir <see cref="OrigineDuCadeau"/>.</summary>
    [JsonPropertyName("resultat")] public string Resultat { get; set; } = "";
    [JsonPropertyName("serveur")]  public string? Serveur { get; set; }
    [JsonPropertyName("message")]  public string? Message { get; set; }
}

/// <summary>Ce que le serveur de jeu a fait du cadeau envoyé.</summary>
public enum OrigineDuCadeau
{
    /// <summary>Le parchemin est parti vers le serveur.</summary>
    Envoye,
    /// <summary>Le gain est remis en jeu.</summary>
    Remis,
    DejaEnvoye,
    Refuse,
    /// <summary>Aucun personnage du compte sur ce serveur.</summary>
    HorsJeu,
    /// <summary>Les envois sont fermés pour le moment.</summary>
    Indisponible,
}

public static class OriginesDuCadeau
{
    /// <summary>Le mot que le site emploie dans <see cref="EnvoiCadeau.Resultat"/>.</summary>
    public static string Envoi(this OrigineDuCadeau issue) => issue.ToString();

    /// <summary>Ce que le joueur lit après l'envoi ; <paramref name="serveur"/> est le serveur qui l'a reçu.</summary>
    public static string MessageDApres(this OrigineDuCadeau issue, string? serveur = null) => issue switch
    {
        OrigineDuCadeau.Envoye => Loc.F("cadeaux.envoye", serveur ?? ""),
        OrigineDuCadeau.Remis => Loc.F("cadeaux.tirage.envoye", serveur ?? ""),
        OrigineDuCadeau.DejaEnvoye => Loc.T("cadeaux.dejaenvoye"),
        _ => Loc.T("cadeaux.tirage.refuse"),
    };
}

/// <summary>L'état du compte connecté (GET <c>account</c>) : son solde.</summary>
public sealed class EtatCompte
{
    [JsonPropertyName("solde")] public long? Solde { get; set; }
}
