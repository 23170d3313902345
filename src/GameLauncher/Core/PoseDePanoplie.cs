namespace GameLauncher.Core;

/// <summary>
/// Équiper une panoplie dans le grimoire : combien de ses pièces le build portera, et où poser les pièces
/// cochées sans déloger celles de la panoplie déjà en place.
/// </summary>
public static class PoseDePanoplie
{
    /// <summary>Les pièces de la panoplie portées une fois les cochées équipées.</summary>
    public static int PiecesApres(IEnumerable<int> portees, IEnumerable<int> cochees, IReadOnlySet<int> panoplie)
        => portees.Concat(cochees).Where(panoplie.Contains).Distinct().Count();

    /// <summary>
    /// Les poses (emplacement, objet) des pièces, dans leur ordre : chacune prend le premier de ses emplacements
    /// qui est libre, sinon le premier dont l'objet n'est pas de la panoplie. Une pièce déjà portée, ou sans
    /// place, n'est pas posée.
    /// </summary>
    public static List<(int Emplacement, int Objet)> Placer(Dictionary<int, int> portees,
        IEnumerable<(int Id, IReadOnlyList<int> Emplacements)> pieces, IReadOnlySet<int> panoplie)
    {
        var occupes = new Dictionary<int, int>(portees);
        var poses = new List<(int, int)>();
        foreach (var (id, emplacements) in pieces)
        {
            if (occupes.ContainsValue(id)) continue;
            int? place = emplacements.Where(e => occupes.GetValueOrDefault(e) <= 0).Cast<int?>().FirstOrDefault()
                ?? emplacements.Where(e => !panoplie.Contains(occupes[e])).Cast<int?>().FirstOrDefault();
            if (place is not { } emplacement) continue;
            occupes[emplacement] = id;
            poses.Add((emplacement, id));
        }
        return poses;
    }
}
