/*
 * Builds payment-window responses for a named simulated state, so the payment window can be
 * exercised without a payment server. Pour maps a state string and a payment method to a tutorial
 * step, a fixed set of amounts and one of three generated receiving strings. It then builds a
 * FactureCrypto whose status, timing and confirmation fields match that state, and wraps it in a
 * ReponseFacture. The three strings are generated once, when the class is first used, from fixed
 * seeds.
 */
using GameLauncher.Core;

// États simulés du parcours d'achat, pour travailler la fenêtre de paiement sans serveur
// d'encaissement.
namespace GameLauncher.Ui;

public static class PaiementMaquette
{
    // Générée une fois pour toutes, déterministe (graine fixe) : ce n'est pas une vraie adresse.
    public static string Adresse { get; } = Inventer("123456789ABCDEFGHJKLMNPQRSTUVWXYZabcdefghijkmnopqrstuvwxyz", "8", 95, 2210);

    // Adresse en bech32 : même méthode, pour que les trois moyens ne montrent pas la même adresse.
    public static string AdresseBitcoin { get; } = Inventer("qpzry9x8gf2tvdw0s3jn54khce6mua7l", "bc1q", 42, 2410);
    // Fausse facture lnbc…, même méthode.
    public static string FactureLightning { get; } = Inventer("qpzry9x8gf2tvdw0s3jn54khce6mua7l", "lnbc111u1p", 356, 2610);

    /// <summary>
    /// Fills only the part after the prefix, so the result is exactly longueur characters long. For
    /// example, "bc1q" with length 42 gets 38 drawn characters. A longueur shorter than the prefix
    /// gives a negative array size and throws.
    /// </summary>
    private static string Inventer(string alphabet, string debut, int longueur, int graine)
    {
        // A fixed seed gives the same character sequence for the same arguments.
        var r = new Random(graine);
        var caracteres = new char[longueur - debut.Length];
        for (var i = 0; i < caracteres.Length; i++) caracteres[i] = alphabet[r.Next(alphabet.Length)];
        return debut + new string(caracteres);
    }

    // État simulé du paiement + montants cohérents + adresse.
    // Renvoie la réponse telle que le serveur d'encaissement la servirait, et l'étape du tutoriel
    // à afficher (0 si aucune).
    public static (ReponseFacture, int) Pour(string etat, int packId, int autrePackId, string moyen = "monero")
    {
        // Any method other than "bitcoin" or "lightning" falls back to the monero amounts,
        // address, URI scheme and XMR symbol.
        var bitcoin = moyen == "bitcoin";
        var lightning = moyen == "lightning";
        var conseilTuto = 0;
        // The match ignores case. "tuto:5" gives step 5, while "tuto" or an unparsable number
        // gives 1. Either way the screen is shown as waiting.
        if (etat.StartsWith("tuto", StringComparison.OrdinalIgnoreCase))
        { conseilTuto = int.TryParse(etat.Split(':').ElementAtOrDefault(1), out var t) ? t : 1; etat = "attente"; }
        else if (etat == "bravo") { conseilTuto = bitcoin ? 4 : 11; etat = "recu"; }
        // Read once so that every relative time below shares the same reference instant.
        var maintenant = DateTime.UtcNow;
        var m = MontantsDe(etat);
        var adresse = lightning ? FactureLightning : bitcoin ? AdresseBitcoin : Adresse;
        // When the remainder is zero, the full amount goes in the URI. Otherwise only the
        // remainder goes in, e.g. 0.0166 for monero "partiel".
        var aPayer = FactureCrypto.EstNul(m.Reste) ? m.Montant : m.Reste;
        // Each branch starts from F, which already fills amounts, address and expiry, then sets
        // extra fields. Unknown states, including "attente", fall back to EnAttente.
        var f = etat switch
        {
            "avoir" => ExtensionsElements.Avec(F("EnAttente"), x => x.AvoirDeduitCents = 400),
            "partiel" => ExtensionsElements.Avec(F("EnCours"), x => x.VuLe = maintenant.AddMinutes(-1)),
            "recu" => ExtensionsElements.Avec(F("EnCours"), x =>
            {
                x.VuLe = maintenant.AddMinutes(-7);
                x.VersementEnRoute = true;
                // Compared with ConfirmationsRequises, bitcoin gets 1 of 2 and monero 3 of 10.
                // Lightning also gets 3, against 0 required.
                x.Confirmations = bitcoin ? 1 : 3;
                x.Detecte = m.Montant;
            }),
            "lecture" => ExtensionsElements.Avec(F("EnCours"), x =>
            {
                x.VuLe = maintenant.AddSeconds(-20);
                x.VersementEnRoute = true;
                x.Detecte = m.Montant;
            }),
            "complement" => ExtensionsElements.Avec(F("EnCours"), x =>
            {
                x.VuLe = maintenant.AddMinutes(-12);
                x.VersementEnRoute = true;
                x.Confirmations = 0;
                x.Detecte = m.Montant;
            }),
            "expire" => ExtensionsElements.Avec(F("Expire"), x =>
            {
                x.ExpireLe = maintenant.AddMinutes(-2);
                x.SecondesRestantes = 0;
                x.PeutRecoter = false;
            }),
            "incomplet" => F("Incomplet"),
            "autrepack" => ExtensionsElements.Avec(F("EnAttente"), x => x.PackId = autrePackId),
            _ => F("EnAttente")
        };
        // Statut is "en_attente" for every state. Because PackId comes from the invoice,
        // "autrepack" reports autrePackId.
        var r = new ReponseFacture
        {
            Resultat = etat == "autrepack" ? "AutrePack" : "Ouverte",
            Moyen = lightning ? "lightning" : bitcoin ? "bitcoin" : "monero",
            Reference = f.Reference,
            Statut = "en_attente",
            PackId = f.PackId,
            Facture = f
        };
        return (r, conseilTuto);

        // Positional values are Montant, Reste, Recu, Conseil and AuMoins. In monero "partiel",
        // 0.05 of 0.0666 has been received, leaving 0.0166. "complement" reuses the "partiel"
        // amounts.
        Montants MontantsDe(string etatVoulu) => bitcoin || lightning
            ? etatVoulu switch
            {
                "avoir" => new Montants("0.00006656", "0.00006656", "0", 7, "0.000081"),
                "partiel" => new Montants("0.000111", "0.000031", "0.00008", 4, "0.000046"),
                "lecture" or "recu" => new Montants("0.000111", "0.000111", "0", 11, "0.000126"),
                "complement" => new Montants("0.000111", "0.000031", "0.00008", 4, "0.000046"),
                "incomplet" => new Montants("0.000111", "0.000061", "0.00005", 11, "0.000126"),
                "autrepack" => new Montants("0.00022212", "0.00022212", "0", 22, "0.000237"),
                _ => new Montants("0.000111", "0.000111", "0", 11, "0.000126")
            }
            : etatVoulu switch
            {
                "avoir" => new Montants("0.03993334", "0.03993334", "0", 7, "0.0402"),
                "partiel" => new Montants("0.0666", "0.0166", "0.05", 3, "0.0168"),
                "lecture" or "recu" => new Montants("0.0666", "0.0666", "0", 11, "0.0668"),
                "complement" => new Montants("0.0666", "0.0166", "0.05", 3, "0.0168"),
                "incomplet" => new Montants("0.0666", "0.0366", "0.03", 11, "0.0668"),
                "autrepack" => new Montants("0.13326667", "0.13326667", "0", 22, "0.1335"),
                _ => new Montants("0.0666", "0.0666", "0", 11, "0.0668")
            };

        // Captures etat after the rewrite above, so a "tuto" state gives the reference
        // MAQUETTE-ATTENTE. SecondesRestantes 3552 equals 59 × 60 + 12, matching ExpireLe.
        FactureCrypto F(string statut) => new()
        {
            Reference = "MAQUETTE-" + etat.ToUpperInvariant(),
            PackId = packId,
            Etat = statut,
            Adresse = adresse,
            Montant = m.Montant,
            Reste = m.Reste,
            Recu = m.Recu,
            Uri = lightning ? "lightning:" + adresse : bitcoin
                ? "bitcoin:" + adresse + "?amount=" + aPayer
                : "monero:" + adresse + "?tx_amount=" + aPayer,
            ExpireLe = maintenant.AddMinutes(59).AddSeconds(12),
            SecondesRestantes = 3552,
            ConfirmationsRequises = lightning ? 0 : (bitcoin ? 2 : 10),
            PeutRecoter = true,
            AchatConseilleEuros = m.Conseil,
            RecevoirAuMoins = m.AuMoins,
            Symbole = bitcoin || lightning ? "BTC" : "XMR"
        };
    }

    /// <summary>
    /// Amounts are kept as strings and passed through unchanged into the invoice and URI.
    /// </summary>
    private sealed record Montants(string Montant, string Reste, string Recu, int Conseil, string AuMoins);
}
