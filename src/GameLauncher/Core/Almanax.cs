using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GameLauncher.Core;

/// <summary>La quête du jour.</summary>
public sealed record AlmanaxJour(
    [property: JsonPropertyName("numero")] int Numero,
    [property: JsonPropertyName("mois")] string Mois,
    [property: JsonPropertyName("protecteur")] string Protecteur);

/// <summary>L'offrande : objet, nom, quantité et icône.</summary>
public sealed record AlmanaxOffrande(
    [property: JsonPropertyName("objetId")] int ObjetId,
    [property: JsonPropertyName("nom")] string Nom,
    [property: JsonPropertyName("quantite")] int Quantite,
    [property: JsonPropertyName("icone")] string Icone);

/// <summary>La carte du jour, servie par le site : Méryde, bonus expliqué,
/// offrande. Ce n'est pas sa disponibilité qui dit si la carte est du jour,
/// mais <see cref="AlmanaxService.EstDuJour"/> qui compare la date du jour à
/// <see cref="Jour"/>.Numero.</summary>
public sealed record AlmanaxDuJour(
    [property: JsonPropertyName("disponible")] bool Disponible,
    [property: JsonPropertyName("calendarId")] int CalendarId,
    [property: JsonPropertyName("jour")] AlmanaxJour? Jour,
    [property: JsonPropertyName("meryde")] string Meryde,
    [property: JsonPropertyName("bonusTitre")] string BonusTitre,
    [property: JsonPropertyName("bonus")] string Bonus,
    [property: JsonPropertyName("offrande")] AlmanaxOffrande? Offrande);

/// <summary>Lit la carte du jour sur <c>WebsiteUrl</c>, une fois par jour
/// et par langue.
/// <para>Le cache du jour suit la langue de l'interface, pour qu'un
/// changement de langue relise la carte au lieu de la garder en l'état.</para>
/// <para>Silencieux en cas d'échec : rien n'est rendu, le souci est déposé
/// dans le journal. Le délai d'un site qui ne répond pas est borné, pour ne
/// pas figer le lancement.</para></summary>
public sealed class AlmanaxService
{
    private static readonly TimeSpan Delai = TimeSpan.FromSeconds(10);

    private LauncherConfig config;
    private HttpClient http;
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNameCaseInsensitive = true,
        NumberHandling = JsonNumberHandling.AllowReadingFromString
    };

    /// <summary>Dernière carte du jour lue : tant que la date et la langue
    /// sont les mêmes, elle est rendue sans toucher le réseau.</summary>
    private AlmanaxDuJour? _connu;

    /// <summary>Le jour de la carte en cache, lu sur l'heure du
    /// serveur.</summary>
    private DateTime? _jourLu;

    /// <summary>La langue de la carte en cache, en même temps que le
    /// jour.</summary>
    private string? _langueLue;

    /// <summary>Site vu inaccessible : le souci n'est journalisé qu'une
    /// fois, jusqu'à la prochaine lecture réussie.</summary>
    private bool _injoignable;

    /// <summary>Vue une carte décrivant un autre jour : le souci n'est
    /// journalisé qu'une fois, comme <see cref="_injoignable"/> ; la carte
    /// n'est pas mise en cache, le passage suivant la relit.</summary>
    private bool _autreJour;

    public AlmanaxService(LauncherConfig config, HttpClient http)
    {
        this.config = config;
        this.http = http;
    }

    /// <summary>Faux seulement quand la carte a une quête dont le numéro
    /// n'est pas le jour de <paramref name="jour"/> ; une carte sans quête
    /// est tenue pour du jour.</summary>
    public static bool EstDuJour(AlmanaxDuJour carte, DateTime jour)
    {
        return carte.Jour is not { } quete || quete.Numero == jour.Day;
    }

    /// <summary>La carte du jour, ou <c>null</c>.
    /// Jamais levée. Le cache est rangé par langue en même temps que par
    /// date.</summary>
    /// <param name="ct">Annule la lecture quand le garde s'arrête.</param>
    public async Task<AlmanaxDuJour?> GetAsync(CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(config.WebsiteUrl)) return null;

        var aujourdhui = HeureServeur.Maintenant.Date;
        var langue = Ui.Loc.Code;
        if (_connu is not null && _jourLu == aujourdhui && _langueLue == langue)
            return _connu;

        try
        {
            using var delai = CancellationTokenSource.CreateLinkedTokenSource(ct);
            delai.CancelAfter(Delai);
            var url = config.WebsiteUrl.TrimEnd('/') + "/api/launcher/almanax"
                    + "?langue=" + langue;
            using var reponse = await http.GetAsync(url, delai.Token);
            if (!reponse.IsSuccessStatusCode)
            {
                if (!_injoignable) Log.Warn(
                    $"Almanax : le site rend HTTP {(int)reponse.StatusCode}.");
                _injoignable = true;
                return null;
            }
            var carte = await reponse.Content.ReadFromJsonAsync<AlmanaxDuJour>(
                JsonOpts, delai.Token);
            _injoignable = false;
            // Une carte d'un autre jour n'est pas mise en cache : la prochaine
            // lecture retentera.
            if (carte is not null && !EstDuJour(carte, aujourdhui))
            {
                if (!_autreJour) Log.Warn($"Almanax : le site décrit le {carte.Jour?.Numero}, pas le " +
                             (aujourdhui.Day + " ; nouvelle lecture au prochain passage."));
                _autreJour = true;
                return carte;
            }
            _autreJour = false;
            if (carte is not null)
            {
                _connu = carte;
                _jourLu = aujourdhui;
                _langueLue = langue;
            }
            return carte;
        }
        catch (Exception e)
        {
            if (!_injoignable) Log.Warn("Almanax : site injoignable — " + e.Message);
            _injoignable = true;
            return null;
        }
    }

}

/// <summary>La présence d'un ami : l'état et le personnage joué. Tout
/// est facultatif.</summary>
public sealed class PresenceAmi
{
    [JsonPropertyName("etat")]
    public string Etat { get; set; } = "HorsLigne";

    [JsonPropertyName("personnage")]
    public string? Personnage { get; set; }

    [JsonPropertyName("niveau")]
    public int Niveau { get; set; }

    [JsonPropertyName("classeId")]
    public int ClasseId { get; set; }

    [JsonPropertyName("femme")]
    public bool Femme { get; set; }

    [JsonPropertyName("serveurId")]
    public int? ServeurId { get; set; }

    [JsonPropertyName("serveur")]
    public string? Serveur { get; set; }

    /// <summary>La pastille d'état ; hors ligne si l'état est inconnu.</summary>
    public EtatAmi Pastille =>
        Enum.TryParse(Etat, true, out EtatAmi e) ? e : EtatAmi.HorsLigne;

    public bool EstLa => Pastille is EtatAmi.Launcher or EtatAmi.EnJeu;
}

/// <summary>Un ami : son compte, son pseudo et sa présence.</summary>
public sealed class Ami
{
    [JsonPropertyName("compteId")]
    public int CompteId { get; set; }

    [JsonPropertyName("pseudo")]
    public string Pseudo { get; set; } = "";

    [JsonPropertyName("bloque")]
    public bool Bloque { get; set; }

    [JsonPropertyName("presence")]
    public PresenceAmi Presence { get; set; } = new();

    [JsonPropertyName("depuis")]
    public DateTime Depuis { get; set; }
}

/// <summary>Une conversation : l'aperçu du dernier message et le nombre
/// de non-lus.</summary>
public sealed class ConversationAmi
{
    [JsonPropertyName("compteId")]
    public int CompteId { get; set; }

    [JsonPropertyName("pseudo")]
    public string Pseudo { get; set; } = "";

    [JsonPropertyName("apercu")]
    public string Apercu { get; set; } = "";

    [JsonPropertyName("dernierId")]
    public long DernierId { get; set; }

    [JsonPropertyName("dernierLe")]
    public DateTime DernierLe { get; set; }

    [JsonPropertyName("dernierDeMoi")]
    public bool DernierDeMoi { get; set; }

    [JsonPropertyName("nonLus")]
    public int NonLus { get; set; }
}

/// <summary>Un message : l'expéditeur, le sens, la date de création, le
/// contenu et son origine.</summary>
public sealed class MessageAmi
{
    [JsonPropertyName("id")]
    public long Id { get; set; }

    [JsonPropertyName("compteId")]
    public int CompteId { get; set; }

    [JsonPropertyName("pseudo")]
    public string Pseudo { get; set; } = "";

    [JsonPropertyName("deMoi")]
    public bool DeMoi { get; set; }

    [JsonPropertyName("creeLe")]
    public DateTime CreeLe { get; set; }

    [JsonPropertyName("contenu")]
    public string Contenu { get; set; } = "";

    [JsonPropertyName("origine")]
    public string Origine { get; set; } = "Launcher";

    /// <summary>Vrai quand ce message a été écrit depuis le jeu.</summary>
    public bool EcritDepuisLeJeu => string.Equals(Origine, "Jeu", StringComparison.OrdinalIgnoreCase);

    [JsonPropertyName("lu")]
    public bool Lu { get; set; }
}

/// <summary>L'état de la messagerie : le réglage d'ouverture, les amis,
/// les conversations, les messages et les limites.</summary>
public sealed class EtatAmis
{
    [JsonPropertyName("ouverture")]
    public string Ouverture { get; set; } = "Tous";

    public OuvertureMessagerie Reglage =>
        Enum.TryParse(Ouverture, true, out OuvertureMessagerie o) ? o : OuvertureMessagerie.Tous;

    [JsonPropertyName("amis")]
    public List<Ami> Amis { get; set; } = new();

    [JsonPropertyName("conversations")]
    public List<ConversationAmi> Conversations { get; set; } = new();

    [JsonPropertyName("messages")]
    public List<MessageAmi> Messages { get; set; } = new();

    [JsonPropertyName("nonLus")]
    public int NonLus { get; set; }

    [JsonPropertyName("contenuMaximum")]
    public int ContenuMaximum { get; set; } = 512;

    [JsonPropertyName("relationsMaximum")]
    public int RelationsMaximum { get; set; } = 200;

    [JsonPropertyName("curseur")]
    public long Curseur { get; set; }
}

/// <summary>Le résultat d'une recherche : existe-t-il, est-il déjà
/// ami.</summary>
public sealed class RechercheAmi
{
    [JsonPropertyName("trouve")]
    public bool Trouve { get; set; }

    [JsonPropertyName("compteId")]
    public int CompteId { get; set; }

    [JsonPropertyName("pseudo")]
    public string Pseudo { get; set; } = "";

    [JsonPropertyName("dejaAmi")]
    public bool DejaAmi { get; set; }

    [JsonPropertyName("bloque")]
    public bool Bloque { get; set; }
}

/// <summary>Ce que renvoie l'envoi : le refus éventuel, le compte
/// concerné et le message envoyé.</summary>
public sealed record ResultatEnvoiAmis(
    RefusAmis Refus,
    int CompteId = 0,
    MessageAmi? Message = null)
{
    public bool Ok => Refus == RefusAmis.Aucun;
}
