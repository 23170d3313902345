namespace GameLauncher.Core;

/// <summary>
/// Les réglages de la page /ecran, portés par le serveur.
/// </summary>
public sealed class ReglagesEcran
{
    /// <summary>Cache la webcam pendant la pause.</summary>
    public bool PauseCacheWebcam { get; set; }

    // Disposition et options de la page.
    public string Disposition { get; set; } = "grand-chat";
    public bool Webcam { get; set; } = true;
    public bool Chat { get; set; } = true;
    public bool Alertes { get; set; } = true;
    public bool Compteurs { get; set; } = true;
    public bool Palier { get; set; } = true;
    public bool Logo { get; set; } = true;
    /// <summary>Le logo du serveur, s'il en a un.</summary>
    public bool LogoDuServeur { get; set; } = true;
    public string LogoCoin { get; set; } = "haut-gauche";
    public string LogoForme { get; set; } = "rond";
    public string LogoTaille { get; set; } = "moyen";
    public bool Bandeau { get; set; } = true;
    public bool Liseret { get; set; } = true;
    public string Objectif { get; set; } = "";
    public bool ObjectifVisible { get; set; } = true;
    public string ProchainLive { get; set; } = "";
    /// <summary>
    /// Ce qui se débloque pendant le live : "coffre" (le coffre générique), "ogrines" ou
    /// "probabilites".
    /// </summary>
    public string Deblocage { get; set; } = "coffre";
    /// <summary>Les minutes avant le live à partir desquelles le bloc « bientôt en ligne » s'affiche.</summary>
    public int MinutesBientot { get; set; } = 5;
    /// <summary>
    /// L'heure — HH:mm — à partir de laquelle « bientôt en ligne » s'affiche. Vide, ce sont les
    /// minutes qui comptent.
    /// </summary>
    public string HeureBientot { get; set; } = "";
    /// <summary>Les secondes pendant lesquelles les alertes restent à l'écran.</summary>
    public int DureeAlerte { get; set; } = 6;
    public ReglageAlerteEcran AlerteFollow { get; set; } = new ReglageAlerteEcran { Son = 16118 };
    public ReglageAlerteEcran AlerteSub { get; set; } = new ReglageAlerteEcran { Son = 16062 };
    public ReglageAlerteEcran AlerteOfferts { get; set; } = new ReglageAlerteEcran { Son = 29098 };
    public ReglageAlerteEcran AlerteKicks { get; set; } = new ReglageAlerteEcran { Son = 16101 };
    public ReglageAlerteEcran AlerteMonte { get; set; } = new ReglageAlerteEcran { Son = 16073, Volume = 60 };
    public ReglageAlerteEcran AlerteDebloque { get; set; } = new ReglageAlerteEcran { Son = 16067 };

    /// <summary>Ce qui est réglé pour un type d'alerte ; un type inconnu retombe sur "debloque".</summary>
    public ReglageAlerteEcran Alerte(string type) => type switch
    {
        "follow" => AlerteFollow,
        "sub" => AlerteSub,
        "offerts" => AlerteOfferts,
        "kicks" => AlerteKicks,
        "monte" => AlerteMonte,
        _ => AlerteDebloque,
    };

    /// <summary>Ce que le bilan de fin de live affiche.</summary>
    public bool BilanNiveaux { get; set; } = true;
    public bool BilanBoss { get; set; } = true;
    public bool BilanTeam { get; set; } = true;
    /// <summary>Les jours où le streamer prévoit de lancer.</summary>
    public string JoursDeLive { get; set; } = "";
    /// <summary>
    /// Les plages horaires du bloc « bientôt en ligne », par exemple "9-12,14-18".
    /// </summary>
    public string PlagesDeLive { get; set; } = "";

    /// <summary>L'image bientôt : le code et les horaires.</summary>
    public bool ImageCode { get; set; } = true;
    public bool ImageHoraires { get; set; } = true;
    public string Fond { get; set; } = "braises";

    public ReglagesEcran Copie()
    {
        ReglagesEcran copie = (ReglagesEcran)MemberwiseClone();
        copie.AlerteFollow = AlerteFollow.Copie();
        copie.AlerteSub = AlerteSub.Copie();
        copie.AlerteOfferts = AlerteOfferts.Copie();
        copie.AlerteKicks = AlerteKicks.Copie();
        copie.AlerteMonte = AlerteMonte.Copie();
        copie.AlerteDebloque = AlerteDebloque.Copie();
        return copie;
    }
    // Le fond de chaque écran.
    public string FondBientot { get; set; } = "veillee";
    public string FondPause { get; set; } = "braises";
    public string FondFin { get; set; } = "etoiles";
    // Le texte de chaque écran.
    public string BientotTitre { get; set; } = "";
    public string BientotPhrase { get; set; } = "";
    public string PauseTitre { get; set; } = "";
    public string PausePhrase { get; set; } = "";
    public string FinTitre { get; set; } = "";
    public string FinPhrase { get; set; } = "";
    // Ce que chaque écran montre encore.
    public bool BientotCompte { get; set; } = true;
    public bool BientotAtouts { get; set; } = true;
    public bool BientotPalier { get; set; } = true;
    public bool BientotCode { get; set; } = true;
    public bool BientotChat { get; set; } = true;
    public bool PauseLogo { get; set; } = true;
    public bool FinCompteurs { get; set; } = true;
    public bool FinPalier { get; set; } = true;
    public bool FinCode { get; set; } = true;
}

public sealed class ReglageAlerteEcran
{
    public bool Actif { get; set; } = true;
    /// <summary>L'identifiant du son — le catalogue des sons, dans SonsEcran.Liste.</summary>
    public int Son { get; set; }
    /// <summary>Le volume du son, 0 à 100.</summary>
    public int Volume { get; set; } = 80;

    public ReglageAlerteEcran Copie() => (ReglageAlerteEcran)MemberwiseClone();
}

/// <summary>
/// Les sons qu'une alerte peut jouer.
/// </summary>
public static class SonsEcran
{
    public static readonly IReadOnlyList<int> Liste =
    [
        16062, 16118, 29098, 16067, 16073, 16074,
        16101, 16099, 16042, 16011, 16112, 16119,
    ];
}
