using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GameLauncher.Core;

/// <summary>
/// Mesure courante d'une mise à jour du client.
/// </summary>
public sealed record ProgressionClientTs(
    EtapeClientTs Etape,
    long Octets,
    long OctetsPrevus,
    int LotsFaits,
    int LotsPrevus,
    string? Famille = null);

/// <summary>Bilan d'une mise à jour du client.</summary>
public sealed record BilanClientTs(
    string Version,
    bool DejaAJour,
    RecuperationClientTs Recuperation,
    int Ecrits,
    int Supprimes,
    int LotsEntiers,
    int LotsPartiels,
    long OctetsTelecharges);

/// <summary>
/// Source alternative passant par le relais.
/// </summary>
public sealed record SourceDuRelais(Uri Base, HttpClient Http);

/// <summary>
/// Options du pilote client du Launcher.
/// </summary>
public sealed class OptionsClientTs
{
    public required string Racine { get; init; }
    public required Uri Base { get; init; }
    public required HttpClient Http { get; init; }
    public SourceDuRelais? Relais { get; init; }
    public bool Reparer { get; init; }
    public int Simultanes { get; init; } = 4;
    public int Essais { get; init; } = 3;
    public TimeSpan DelaiInactivite { get; init; } = TimeSpan.FromSeconds(30);
    public double SeuilEntier { get; init; } = 0.5;
    public Func<long>? DebitPermis { get; init; }
    public IProgress<ProgressionClientTs>? Progression { get; init; }
    public Func<int, string, OperationDePose, Task>? SurOperation { get; init; }
    public Action<string>? Journal { get; init; }
    public Func<string>? Acces { get; init; }
}
