namespace GameLauncher.Core;

/// <summary>
/// L'état de la page /ecran de l'espace streamer : ce qu'elle montre, ses réglages et l'adresse à
/// copier.
/// </summary>
public sealed class EcranStream
{
    public string Affiche { get; set; } = "jeu"; // jeu | bientot | pause

    /// <summary>
    /// La fin du compte à rebours « bientôt en ligne », en UTC, ou null.
    /// </summary>
    public DateTime? BientotFin { get; set; }

    /// <summary>Le mode d'essai de l'écran.</summary>
    public bool Essai { get; set; }

    public ReglagesEcran Reglages { get; set; } = new();

    public string? Fond { get; set; }
    public string Adresse { get; set; } = "";
}
