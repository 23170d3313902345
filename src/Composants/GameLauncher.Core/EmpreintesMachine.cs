using System.Net.NetworkInformation;

namespace GameLauncher.Core;

/// <summary>
/// Les empreintes de cette machine : les MAC physiques de ses cartes
/// réseau, sans les interfaces virtuelles ni les adresses administrées
/// localement (bit 0x02 du premier octet).
///
/// Toutes les cartes réelles du poste forment l'ensemble.
/// </summary>
public static class EmpreintesMachine
{
    /// <summary>
    /// OUI des machines virtuelles : les adaptateurs en héritent, et
    /// protéger l'adresse d'un poste jetable n'apprend rien.
    /// </summary>
    private static readonly string[] PrefixesVirtuels =
    [
        "000569", "000C29", "001C14", "005056", // VMware
        "080027", "0A0027",                      // VirtualBox
        "00155D", "00163E",                      // Hyper-V, Xen
    ];

    /// <summary>
    /// Interfaces écartées par type d'abord, puis par description et nom
    /// (tunnels et adaptateurs virtuels).
    /// </summary>
    private static readonly NetworkInterfaceType[] TypesEcartes =
    [
        NetworkInterfaceType.Loopback,
        NetworkInterfaceType.Tunnel,
        NetworkInterfaceType.Ppp,
        NetworkInterfaceType.Unknown,
    ];

    private static readonly string[] MotsVirtuels =
    [
        "virtual", "vmware", "virtualbox", "hyper-v", "vethernet", "docker",
        "loopback", "tap-", "tun", "openvpn", "wireguard", "nordvpn",
        "expressvpn", "proton", "zerotier", "hamachi", "bluetooth",
        "wan miniport", "teredo", "6to4", "isatap", "pseudo",
    ];

    /// <summary>Les empreintes de ce poste, dédoublonnées et dans un ordre stable.</summary>
    public static IReadOnlyList<string> Lire()
    {
        var empreintes = new SortedSet<string>();
        try
        {
            foreach (var carte in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (TypesEcartes.Contains(carte.NetworkInterfaceType)) continue;
                var description = (carte.Description + " " + carte.Name).ToLowerInvariant();
                if (MotsVirtuels.Any(description.Contains)) continue;

                var adresse = Normaliser(carte.GetPhysicalAddress());
                // Bit 0x02 du premier octet : adresse administrée localement —
                // les générateurs de MAC aléatoires s'en servent pour que le
                // même appareil ne soit jamais reconnu d'un réseau à l'autre.
                if (adresse is null || EstAdministreeLocalement(adresse)) continue;
                if (PrefixesVirtuels.Contains(adresse[..6])) continue;
                empreintes.Add(adresse);
            }
        }
        catch
        {
            // Énumérer les cartes ne doit jamais gêner le joueur : la liste
            // part alors vide ou partielle.
        }
        return [.. empreintes];
    }

    /// <summary>Majuscules sans séparateurs, 6 octets exactement.</summary>
    private static string? Normaliser(PhysicalAddress? adresse)
    {
        var octets = adresse?.GetAddressBytes();
        if (octets is null || octets.Length != 6) return null;
        var texte = string.Concat(octets.Select(x => x.ToString("X2")));
        return texte == "000000000000" ? null : texte;
    }

    private static bool EstAdministreeLocalement(string adresse)
        => int.TryParse(adresse[..2], System.Globalization.NumberStyles.HexNumber, null, out var octet)
        && (octet & 0x02) != 0;
}
