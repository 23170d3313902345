using System.Net;
using System.Text;
using GameLauncher.Core;
using GameLauncher.Ui;
using Xunit;

namespace GameLauncher.Tests;

/// <summary>Les noms coupés entre leurs mots, la présence Discord, le pied de page et la mémoire des votes.</summary>
public class SocialTests
{
    private static readonly LauncherConfig Config = new() { WebsiteUrl = "https://site.test/" };

    // Une police à chasse fixe : un caractère vaut la moitié de la taille.
    private static double Mesure(string texte, double taille) => texte.Length * taille * 0.5;

    private static string Decrire(CoupeDesNoms.Disposition d)
        => d.Taille.ToString(System.Globalization.CultureInfo.InvariantCulture) + " : " + string.Join(" | ", d.Lignes);

    [Fact]
    public void UnNomSeCoupeEntreSesMotsEtGardeSesNombres()
    {
        // A number and the × sign stay joined to the word before them. A given prefix stays glued
        // to what follows it, so the name makes one group.
        var groupes = CoupeDesNoms.Groupes("Anneau de Kardorim 2 × 3");
        Assert.Equal(["Anneau", "de", "Kardorim 2 × 3"], groupes);
        Assert.Equal(["Parchemin de titre"], CoupeDesNoms.Groupes("Parchemin de titre", prefixe: "Parchemin de"));

        // Sur une ligne en réduisant la taille tant qu'on reste au-dessus du minimum d'une ligne.
        var uneLigne = CoupeDesNoms.Disposer(groupes, 150, 2, 14, 12, 10, Mesure);
        Assert.Equal("12.5 : Anneau de Kardorim 2 × 3", Decrire(uneLigne));

        // Sinon deux lignes équilibrées à la taille de base.
        var deux = CoupeDesNoms.Disposer(groupes, 100, 2, 14, 12, 10, Mesure);
        Assert.Equal("14 : Anneau de | Kardorim 2 × 3", Decrire(deux));

        // Rien ne tient : remplissage au plancher, sans jamais couper un groupe.
        var plancher = CoupeDesNoms.Disposer(groupes, 40, 2, 14, 12, 10, Mesure);
        Assert.Equal("10 : Anneau | de | Kardorim 2 × 3", Decrire(plancher));
    }

    [Fact]
    public async Task LaPresenceDiscordEchangeDesTramesEnteteDeHuitOctets()
    {
        using var tube = new MemoryStream();
        await PresenceDiscord.EcrireAsync(tube, 3, new { v = 1 }, default);
        var octets = tube.ToArray();
        // Header: opcode as a 32-bit little-endian integer, then the body length, 7.
        Assert.Equal(new byte[] { 3, 0, 0, 0, 7, 0, 0, 0 }, octets[..8]);
        Assert.Equal("{\"v\":1}", Encoding.UTF8.GetString(octets, 8, 7));

        tube.Position = 0;
        var (code, contenu) = await PresenceDiscord.LireAsync(tube, default);
        Assert.Equal((3, 1), (code, contenu.GetProperty("v").GetInt32()));

        // Une longueur aberrante est refusée avant toute lecture du corps.
        using var geante = new MemoryStream([1, 0, 0, 0, 0, 0, 2, 0]);
        await Assert.ThrowsAsync<InvalidDataException>(() => PresenceDiscord.LireAsync(geante, default));
    }

    [Fact]
    public async Task LaPopulationSeLitSurLeSiteEtSeTaitQuandIlNeRepondPas()
    {
        var enPanne = false;
        var serveur = new FauxServeur(_ => enPanne
            ? FauxServeur.Statut(HttpStatusCode.BadGateway)
            : FauxServeur.Json("{\"enLigne\":true,\"joueurs\":214}"));
        var service = new PopulationService(Config, serveur.Client());

        Assert.Equal(new PopulationPublique(true, 214), await service.LireAsync());
        Assert.Equal("https://site.test/api/launcher/population", serveur.Requetes[0].Adresse);
        enPanne = true;
        // A 502 yields null, not a zero count.
        Assert.Null(await service.LireAsync());
    }

    [Fact]
    public void LesVotesAnnoncesSurviventAuRelaisUneSeuleFoisEtPasTropTard()
    {
        var chemin = Path.Combine(Paths.DataDir, "votes-test.json");
        var maintenant = new DateTime(2026, 5, 1, 12, 0, 0, DateTimeKind.Utc);

        // Reprendre consumes the record: a second read finds nothing.
        MemoireDesVotes.Enregistrer(chemin, ["rpg", "serveurprive"], maintenant);
        Assert.Equal(["rpg", "serveurprive"], MemoireDesVotes.Reprendre(chemin, maintenant.AddMinutes(1)).Order());
        Assert.Empty(MemoireDesVotes.Reprendre(chemin, maintenant.AddMinutes(1)));

        MemoireDesVotes.Enregistrer(chemin, ["rpg"], maintenant);
        // A record read an hour later is discarded.
        Assert.Empty(MemoireDesVotes.Reprendre(chemin, maintenant.AddHours(1)));
    }
}
