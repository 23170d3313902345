using System.Net;
using System.Text.Json;
using GameLauncher.Core;
using Xunit;

namespace GameLauncher.Tests;

/// <summary>Les mesures de la boutique : envoyées par lots, et seulement pour un joueur connecté.</summary>
public class MesuresBoutiqueTests
{
    private static (MesuresBoutique Mesures, FauxServeur Serveur, TaskCompletionSource<string> Envoi) Mesures(bool connecte)
    {
        var envoi = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        var serveur = new FauxServeur(r =>
        {
            envoi.TrySetResult(r.Content!.ReadAsStringAsync().Result);
            return FauxServeur.Statut(HttpStatusCode.NoContent);
        });
        var mesures = new MesuresBoutique(new LauncherConfig { WebsiteUrl = "https://site.test" }, serveur.Client(), () => "fr")
        {
            Connecte = () => connecte,
        };
        return (mesures, serveur, envoi);
    }

    [Fact]
    public async Task UnLotPleinPartDeLuiMemeVersLeSite()
    {
        var (mesures, serveur, envoi) = Mesures(connecte: true);

        for (var i = 1; i <= 25; i++) mesures.PackChoisi(i);

        var corps = await envoi.Task.WaitAsync(TimeSpan.FromSeconds(5));
        Assert.Equal("https://site.test/api/launcher/boutique/mesures", serveur.Requetes.Single().Adresse);
        using var json = JsonDocument.Parse(corps);
        Assert.Equal("fr", json.RootElement.GetProperty("langue").GetString());
        Assert.Equal(25, json.RootElement.GetProperty("evenements").GetArrayLength());
    }

    [Fact]
    public async Task LaMemePageRevueAussitotNEstCompteeQuUneFois()
    {
        var (mesures, _, envoi) = Mesures(connecte: true);

        mesures.Onglet();
        mesures.Onglet();
        mesures.Categorie(4);
        mesures.PackChoisi(0);
        await mesures.EnvoyerAsync();

        using var json = JsonDocument.Parse(await envoi.Task.WaitAsync(TimeSpan.FromSeconds(5)));
        Assert.Equal(["/launcher/boutique", "/launcher/boutique/jeu/categorie/4"],
            json.RootElement.GetProperty("evenements").EnumerateArray().Select(e => e.GetProperty("chemin").GetString()));
    }

    [Fact]
    public async Task SansSessionRienNEstMesure()
    {
        var (mesures, serveur, _) = Mesures(connecte: false);

        for (var i = 1; i <= 30; i++) mesures.PackChoisi(i);
        await mesures.EnvoyerAsync();

        Assert.Empty(serveur.Requetes);
    }
}
