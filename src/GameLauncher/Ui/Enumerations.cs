/*
 * Choices for interface views; members take implicit values from zero in declaration order.
 */
namespace GameLauncher.Ui;

public enum FormeDeCourbe
{
    Colonnes,
    Aire,
    Prix,
}

public enum GenrePalier
{
    Votes,
    Filleuls,
}

public enum SousOngletBoutique
{
    Ogrines,
    Jeu,
}

public enum VueDeLEncyclopedie
{
    Objets,
    Grimoire,
    Atelier,
    Marche,
    Wiki,
}
