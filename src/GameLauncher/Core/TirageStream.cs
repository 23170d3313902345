/*
 * Plain mutable state of one streamer-space draw, with no logic of its own; Etat starts as
 * "ouvert" and Gagnant stays null until assigned.
 */
namespace GameLauncher.Core;

/// <summary>
/// L'état d'un tirage de l'espace streamer.
/// </summary>
public sealed class TirageStream
{
    public long Numero { get; set; }
    public string Mot { get; set; } = "";
    public int Lot { get; set; }
    public DateTime Fin { get; set; }
    public int Participants { get; set; }
    public List<string> Derniers { get; set; } = new();
    public string Etat { get; set; } = "ouvert";
    public string? Gagnant { get; set; }
}
