using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json.Serialization;

namespace GameLauncher.Core;

public sealed class BonsAchat
{
    [JsonPropertyName("onChain")]
    public OffreBon? OnChain { get; set; }

    [JsonPropertyName("lightning")]
    public OffreBon? Lightning { get; set; }

    /// <summary>
    /// Les paliers de tous les modes disponibles, on-chain d'abord.
    /// </summary>
    public IEnumerable<BonChoisi> Tous()
    {
        if (OnChain is { } chaine)
            foreach (var ligne in chaine.Bareme)
                yield return new BonChoisi(chaine, ligne, Lightning: false);

        if (Lightning is { } eclair)
            foreach (var ligne in eclair.Bareme)
                yield return new BonChoisi(eclair, ligne, Lightning: true);
    }

    /// <summary>
    /// La commission de l'offre on-chain, à défaut celle de Lightning, sinon 0.
    /// </summary>
    public int CommissionPourcent => OnChain?.CommissionPourcent ?? Lightning?.CommissionPourcent ?? 0;

    public bool Ouverts => (OnChain?.Bareme?.Count > 0) || (Lightning?.Bareme?.Count > 0);
}

public sealed class OffreBon
{
    [JsonPropertyName("commissionPourcent")]
    public int CommissionPourcent { get; set; }

    [JsonPropertyName("fraisReseauEuros")]
    public decimal FraisReseauEuros { get; set; }

    [JsonPropertyName("bareme")]
    public List<LigneBaremeBon> Bareme { get; set; } = [];
}

public sealed class LigneBaremeBon
{
    [JsonPropertyName("euros")]
    public int Euros { get; set; }

    /// <summary>
    /// <para>Total crédité au solde.</para>
    /// </summary>
    [JsonPropertyName("origs")]
    public long Origs { get; set; }

    /// <summary>
    /// Montant de base, avant bonus.
    /// </summary>
    [JsonPropertyName("origsBase")]
    public long OrigsBase { get; set; }

    /// <summary>
    /// Bonus du pack, en pourcentage.
    /// </summary>
    [JsonPropertyName("bonusPackPourcent")]
    public int BonusPackPourcent { get; set; }

    /// <summary>
    /// Bonus de premier achat, en pourcentage.
    /// </summary>
    [JsonPropertyName("pourcentPremierAchat")]
    public int PourcentPremierAchat { get; set; }

    /// <summary>
    /// Bonus de campagne, en pourcentage.
    /// </summary>
    [JsonPropertyName("pourcentCampagne")]
    public int PourcentCampagne { get; set; }

    /// <summary>
    /// Bonus de fidélité.
    /// </summary>
    [JsonPropertyName("fideliteOrigs")]
    public long FideliteOrigs { get; set; }

    /// <summary>
    /// URL d'achat à ouvrir.
    /// </summary>
    [JsonPropertyName("lien")]
    public string Lien { get; set; } = "";
}

/// <summary>
/// Un palier, avec son offre et son mode de paiement.
/// </summary>
public sealed record BonChoisi(OffreBon Offre, LigneBaremeBon Ligne, bool Lightning);

/// <summary>
/// Réponse du site.
/// </summary>
public sealed class RetourBonSite
{
    [JsonPropertyName("ok")]
    public bool Ok { get; set; }
}
