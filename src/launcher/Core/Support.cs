using System.Text.Json.Serialization;

namespace GameLauncher.Core;

/// <summary>
/// Résumé léger d'un ticket de support — référence, sujet, état — tel que renvoyé par la
/// liste des tickets du compte, sans la conversation.
/// </summary>
public sealed class TicketResume
{
    [JsonPropertyName("reference")] public string Reference { get; set; } = "";
    [JsonPropertyName("categorie")] public int Categorie { get; set; }
    [JsonPropertyName("sujet")] public string Sujet { get; set; } = "";
    [JsonPropertyName("statut")] public int Statut { get; set; }
    [JsonPropertyName("creeLe")] public DateTime CreeLe { get; set; }
    [JsonPropertyName("dernierMessageLe")] public DateTime DernierMessageLe { get; set; }
    [JsonPropertyName("nonLu")] public bool NonLu { get; set; }
    [JsonPropertyName("messages")] public int Messages { get; set; }

    public StatutTicket Etat => (StatutTicket)Statut;
    public CategorieTicket Type => (CategorieTicket)Categorie;
}

/// <summary>Métadonnées d'une image jointe à un ticket.</summary>
public sealed class ImageTicket
{
    [JsonPropertyName("cle")] public string Cle { get; set; } = "";
    [JsonPropertyName("largeur")] public int Largeur { get; set; }
    [JsonPropertyName("hauteur")] public int Hauteur { get; set; }
    [JsonPropertyName("octets")] public int Octets { get; set; }
    [JsonPropertyName("nom")] public string Nom { get; set; } = "";
}
