namespace GameLauncher.Core;

/// <summary>
/// Le chat d'un live Kick, tel que le site le relaie : les messages arrivés après le curseur demandé.
/// </summary>
public sealed class ChatDuLive
{
    public List<MessageDuChat> Messages { get; set; } = [];

    /// <summary>Le curseur à redonner en <c>apres</c> pour ne recevoir que la suite.</summary>
    public long Dernier { get; set; }
}

public sealed class MessageDuChat
{
    public string Auteur { get; set; } = "";
    public string Texte { get; set; } = "";
}

/// <summary>Le compte Kick du joueur : relié ou pas, et sous quel pseudo.</summary>
public sealed class EtatConnexionKick
{
    public bool Lie { get; set; }
    public string? Pseudo { get; set; }
}

/// <summary>
/// La réponse à une demande de liaison Kick : l'adresse d'autorisation à ouvrir dans le navigateur, ou la
/// clé du message d'erreur.
/// </summary>
public sealed class DemandeConnexionKick
{
    public string? Adresse { get; set; }
    public string? Message { get; set; }
}

/// <summary>La réponse à un message écrit dans le chat : passé, ou la clé de l'erreur.</summary>
public sealed class EnvoiDuChat
{
    public bool Ok { get; set; }
    public string? Message { get; set; }
}
