using System.Net;
using GameLauncher.Core;
using Xunit;

namespace GameLauncher.Tests;

/// <summary>La messagerie entre amis, vue par <see cref="AmisService"/> à travers un faux site.</summary>
public class AmisTests
{
    /// <summary>
    /// The site address ends with a slash, yet the asserted request addresses show a single slash
    /// before "api".
    /// </summary>
    private static AmisService Service(FauxServeur serveur)
        => new(new LauncherConfig { WebsiteUrl = "https://site.test/" }, serveur.Client());

    [Fact]
    public async Task LeVoletLitLaMessagerieEcritEtMarqueLu()
    {
        // Routes by path. Anything else, such as marking read, gets an unread count of zero.
        var serveur = new FauxServeur(requete => requete.RequestUri!.AbsolutePath switch
        {
            "/api/launcher/messagerie" => FauxServeur.Json("""
                {"ouverture":"AmisSeulement","nonLus":2,"curseur":41,
                 "amis":[{"compteId":7,"pseudo":"Kraz","presence":{"etat":"EnJeu","personnage":"Kraz","niveau":87}}],
                 "messages":[{"id":41,"compteId":7,"pseudo":"Kraz","contenu":"salut","origine":"Jeu"}]}
                """),
            "/api/launcher/messagerie/ecrire" => FauxServeur.Json("""{"resultat":"Aucun","compteId":7,"message":{"id":42,"deMoi":true,"contenu":"coucou"}}"""),
            _ => FauxServeur.Json("""{"nonLus":0}"""),
        });
        var service = Service(serveur);

        // 40 is the cursor from an earlier read. It is sent as depuis=40, and the reply moves the
        // cursor to 41.
        var etat = await service.EtatAsync(40);
        Assert.NotNull(etat);
        Assert.Equal((OuvertureMessagerie.AmisSeulement, 41L, 2), (etat.Reglage, etat.Curseur, etat.NonLus));
        Assert.True(etat.Amis[0].Presence.EstLa);
        Assert.True(etat.Messages[0].EcritDepuisLeJeu);

        var envoi = await service.EcrireAsync(7, "Kraz", "coucou");
        Assert.True(envoi.Ok);
        Assert.Equal(42, envoi.Message!.Id);
        Assert.Equal(0, await service.MarquerLuAsync(7, 42));

        Assert.Equal("https://site.test/api/launcher/messagerie?depuis=40", serveur.Requetes[0].Adresse);
        Assert.Contains("\"texte\":\"coucou\"", serveur.Requetes[1].Corps);
        Assert.Equal("https://site.test/api/launcher/messagerie/lu", serveur.Requetes[2].Adresse);
        Assert.Contains("\"jusquA\":42", serveur.Requetes[2].Corps);
    }

    [Fact]
    public async Task UnEnvoiRefuseDitPourquoi()
    {
        // The lambda captures this variable, so each reassignment below changes what the next
        // request receives.
        var reponse = FauxServeur.Statut(HttpStatusCode.Unauthorized);
        var service = Service(new FauxServeur(_ => reponse));

        Assert.Equal(RefusAmis.NonConnecte, (await service.EcrireAsync(7, null, "x")).Refus);
        reponse = FauxServeur.Statut(HttpStatusCode.InternalServerError);
        Assert.Equal(RefusAmis.Injoignable, (await service.EcrireAsync(7, null, "x")).Refus);
        reponse = FauxServeur.Json("""{"resultat":"AmisSeulement"}""");
        Assert.Equal(RefusAmis.AmisSeulement, (await service.EcrireAsync(7, null, "x")).Refus);
        // A result word the client does not know maps to Injoignable rather than failing.
        reponse = FauxServeur.Json("""{"resultat":"MotInconnuDuClient"}""");
        Assert.Equal(RefusAmis.Injoignable, (await service.EcrireAsync(7, null, "x")).Refus);
    }

    [Fact]
    public async Task BloquerRemplaceLAmitieEtRetirerEfface()
    {
        // Deleting a relation answers 204 with no body, and RetirerAsync still reports success.
        var serveur = new FauxServeur(requete => requete.Method == HttpMethod.Delete
            ? FauxServeur.Statut(HttpStatusCode.NoContent)
            : FauxServeur.Json("""{"resultat":"Aucun","compteId":7,"pseudo":"Kraz","aRemplaceUneAmitie":true}"""));
        var service = Service(serveur);

        var bloque = await service.BloquerAsync("kraz");
        Assert.Equal((true, 7, "Kraz", true), (bloque.Ok, bloque.CompteId, bloque.Pseudo, bloque.ARemplaceUneAmitie));
        Assert.True(await service.RetirerAsync(7));

        // The pseudo is sent as typed, in lowercase, while the service returns the casing from the
        // reply.
        Assert.Equal((HttpMethod.Post, "https://site.test/api/launcher/messagerie/bloquer", "{\"pseudo\":\"kraz\"}"), serveur.Requetes[0]);
        Assert.Equal((HttpMethod.Delete, "https://site.test/api/launcher/messagerie/relation/7", (string?)null), serveur.Requetes[1]);
    }
}
