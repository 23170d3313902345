/*
 * Enumerations for the launcher core, each a closed set of outcomes, states or choices. None gives
 * its members explicit values, so each member's integer is its position counting from zero. Adding
 * a member in the middle or reordering members therefore changes the numbers of later members for
 * any code that stores or compares them as integers.
 */
namespace GameLauncher.Core;

/// <summary>
/// Implicit values run from Bug = 0 to Autre = 5.
/// </summary>
public enum CategorieTicket
{
    Bug,
    Blocage,
    Boutique,
    Compte,
    Joueur,
    Autre,
}

public enum EtapeClientTs
{
    Manifeste,
    Index,
    Verification,
    Telechargement,
    Pose,
}

public enum EtatAmi
{
    HorsLigne,
    Launcher,
    Absent,
    EnJeu,
}

public enum EtatDAme
{
    ACapturer,
    EnReserve,
    Rendue,
}

public enum EtatLangue
{
    Disponible,
    NonPubliee,
    Manquante,
    Incomplete,
}

public enum IssueBoutique
{
    Ok,
    HorsLigne,
    SansSession,
    Indisponible,
}

public enum IssueLectureBon
{
    Ok,
    PasUnBon,
    Refuse,
    Injoignable,
}

public enum OperationDePose
{
    Remplacer,
    Supprimer,
}

public enum OuvertureMessagerie
{
    Tous,
    AmisSeulement,
    Personne,
}

public enum PageDemandee
{
    Aucune,
    Parrainage,
    Abonnement,
    Encyclopedie,
    Boutique,
    Grimoire,
    Compte,
    Aide,
}

public enum PlaceALaRelance
{
    Ecran,
    Reduite,
    Zone,
}

/// <summary>
/// Implicit values run from Format = 0 to Application = 6, so inserting a reason before Application
/// moves it to 7.
/// </summary>
public enum RaisonDEchec
{
    Format,
    Chemin,
    Empreinte,
    Reseau,
    Espace,
    Verrou,
    Application,
}

public enum RaisonLecture
{
    Ok,
    PasConnecte,
    Injoignable,
}

/// <summary>
/// Aucune comes first, so it is the default (0) of any field of this type that is never assigned.
/// </summary>
public enum RecuperationClientTs
{
    Aucune,
    Achevee,
    Annulee,
}

/// <summary>
/// Aucun is 0, which makes it the default of an unassigned field; CarnetPlein, as the fifteenth
/// member, is 14.
/// </summary>
public enum RefusAmis
{
    Aucun,
    Injoignable,
    NonConnecte,
    PseudoInconnu,
    SoiMeme,
    Vide,
    Sanctionne,
    VousAvezBloque,
    VousEtesBloque,
    AmisSeulement,
    Ferme,
    TropVite,
    SansReponse,
    DejaPresente,
    CarnetPlein,
}

/// <summary>
/// Aucun is 0 and therefore the default; DiscordNonLie is 10.
/// </summary>
public enum RefusSupport
{
    Aucun,
    Injoignable,
    NonConnecte,
    TexteVide,
    TropDeTicketsOuverts,
    TropVite,
    TropDImages,
    ImageRefusee,
    TicketIntrouvable,
    TicketTropAncien,
    DiscordNonLie,
}

public enum ResultatMotDePasse
{
    Change,
    ActuelIncorrect,
    TropDeTentatives,
    Regles,
    Identique,
    Echec,
    Indisponible,
}

/// <summary>
/// Ok is the first member, so a SessionResult field left unassigned reads as Ok.
/// </summary>
public enum SessionResult
{
    Ok,
    BadCredentials,
    TooManyAttempts,
    Offline,
    NoDevice,
}

public enum StatutTicket
{
    Ouvert,
    AttenteJoueur,
    Ferme,
}
