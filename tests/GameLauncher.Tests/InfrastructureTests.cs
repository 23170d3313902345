/*
 * Checks four shared pieces: brand placeholders in texts, translation lookup by language, reading
 * launcher protocol links from command-line arguments, and incident logging to the log file. A
 * test that switches the language restores French in a finally block.
 */
using GameLauncher.Core;
using GameLauncher.Ui;
using Xunit;

namespace GameLauncher.Tests;

public class InfrastructureTests
{
    [Fact]
    public void LesTextesPortentLaMarqueEtAccordentLaMonnaie()
    {
        var m = Marque.Actuelle;
        // The expected text is built from the same Marque properties, and {accord:a|b} resolves
        // through Accord. The test therefore holds for any brand rather than one fixed wording.
        Assert.Equal($"{m.Nom} : 3 {m.MonnaiePluriel} {m.Accord("gagnés", "gagnées")}, {m.DeMonnaie}, 1 {m.MonnaieSingulier}",
            Marque.Texte("{marque} : 3 {monnaie} {accord:gagnés|gagnées}, {de.monnaie}, 1 {monnaie.un}"));
    }

    [Fact]
    public void LaTraductionSuitLaLangueEtMontreLaCleInconnue()
    {
        try
        {
            Loc.Changer("en");
            Assert.Equal("Welcome to " + Marque.Actuelle.Nom + ".", Loc.T("accueil.titre"));
            // An unknown key comes back wrapped in square brackets instead of failing.
            Assert.Equal("[cle.inconnue]", Loc.T("cle.inconnue"));
        }
        finally { Loc.Changer("fr"); }
        Assert.Equal("Aide", Loc.T("onglet.aide"));
    }

    [Fact]
    public void UnLienOuvreSaPageEtPorteUnCodeValide()
    {
        string p = Marque.Actuelle.Protocole;
        // A leading flag argument is skipped, and the page name is still recognised with the "//"
        // form, a trailing slash and a query string.
        Assert.Equal(PageDemandee.Boutique, ProtocoleLauncher.Lire(["--tray", p + "://Boutique/?x=1"]));
        Assert.Equal(PageDemandee.Aucune, ProtocoleLauncher.Lire([p + ":inconnue"]));
        // A lowercase code is returned in upper case, while "AB1" is rejected and gives null.
        Assert.Equal("ABC234", ProtocoleLauncher.LireCode([p + ":grimoire/abc234"]));
        Assert.Null(ProtocoleLauncher.LireCode([p + ":grimoire/AB1"]));
    }

    [Fact]
    public void UnIncidentEstJournaliseSousSonIdentifiant()
    {
        string id = Log.Incident("Panne de test", new InvalidOperationException("boum"));
        // The returned identifier is eight uppercase hexadecimal digits. It appears in the log
        // file next to the exception's message.
        Assert.Matches("^[0-9A-F]{8}$", id);
        string journal = File.ReadAllText(Paths.LogFile);
        Assert.Contains(id, journal);
        Assert.Contains("boum", journal);
    }
}
