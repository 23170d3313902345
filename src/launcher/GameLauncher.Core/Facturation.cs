/*
 * Lists the crypto-currencies the launcher accepts for payment and defines the JSON shapes of
 * invoice replies. MoyensDePaiement keeps only the methods the site has opened, in our own fixed
 * order. ReponseFacture is the receipt of an invoice creation and may carry a FactureCrypto.
 * FactureCrypto holds its amounts as strings and works out its state flags from Etat. EnSats and
 * EstNul read those amount strings without using floating point.
 */
using System.Globalization;
using System.Text.Json.Serialization;

namespace GameLauncher.Core;

/// <summary>Les crypto-monnaies proposées au paiement.</summary>
public static class MoyensDePaiement
{
    public const string Monero = "monero";

    public const string Bitcoin = "bitcoin";

    public const string Lightning = "lightning";

    /// <summary>
    /// This order decides the order Proposes returns, and the entries come back in our lowercase
    /// spelling. For example, if the site opens {"LIGHTNING", "monero"}, the result is ["monero",
    /// "lightning"].
    /// </summary>
    public static readonly string[] Cryptos = [Monero, Bitcoin, Lightning];

    /// <summary>Les cryptos de notre liste que le site a ouvertes, dans notre ordre.</summary>
    public static IReadOnlyList<string> Proposes(IReadOnlyCollection<string> ouverts) =>
        Cryptos.Where(m => ouverts.Contains(m, StringComparer.OrdinalIgnoreCase)).ToList();

    /// <summary>
    /// The match ignores case, so "Bitcoin" counts as a crypto.
    /// </summary>
    public static bool EstCrypto(string moyen) => Cryptos.Contains(moyen, StringComparer.OrdinalIgnoreCase);

    public const int OffreBon = -1;
}

/// <summary>Le reçu d'une création de facture.</summary>
public sealed class ReponseFacture
{
    [JsonPropertyName("resultat")]
    public string? Resultat { get; set; }

    [JsonPropertyName("moyen")]
    public string? Moyen { get; set; }

    [JsonPropertyName("reference")]
    public string? Reference { get; set; }

    [JsonPropertyName("statut")]
    public string? Statut { get; set; }

    [JsonPropertyName("packId")]
    public int? PackId { get; set; }

    [JsonPropertyName("monnaie")]
    public long? Monnaie { get; set; }

    [JsonPropertyName("facture")]
    public FactureCrypto? Facture { get; set; }
}

/// <summary>Une facture en crypto-monnaie : l'adresse, le montant, l'URI de paiement
/// et l'état du versement.</summary>
public sealed class FactureCrypto
{
    [JsonPropertyName("packId")]
    public int PackId { get; set; }

    [JsonPropertyName("reference")]
    public string Reference { get; set; } = "";

    [JsonPropertyName("etat")]
    public string Etat { get; set; } = "";

    [JsonPropertyName("adresse")]
    public string Adresse { get; set; } = "";

    [JsonPropertyName("montant")]
    public string Montant { get; set; } = "";

    [JsonPropertyName("reste")]
    public string Reste { get; set; } = "";

    /// <summary>
    /// The default "0" applies when the JSON has no "recu" field, so EstNul treats the amount
    /// received as empty.
    /// </summary>
    [JsonPropertyName("recu")]
    public string Recu { get; set; } = "0";

    [JsonPropertyName("recevoirAuMoins")]
    public string RecevoirAuMoins { get; set; } = "";

    [JsonPropertyName("uri")]
    public string Uri { get; set; } = "";

    [JsonPropertyName("detecte")]
    public string Detecte { get; set; } = "0";

    [JsonPropertyName("expireLe")]
    public DateTime ExpireLe { get; set; }

    [JsonPropertyName("secondesRestantes")]
    public long SecondesRestantes { get; set; }

    [JsonPropertyName("origsPrevus")]
    public long? OrigsPrevus { get; set; }

    [JsonPropertyName("vuLe")]
    public DateTime? VuLe { get; set; }

    [JsonPropertyName("confirmationsRequises")]
    public int ConfirmationsRequises { get; set; }

    /// <summary>
    /// The JSON name "enConfirmation" maps to this stored flag and not to the computed
    /// EnConfirmation below, which uses it as only one of its conditions.
    /// </summary>
    [JsonPropertyName("enConfirmation")]
    public bool VersementEnRoute { get; set; }

    [JsonPropertyName("confirmations")]
    public int? Confirmations { get; set; }

    [JsonPropertyName("avoirDeduitCents")]
    public long AvoirDeduitCents { get; set; }

    [JsonPropertyName("credites")]
    public long? Credites { get; set; }

    [JsonPropertyName("recotee")]
    public bool Recotee { get; set; }

    [JsonPropertyName("peutRecoter")]
    public bool PeutRecoter { get; set; }

    [JsonPropertyName("achatConseilleEuros")]
    public int AchatConseilleEuros { get; set; }

    /// <summary>Convertit un montant en bitcoin en satoshis, sans passer par un
    /// <c>float</c> — null si le montant est illisible ou ne tombe pas sur un nombre
    /// entier de satoshis.</summary>
    public static long? EnSats(string btc)
    {
        // Only a decimal point is allowed, with the invariant dot. A sign, whitespace, thousands
        // separators or an exponent make the parse fail, and so does "0,5".
        if (!decimal.TryParse(btc, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var valeur))
        {
            return null;
        }

        // "0.00012345" gives 12345 satoshis. "0.000000001" gives 0.1 units, which is not whole, so
        // the method returns null.
        var unites = valeur * 100_000_000M;
        return unites == decimal.Truncate(unites) ? (long)unites : null;
    }

    [JsonPropertyName("valeurEuros")]
    public decimal? ValeurEuros { get; set; }

    /// <summary>Vrai pour un montant vide ou nul.</summary>
    public static bool EstNul(string montant) =>
        string.IsNullOrWhiteSpace(montant) || montant.Trim().TrimStart('0').TrimStart('.').TrimEnd('0').Length == 0;

    [JsonIgnore]
    public bool EnAttente => Etat == "EnAttente";

    [JsonIgnore]
    public bool EnCours => Etat == "EnCours";

    [JsonIgnore]
    public bool Credite => Etat == "Credite";

    [JsonIgnore]
    public bool Expire => Etat == "Expire";

    [JsonIgnore]
    public bool Incomplet => Etat == "Incomplet";

    /// <summary>
    /// An EnCours invoice counts as confirming when the server flags the payment as on its way,
    /// when nothing has been received yet, or when nothing remains to pay.
    /// </summary>
    [JsonIgnore]
    public bool EnConfirmation => EnCours && (VersementEnRoute || EstNul(Recu) || EstNul(Reste));

    /// <summary>
    /// This covers the other EnCours cases: something has been received, something is still owed,
    /// and no payment is flagged as on its way.
    /// </summary>
    [JsonIgnore]
    public bool Partielle => EnCours && !EnConfirmation;

    /// <summary>
    /// "XMR" is used when the reply carries no symbol.
    /// </summary>
    [JsonPropertyName("symbole")]
    public string Symbole { get; set; } = "XMR";
}

/// <summary>La facture déjà ouverte pour le compte.</summary>
public sealed class FactureEnCours
{
    [JsonPropertyName("packId")]
    public int PackId { get; set; }

    [JsonPropertyName("reference")]
    public string Reference { get; set; } = "";

    [JsonPropertyName("moyen")]
    public string Moyen { get; set; } = "";
}
