/*
 * Builds fixed sample data for the encyclopedia screen: a search result list, a detail sheet for
 * each listed item picked by its id, and a rail of category chips. The class has no fields, so
 * each call creates new objects and shares no state with earlier calls. Callers pass folder paths
 * for icons, for large images and for monster portraits. Every image path is built by Icone, and a
 * blank folder gives null images without dropping any entry. The 18 ids in Recherche match the 18
 * cases in Fiche, so a sheet can be opened from any result. In Rail, each chip key has either a
 * Type or a Categorie, and the "divers" chip has no icon.
 */
using System.Collections.Generic;
using System.IO;
using GameLauncher.Core;

namespace GameLauncher.Ui;

/// <summary>
/// Données de maquette de l'Encyclopédie : résultats de recherche, fiches d'objets
/// et bandeau de puces.
/// </summary>
internal static class EncyclopedieMaquette
{
    /// <summary>
    /// Returns the folder joined with the id plus ".png", using Path.Combine. For example, a folder
    /// "icons" and an id of "16041" give "icons" + separator + "16041.png". It returns null when
    /// the folder is null, empty or only whitespace, or when the id is null. This lets the screen
    /// run with no image folder set up and simply show nothing where an image would go.
    /// </summary>
    private static string? Icone(string dossier, string? iconId)
        => string.IsNullOrWhiteSpace(dossier) || iconId is null ? null : Path.Combine(dossier, iconId + ".png");

    /// <summary>
    /// Total is a fixed 18 and is not counted from Objets. It matches the 18 entries below, so
    /// adding or removing an entry means updating Total by hand. Only the item Icone goes through
    /// the icones folder. Each effect's Icone is a bare key such as "strength" or "vitality", and
    /// it is null for lines like the Pods or "5952" ones. Effets may also be an empty list, as for
    /// 384.
    /// </summary>
    internal static ResultatRecherche Recherche(string icones) => new()
    {
        Total = 18,
        Objets = new List<ObjetTrouve>
        {
            new()
            {
                // Effect texts are stored already formatted for display, ranges included, such as
                // "16 à 25 Force". Malus is false on every result line except the wisdom line of
                // 2440. The icon ids given to Icone are separate numbers from the item Id, so 2411
                // uses "16041".
                Id = 2411, Nom = "Coiffe du Bouftou", Niveau = 20, Type = "Chapeau",
                Panoplie = "Panoplie du Bouftou", Icone = Icone(icones, "16041"),
                Effets = new()
                {
                    new() { TexteDuSite = "16 à 25 Force", Icone = "strength", Malus = false },
                    new() { TexteDuSite = "16 à 25 Intelligence", Icone = "intelligence", Malus = false }
                }
            },
            new()
            {
                Id = 2414, Nom = "Cape Bouffante", Niveau = 20, Type = "Cape",
                Panoplie = "Panoplie du Bouftou", Icone = Icone(icones, "17044"),
                Effets = new()
                {
                    new() { TexteDuSite = "161 à 200 Initiative", Icone = "initiative", Malus = false },
                    new() { TexteDuSite = "21 à 30 Vitalité", Icone = "vitality", Malus = false }
                }
            },
            new()
            {
                Id = 2416, Nom = "Marteau du Bouftou", Niveau = 20, Type = "Marteau",
                Panoplie = "Panoplie du Bouftou", Icone = Icone(icones, "7023"),
                Effets = new()
                {
                    new() { TexteDuSite = "4 à 8 (dommages Feu)", Icone = "intelligence", Malus = false },
                    new() { TexteDuSite = "4 à 8 (dommages Terre)", Icone = "strength", Malus = false },
                    new() { TexteDuSite = "1 Invocations", Icone = "summonableCreaturesBoost", Malus = false },
                    new() { TexteDuSite = "7 à 10 Vitalité", Icone = "vitality", Malus = false }
                }
            },
            new()
            {
                Id = 2419, Nom = "Anneau de Bouze le Clerc", Niveau = 20, Type = "Anneau",
                Panoplie = "Panoplie du Bouftou", Icone = Icone(icones, "9044"),
                Effets = new()
                {
                    new() { TexteDuSite = "21 à 30 Vitalité", Icone = "vitality", Malus = false },
                    new() { TexteDuSite = "71 à 100 Initiative", Icone = "initiative", Malus = false }
                }
            },
            new()
            {
                Id = 2422, Nom = "Boufbottes", Niveau = 20, Type = "Bottes",
                Panoplie = "Panoplie du Bouftou", Icone = Icone(icones, "11026"),
                Effets = new()
                {
                    new() { TexteDuSite = "11 à 15 Puissance", Icone = "damagesPercent", Malus = false },
                    new() { TexteDuSite = "16 à 20 Vitalité", Icone = "vitality", Malus = false }
                }
            },
            new()
            {
                Id = 2425, Nom = "Amulette du Bouftou", Niveau = 20, Type = "Amulette",
                Panoplie = "Panoplie du Bouftou", Icone = Icone(icones, "1048"),
                Effets = new()
                {
                    new() { TexteDuSite = "7 à 10 Force", Icone = "strength", Malus = false },
                    new() { TexteDuSite = "7 à 10 Intelligence", Icone = "intelligence", Malus = false },
                    new() { TexteDuSite = "11 à 15 Vitalité", Icone = "vitality", Malus = false }
                }
            },
            new()
            {
                Id = 2428, Nom = "Ceinture du Bouftou", Niveau = 20, Type = "Ceinture",
                Panoplie = "Panoplie du Bouftou", Icone = Icone(icones, "10029"),
                Effets = new()
                {
                    new() { TexteDuSite = "401 à 500 Pods", Icone = null, Malus = false },
                    new() { TexteDuSite = "11 à 15 Intelligence", Icone = "intelligence", Malus = false },
                    new() { TexteDuSite = "11 à 15 Force", Icone = "strength", Malus = false }
                }
            },
            new()
            {
                Id = 7754, Nom = "Dofus Ocre", Niveau = 6, Type = "Dofus", Panoplie = null,
                Icone = Icone(icones, "23012"),
                Effets = new()
                {
                    new() { TexteDuSite = "1 PA", Icone = "actionPoints", Malus = false }
                }
            },
            new()
            {
                Id = 384, Nom = "Laine de Bouftou", Niveau = 19, Type = "Laine", Panoplie = null,
                Icone = Icone(icones, "57056"),
                Effets = new()
            },
            new()
            {
                Id = 694, Nom = "Dofus Pourpre", Niveau = 6, Type = "Dofus", Panoplie = null,
                Icone = Icone(icones, "23001"),
                Effets = new()
                {
                    new() { TexteDuSite = "80 Puissance", Icone = "damagesPercent", Malus = false }
                }
            },
            new()
            {
                Id = 737, Nom = "Dofus Émeraude", Niveau = 6, Type = "Dofus", Panoplie = null,
                Icone = Icone(icones, "23002"),
                Effets = new()
                {
                    new() { TexteDuSite = "200 Vitalité", Icone = "vitality", Malus = false }
                }
            },
            new()
            {
                Id = 739, Nom = "Dofus Turquoise", Niveau = 6, Type = "Dofus", Panoplie = null,
                Icone = Icone(icones, "23003"),
                Effets = new()
                {
                    new() { TexteDuSite = "10% Critique", Icone = "criticalHit", Malus = false },
                    new() { TexteDuSite = "5952", Icone = null, Malus = false }
                }
            },
            new()
            {
                Id = 972, Nom = "Dofus Cawotte", Niveau = 6, Type = "Dofus", Panoplie = null,
                Icone = Icone(icones, "23006"),
                Effets = new()
                {
                    new() { TexteDuSite = "60 Sagesse", Icone = "wisdom", Malus = false }
                }
            },
            new()
            {
                Id = 6980, Nom = "Dofus Vulbis", Niveau = 6, Type = "Dofus", Panoplie = null,
                Icone = Icone(icones, "23004"),
                Effets = new()
                {
                    new() { TexteDuSite = "1 PM", Icone = "movementPoints", Malus = false }
                }
            },
            new()
            {
                Id = 2438, Nom = "Boufcoiffe Royale", Niveau = 50, Type = "Chapeau",
                Panoplie = "Panoplie du Bouftou Royal", Icone = Icone(icones, "16042"),
                Effets = new()
                {
                    new() { TexteDuSite = "1 à 70 Force", Icone = "strength", Malus = false },
                    new() { TexteDuSite = "1 à 70 Intelligence", Icone = "intelligence", Malus = false }
                }
            },
            new()
            {
                Id = 2440, Nom = "Epée Royale du Bouftou", Niveau = 70, Type = "Épée",
                Panoplie = "Panoplie du Bouftou Royal", Icone = Icone(icones, "6030"),
                Effets = new()
                {
                    new() { TexteDuSite = "4 à 8 (dommages Air)", Icone = "agility", Malus = false },
                    new() { TexteDuSite = "4 à 8 (dommages Eau)", Icone = "chance", Malus = false },
                    new() { TexteDuSite = "4 à 8 (dommages Feu)", Icone = "intelligence", Malus = false },
                    new() { TexteDuSite = "4 à 8 (dommages Terre)", Icone = "strength", Malus = false },
                    new() { TexteDuSite = "-11 à -60 Sagesse", Icone = "wisdom", Malus = true },
                    new() { TexteDuSite = "1 à 10 Vitalité", Icone = "vitality", Malus = false }
                }
            },
            new()
            {
                Id = 2441, Nom = "Anneau Royal du Bouftou", Niveau = 30, Type = "Anneau",
                Panoplie = "Panoplie du Bouftou Royal", Icone = Icone(icones, "9046"),
                Effets = new()
                {
                    new() { TexteDuSite = "1 à 60 Vitalité", Icone = "vitality", Malus = false }
                }
            },
            new()
            {
                Id = 2442, Nom = "Boufbottes Royales", Niveau = 50, Type = "Bottes",
                Panoplie = "Panoplie du Bouftou Royal", Icone = Icone(icones, "11030"),
                Effets = new()
                {
                    new() { TexteDuSite = "1 à 70 Vitalité", Icone = "vitality", Malus = false },
                    new() { TexteDuSite = "2 à 8 Dommages", Icone = "damage", Malus = false }
                }
            }
        }
    };

    /// <summary>
    /// Fiche de maquette pour les objets qu'elle couvre ; null sinon.
    /// </summary>
    internal static FicheEncyclopedie? Fiche(int id, string icones, string hd, string portraits)
    {
        // Covers the same 18 ids as Recherche and returns null for any other id. That includes
        // 2443, 2444 and 2445, which appear only in the royal set lists. icones feeds Icone and
        // the ingredient and set icons, hd feeds IconeHd, and portraits feeds each ButinDetail
        // Image. Only 2416 and 2440 fill Arme through ArmeMaquette. ArmeMaquette writes the PA
        // value with invariant culture, sets PO to "1" and passes the crit text through as given.
        // Those two ids also split their lines into Dommages and Effets with titles, while the
        // other sheets put everything in Effets. Each loot line has TauxMin equal to TauxMax.
        // Dofus sheets and 384 have no Recette and no PanoplieObjets.
        return id switch
        {
            // Coiffe du Bouftou (2411) : emplacement, résumé d'hôtel de vente,
            // recette 4 ingrédients, butin 2324 100 + 148 50, panoplie 7.
            2411 => new FicheEncyclopedie
            {
                Id = 2411, Nom = "Coiffe du Bouftou", Niveau = 20, Type = "Chapeau", Poids = 15,
                Emplacements = new() { 6 },
                Hdv = new ResumeHdv { Detail = true, PrixSemaine = 18500L, Lot = 1, VariationPct = -8, Ventes30j = 12, LotsEnVente = 4 },
                Panoplie = "Panoplie du Bouftou",
                Description = "Ce superbe chapeau permet à son porteur de gagner force et intelligence si ce dernier parvient à s'accommoder de l'odeur.",
                Icone = Icone(icones, "16041"), IconeHd = Icone(hd, "16041"),
                Effets = new()
                {
                    new() { TexteDuSite = "16 à 25 Force", Icone = "strength", Malus = false },
                    new() { TexteDuSite = "16 à 25 Intelligence", Icone = "intelligence", Malus = false }
                },
                ConditionsLignes = null,
                Recette = new RecetteObjet
                {
                    Metier = "Tailleur",
                    Ingredients = new()
                    {
                        new() { Id = 2448, Nom = "Cervelle de Bouftou", Icone = Icone(icones, "15492"), Quantite = 1 },
                        new() { Id = 882, Nom = "Laine du Chef de Guerre Bouftou", Icone = Icone(icones, "57209"), Quantite = 10 },
                        new() { Id = 384, Nom = "Laine de Bouftou", Icone = Icone(icones, "57056"), Quantite = 10 },
                        new() { Id = 8680, Nom = "Écaille poisseuse", Icone = Icone(icones, "59626"), Quantite = 5 }
                    }
                },
                ButinDetail = new()
                {
                    new() { Monstre = 2324, Nom = "Bouflet le Puéril", Image = Icone(portraits, "2324"), TauxMin = 1, TauxMax = 1 },
                    new() { Monstre = 148, Nom = "Chef de Guerre Bouftou", Image = Icone(portraits, "148"), TauxMin = 0.5, TauxMax = 0.5 }
                },
                PanoplieObjets = new()
                {
                    new() { Id = 2411, Nom = "Coiffe du Bouftou", Icone = Icone(icones, "16041") },
                    new() { Id = 2414, Nom = "Cape Bouffante", Icone = Icone(icones, "17044") },
                    new() { Id = 2416, Nom = "Marteau du Bouftou", Icone = Icone(icones, "7023") },
                    new() { Id = 2419, Nom = "Anneau de Bouze le Clerc", Icone = Icone(icones, "9044") },
                    new() { Id = 2422, Nom = "Boufbottes", Icone = Icone(icones, "11026") },
                    new() { Id = 2425, Nom = "Amulette du Bouftou", Icone = Icone(icones, "1048") },
                    new() { Id = 2428, Nom = "Ceinture du Bouftou", Icone = Icone(icones, "10029") }
                }
            },
            // Cape Bouffante (2414) : recette 5 ingrédients, butin 2324 100 + 148 50, panoplie 7.
            2414 => new FicheEncyclopedie
            {
                Id = 2414, Nom = "Cape Bouffante", Niveau = 20, Type = "Cape", Poids = 30,
                Panoplie = "Panoplie du Bouftou",
                Description = "Cette cape a tout pour plaire : sa résistance, son confort, sa couleur, sa rareté... En revanche son odeur est redoutable pour les parois nasales. Mais bon, on ne peut pas tout avoir non plus.",
                Icone = Icone(icones, "17044"), IconeHd = Icone(hd, "17044"),
                Effets = new()
                {
                    new() { TexteDuSite = "161 à 200 Initiative", Icone = "initiative", Malus = false },
                    new() { TexteDuSite = "21 à 30 Vitalité", Icone = "vitality", Malus = false }
                },
                ConditionsLignes = null,
                Recette = new RecetteObjet
                {
                    Metier = "Tailleur",
                    Ingredients = new()
                    {
                        new() { Id = 2466, Nom = "Langue de Chef de Guerre Bouftou", Icone = Icone(icones, "15505"), Quantite = 1 },
                        new() { Id = 882, Nom = "Laine du Chef de Guerre Bouftou", Icone = Icone(icones, "57209"), Quantite = 10 },
                        new() { Id = 881, Nom = "Laine de Boufton Blanc", Icone = Icone(icones, "57208"), Quantite = 10 },
                        new() { Id = 16511, Nom = "Laine Céleste", Icone = Icone(icones, "57662"), Quantite = 5 },
                        new() { Id = 399, Nom = "Huile de Sésame", Icone = Icone(icones, "60071"), Quantite = 2 }
                    }
                },
                ButinDetail = new()
                {
                    new() { Monstre = 2324, Nom = "Bouflet le Puéril", Image = Icone(portraits, "2324"), TauxMin = 1, TauxMax = 1 },
                    new() { Monstre = 148, Nom = "Chef de Guerre Bouftou", Image = Icone(portraits, "148"), TauxMin = 0.5, TauxMax = 0.5 }
                },
                PanoplieObjets = new()
                {
                    new() { Id = 2411, Nom = "Coiffe du Bouftou", Icone = Icone(icones, "16041") },
                    new() { Id = 2414, Nom = "Cape Bouffante", Icone = Icone(icones, "17044") },
                    new() { Id = 2416, Nom = "Marteau du Bouftou", Icone = Icone(icones, "7023") },
                    new() { Id = 2419, Nom = "Anneau de Bouze le Clerc", Icone = Icone(icones, "9044") },
                    new() { Id = 2422, Nom = "Boufbottes", Icone = Icone(icones, "11026") },
                    new() { Id = 2425, Nom = "Amulette du Bouftou", Icone = Icone(icones, "1048") },
                    new() { Id = 2428, Nom = "Ceinture du Bouftou", Icone = Icone(icones, "10029") }
                }
            },
            // Marteau du Bouftou (2416) : arme (5 PA + critique 30% (+5dmg)),
            // 2 dommages + 2 effets, conditions nulles, recette 3 ingrédients,
            // butin 2317 100 + 101 50, panoplie 7 objets.
            2416 => new FicheEncyclopedie
            {
                Id = 2416, Nom = "Marteau du Bouftou", Niveau = 20, Type = "Marteau", Poids = 10,
                Panoplie = "Panoplie du Bouftou",
                Description = "Le manuel de l'utilisateur explique que ce surprenant marteau est capable de libérer une énergie colossale lorsqu'il est correctement manié. Encore un manuel Osamodas traduit en Sadida...",
                Icone = Icone(icones, "7023"), IconeHd = Icone(hd, "7023"),
                Arme = ArmeMaquette(5, "30% (+5dmg)"),
                DommagesTitre = "Dommages", EffetsTitre = "Effets",
                Dommages = new()
                {
                    new() { TexteDuSite = "4 à 8 (dommages Feu)", Icone = "intelligence" },
                    new() { TexteDuSite = "4 à 8 (dommages Terre)", Icone = "strength" }
                },
                Effets = new()
                {
                    new() { TexteDuSite = "1 Invocations", Icone = "summonableCreaturesBoost", Malus = false },
                    new() { TexteDuSite = "7 à 10 Vitalité", Icone = "vitality", Malus = false }
                },
                ConditionsLignes = null,
                Recette = new RecetteObjet
                {
                    Metier = "Forgeron",
                    Ingredients = new()
                    {
                        new() { Id = 2451, Nom = "Sabot de Bouftou", Icone = Icone(icones, "47495"), Quantite = 1 },
                        new() { Id = 16440, Nom = "Ferrite", Icone = Icone(icones, "40712"), Quantite = 1 },
                        new() { Id = 450, Nom = "Pierre de Granit", Icone = Icone(icones, "51001"), Quantite = 2 }
                    }
                },
                ButinDetail = new()
                {
                    new() { Monstre = 2317, Nom = "Boufdégou le Refoulant", Image = Icone(portraits, "2317"), TauxMin = 1, TauxMax = 1 },
                    new() { Monstre = 101, Nom = "Bouftou", Image = Icone(portraits, "101"), TauxMin = 0.5, TauxMax = 0.5 }
                },
                PanoplieObjets = new()
                {
                    new() { Id = 2411, Nom = "Coiffe du Bouftou", Icone = Icone(icones, "16041") },
                    new() { Id = 2414, Nom = "Cape Bouffante", Icone = Icone(icones, "17044") },
                    new() { Id = 2416, Nom = "Marteau du Bouftou", Icone = Icone(icones, "7023") },
                    new() { Id = 2419, Nom = "Anneau de Bouze le Clerc", Icone = Icone(icones, "9044") },
                    new() { Id = 2422, Nom = "Boufbottes", Icone = Icone(icones, "11026") },
                    new() { Id = 2425, Nom = "Amulette du Bouftou", Icone = Icone(icones, "1048") },
                    new() { Id = 2428, Nom = "Ceinture du Bouftou", Icone = Icone(icones, "10029") }
                }
            },
            // Anneau de Bouze le Clerc (2419) : 2 effets, conditions nulles,
            // recette 3 ingrédients, butin 2315 100 + 134 50, panoplie 7.
            2419 => new FicheEncyclopedie
            {
                Id = 2419, Nom = "Anneau de Bouze le Clerc", Niveau = 20, Type = "Anneau", Poids = 10,
                Panoplie = "Panoplie du Bouftou",
                Description = "Cet anneau provient du fameux Bouze le Clerc, sauveur des temps modernes. Sa phrase culte parlait d'un fin Eni et d'au-delà.",
                Icone = Icone(icones, "9044"), IconeHd = Icone(hd, "9044"),
                Effets = new()
                {
                    new() { TexteDuSite = "21 à 30 Vitalité", Icone = "vitality", Malus = false },
                    new() { TexteDuSite = "71 à 100 Initiative", Icone = "initiative", Malus = false }
                },
                ConditionsLignes = null,
                Recette = new RecetteObjet
                {
                    Metier = "Bijoutier",
                    Ingredients = new()
                    {
                        new() { Id = 2463, Nom = "Dent de Chef de Guerre Bouftou", Icone = Icone(icones, "47502"), Quantite = 3 },
                        new() { Id = 16440, Nom = "Ferrite", Icone = Icone(icones, "40712"), Quantite = 1 },
                        new() { Id = 13726, Nom = "Conque Marine", Icone = Icone(icones, "15813"), Quantite = 5 }
                    }
                },
                ButinDetail = new()
                {
                    new() { Monstre = 2315, Nom = "Boudalf le Blanc", Image = Icone(portraits, "2315"), TauxMin = 1, TauxMax = 1 },
                    new() { Monstre = 134, Nom = "Boufton Blanc", Image = Icone(portraits, "134"), TauxMin = 0.5, TauxMax = 0.5 }
                },
                PanoplieObjets = new()
                {
                    new() { Id = 2411, Nom = "Coiffe du Bouftou", Icone = Icone(icones, "16041") },
                    new() { Id = 2414, Nom = "Cape Bouffante", Icone = Icone(icones, "17044") },
                    new() { Id = 2416, Nom = "Marteau du Bouftou", Icone = Icone(icones, "7023") },
                    new() { Id = 2419, Nom = "Anneau de Bouze le Clerc", Icone = Icone(icones, "9044") },
                    new() { Id = 2422, Nom = "Boufbottes", Icone = Icone(icones, "11026") },
                    new() { Id = 2425, Nom = "Amulette du Bouftou", Icone = Icone(icones, "1048") },
                    new() { Id = 2428, Nom = "Ceinture du Bouftou", Icone = Icone(icones, "10029") }
                }
            },
            // Boufbottes (2422).
            2422 => new FicheEncyclopedie
            {
                Id = 2422, Nom = "Boufbottes", Niveau = 20, Type = "Bottes", Poids = 10,
                Panoplie = "Panoplie du Bouftou",
                Description = "Ces bottes sont d'un confort inégalé, l'intérieur a l'air d'être doublé en laine de Bouftou, mais on peut ressentir également comme un liquide circulant entre les orteils. Reste à savoir si c'est de la bave ou du sang de Bouftou. Peu importe.",
                Icone = Icone(icones, "11026"), IconeHd = Icone(hd, "11026"),
                Effets = new()
                {
                    new() { TexteDuSite = "11 à 15 Puissance", Icone = "damagesPercent", Malus = false },
                    new() { TexteDuSite = "16 à 20 Vitalité", Icone = "vitality", Malus = false }
                },
                ConditionsLignes = null,
                Recette = new RecetteObjet
                {
                    Metier = "Cordonnier",
                    Ingredients = new()
                    {
                        new() { Id = 884, Nom = "Cuir de Boufton Noir", Icone = Icone(icones, "56016"), Quantite = 10 },
                        new() { Id = 2467, Nom = "Sabot de Chef de Guerre Bouftou", Icone = Icone(icones, "47538"), Quantite = 1 },
                        new() { Id = 16524, Nom = "Relique d'Incarnam", Icone = Icone(icones, "164068"), Quantite = 5 },
                        new() { Id = 2659, Nom = "Pétale de Tournesol Sauvage", Icone = Icone(icones, "35632"), Quantite = 5 }
                    }
                },
                ButinDetail = new()
                {
                    new() { Monstre = 2317, Nom = "Boufdégou le Refoulant", Image = Icone(portraits, "2317"), TauxMin = 1, TauxMax = 1 },
                    new() { Monstre = 101, Nom = "Bouftou", Image = Icone(portraits, "101"), TauxMin = 0.5, TauxMax = 0.5 }
                },
                PanoplieObjets = new()
                {
                    new() { Id = 2411, Nom = "Coiffe du Bouftou", Icone = Icone(icones, "16041") },
                    new() { Id = 2414, Nom = "Cape Bouffante", Icone = Icone(icones, "17044") },
                    new() { Id = 2416, Nom = "Marteau du Bouftou", Icone = Icone(icones, "7023") },
                    new() { Id = 2419, Nom = "Anneau de Bouze le Clerc", Icone = Icone(icones, "9044") },
                    new() { Id = 2422, Nom = "Boufbottes", Icone = Icone(icones, "11026") },
                    new() { Id = 2425, Nom = "Amulette du Bouftou", Icone = Icone(icones, "1048") },
                    new() { Id = 2428, Nom = "Ceinture du Bouftou", Icone = Icone(icones, "10029") }
                }
            },
            // Amulette du Bouftou (2425).
            2425 => new FicheEncyclopedie
            {
                Id = 2425, Nom = "Amulette du Bouftou", Niveau = 20, Type = "Amulette", Poids = 10,
                Panoplie = "Panoplie du Bouftou",
                Description = "Une bonne Corne de Bouftou, c'est une Corne qui procure calme et sagesse. Un Bon pendentif de Bouftou vous procurera donc sagesse et calme. Ou l'inverse. Ou autre chose. Ou alors rien.",
                Icone = Icone(icones, "1048"), IconeHd = Icone(hd, "1048"),
                Effets = new()
                {
                    new() { TexteDuSite = "7 à 10 Force", Icone = "strength", Malus = false },
                    new() { TexteDuSite = "7 à 10 Intelligence", Icone = "intelligence", Malus = false },
                    new() { TexteDuSite = "11 à 15 Vitalité", Icone = "vitality", Malus = false }
                },
                ConditionsLignes = null,
                // Recette d'Amulette du Bouftou.
                Recette = new RecetteObjet
                {
                    Metier = "Bijoutier",
                    Ingredients = new()
                    {
                        new() { Id = 383, Nom = "Corne de Bouftou", Icone = Icone(icones, "47055"), Quantite = 8 },
                        new() { Id = 373, Nom = "Tige de Pissenlit Diabolique", Icone = Icone(icones, "36045"), Quantite = 5 },
                        new() { Id = 2465, Nom = "Corne de Chef de Guerre Bouftou", Icone = Icone(icones, "47504"), Quantite = 1 }
                    }
                },
                ButinDetail = new()
                {
                    new() { Monstre = 2317, Nom = "Boufdégou le Refoulant", Image = Icone(portraits, "2317"), TauxMin = 1, TauxMax = 1 },
                    new() { Monstre = 101, Nom = "Bouftou", Image = Icone(portraits, "101"), TauxMin = 0.5, TauxMax = 0.5 }
                },
                PanoplieObjets = new()
                {
                    new() { Id = 2411, Nom = "Coiffe du Bouftou", Icone = Icone(icones, "16041") },
                    new() { Id = 2414, Nom = "Cape Bouffante", Icone = Icone(icones, "17044") },
                    new() { Id = 2416, Nom = "Marteau du Bouftou", Icone = Icone(icones, "7023") },
                    new() { Id = 2419, Nom = "Anneau de Bouze le Clerc", Icone = Icone(icones, "9044") },
                    new() { Id = 2422, Nom = "Boufbottes", Icone = Icone(icones, "11026") },
                    new() { Id = 2425, Nom = "Amulette du Bouftou", Icone = Icone(icones, "1048") },
                    new() { Id = 2428, Nom = "Ceinture du Bouftou", Icone = Icone(icones, "10029") }
                }
            },
            // Ceinture du Bouftou (2428) : première ligne d'effets sans icône.
            2428 => new FicheEncyclopedie
            {
                Id = 2428, Nom = "Ceinture du Bouftou", Niveau = 20, Type = "Ceinture", Poids = 10,
                Panoplie = "Panoplie du Bouftou",
                Description = "Rapide à équiper, cette ceinture s'avère tout de même assez légère pour sa taille. La laine donne l'impression d'être neuve. Normal, il a fallu selon la légende, dépecer une centaine de bouftons pour avoir cet aspect lisse et soyeux.",
                Icone = Icone(icones, "10029"), IconeHd = Icone(hd, "10029"),
                Effets = new()
                {
                    new() { TexteDuSite = "401 à 500 Pods", Icone = null, Malus = false },
                    new() { TexteDuSite = "11 à 15 Intelligence", Icone = "intelligence", Malus = false },
                    new() { TexteDuSite = "11 à 15 Force", Icone = "strength", Malus = false }
                },
                ConditionsLignes = null,
                Recette = new RecetteObjet
                {
                    Metier = "Cordonnier",
                    Ingredients = new()
                    {
                        new() { Id = 887, Nom = "Cuir du Chef de Guerre Bouftou", Icone = Icone(icones, "56534"), Quantite = 10 },
                        new() { Id = 288, Nom = "Graine de Tournesol Sauvage", Icone = Icone(icones, "58006"), Quantite = 5 },
                        new() { Id = 13342, Nom = "Tatouage de Mauvais Garçon", Icone = Icone(icones, "15132"), Quantite = 5 },
                        new() { Id = 16522, Nom = "Peau de Gloot", Icone = Icone(icones, "164066"), Quantite = 5 }
                    }
                },
                ButinDetail = new()
                {
                    new() { Monstre = 2316, Nom = "Boulgourvil le Lointain", Image = Icone(portraits, "2316"), TauxMin = 1, TauxMax = 1 },
                    new() { Monstre = 149, Nom = "Boufton Noir", Image = Icone(portraits, "149"), TauxMin = 0.5, TauxMax = 0.5 }
                },
                PanoplieObjets = new()
                {
                    new() { Id = 2411, Nom = "Coiffe du Bouftou", Icone = Icone(icones, "16041") },
                    new() { Id = 2414, Nom = "Cape Bouffante", Icone = Icone(icones, "17044") },
                    new() { Id = 2416, Nom = "Marteau du Bouftou", Icone = Icone(icones, "7023") },
                    new() { Id = 2419, Nom = "Anneau de Bouze le Clerc", Icone = Icone(icones, "9044") },
                    new() { Id = 2422, Nom = "Boufbottes", Icone = Icone(icones, "11026") },
                    new() { Id = 2425, Nom = "Amulette du Bouftou", Icone = Icone(icones, "1048") },
                    new() { Id = 2428, Nom = "Ceinture du Bouftou", Icone = Icone(icones, "10029") }
                }
            },
            // Dofus Ocre (7754) : un Dofus — 1 effet, ni recette ni panoplie.
            7754 => new FicheEncyclopedie
            {
                Id = 7754, Nom = "Dofus Ocre", Niveau = 6, Type = "Dofus", Poids = 5,
                Panoplie = null,
                Description = "Créé par Terrakourial, le Dragon de la Terre, ce Dofus concentre de grands pouvoirs à ne pas mettre entre toutes les mains... Ni entre tous les pieds d'ailleurs.",
                Icone = Icone(icones, "23012"), IconeHd = Icone(hd, "23012"),
                Effets = new()
                {
                    new() { TexteDuSite = "1 PA", Icone = "actionPoints", Malus = false }
                },
                ConditionsLignes = null,
                Recette = null,
                ButinDetail = new()
                {
                    new() { Monstre = 423, Nom = "Kralamoure Géant", Image = Icone(portraits, "423"), TauxMin = 0.02, TauxMax = 0.02 }
                },
                PanoplieObjets = null
            },
            // Laine de Bouftou (384) : ressource sans effet, sans recette ni panoplie.
            384 => new FicheEncyclopedie
            {
                Id = 384, Nom = "Laine de Bouftou", Niveau = 19, Type = "Laine", Poids = 2,
                Panoplie = null, Description = "", Icone = Icone(icones, "57056"), IconeHd = Icone(hd, "57056"),
                Effets = new(),
                ConditionsLignes = null, Recette = null,
                ButinDetail = new()
                {
                    new() { Monstre = 2317, Nom = "Boufdégou le Refoulant", Image = Icone(portraits, "2317"), TauxMin = 100, TauxMax = 100 },
                    new() { Monstre = 101, Nom = "Bouftou", Image = Icone(portraits, "101"), TauxMin = 80, TauxMax = 80 },
                    new() { Monstre = 793, Nom = "Bouftou d'Halouine", Image = Icone(portraits, "793"), TauxMin = 80, TauxMax = 80 },
                    new() { Monstre = 1232, Nom = "Ballotin le Bouftou", Image = Icone(portraits, "1232"), TauxMin = 80, TauxMax = 80 }
                },
                PanoplieObjets = null
            },
            // Dofus Pourpre (694).
            694 => new FicheEncyclopedie
            {
                Id = 694, Nom = "Dofus Pourpre", Niveau = 6, Type = "Dofus", Poids = 5,
                Panoplie = null, Description = "C'est le Dragon du Feu Ignemikhal qui créa le Dofus Pourpre, un Œuf dont le moins qu'on puisse dire, c'est qu'il sent le soufre - mais il sent bien d'autres choses encore...",
                Icone = Icone(icones, "23001"), IconeHd = Icone(hd, "23001"),
                Effets = new()
                {
                    new() { TexteDuSite = "80 Puissance", Icone = "damagesPercent", Malus = false }
                },
                ConditionsLignes = null, Recette = null,
                ButinDetail = new()
                {
                    new() { Monstre = 121, Nom = "Minotoror", Image = Icone(portraits, "121"), TauxMin = 0.02, TauxMax = 0.02 }
                },
                PanoplieObjets = null
            },
            // Dofus Émeraude (737).
            737 => new FicheEncyclopedie
            {
                Id = 737, Nom = "Dofus Émeraude", Niveau = 6, Type = "Dofus", Poids = 5,
                Panoplie = null, Description = "Plus vert qu'un Tofu malade, le Dofus Émeraude fut créé par Aerafal, le Dragon de l'Air. Pour créer quelque chose d'aussi vert, il devait avoir le mal de l'air. Un comble, non ?",
                Icone = Icone(icones, "23002"), IconeHd = Icone(hd, "23002"),
                Effets = new()
                {
                    new() { TexteDuSite = "200 Vitalité", Icone = "vitality", Malus = false }
                },
                ConditionsLignes = null, Recette = null,
                ButinDetail = new()
                {
                    new() { Monstre = 422, Nom = "Dopeul Dark Vlad", Image = Icone(portraits, "422"), TauxMin = 0.05, TauxMax = 0.05 },
                    new() { Monstre = 107, Nom = "Hell Mina", Image = Icone(portraits, "107"), TauxMin = 0.02, TauxMax = 0.02 }
                },
                PanoplieObjets = null
            },
            // Dofus Turquoise (739).
            739 => new FicheEncyclopedie
            {
                Id = 739, Nom = "Dofus Turquoise", Niveau = 6, Type = "Dofus", Poids = 5,
                Panoplie = null, Description = "Le Dofus Turquoise fut créé par Aguabrial, le Dragon de l'Eau. Quand on y pense, c'est fou ce qu'un Dragon peut faire avec de l'eau...",
                Icone = Icone(icones, "23003"), IconeHd = Icone(hd, "23003"),
                Effets = new()
                {
                    new() { TexteDuSite = "10% Critique", Icone = "criticalHit", Malus = false },
                    new() { TexteDuSite = "5952", Icone = null, Malus = false }
                },
                ConditionsLignes = null, Recette = null,
                ButinDetail = new()
                {
                    new() { Monstre = 113, Nom = "Dragon Cochon", Image = Icone(portraits, "113"), TauxMin = 0.02, TauxMax = 0.02 },
                    new() { Monstre = 257, Nom = "Chêne Mou", Image = Icone(portraits, "257"), TauxMin = 0.01, TauxMax = 0.01 }
                },
                PanoplieObjets = null
            },
            // Dofus Cawotte (972) : un seul monstre au butin.
            972 => new FicheEncyclopedie
            {
                Id = 972, Nom = "Dofus Cawotte", Niveau = 6, Type = "Dofus", Poids = 5,
                Panoplie = null, Description = "Si un dragon avait véritablement pondu cet œuf, il serait très aimable. Plus en tout cas que le Wa Wabbit, qui s'en sert pour attirer les aventuriers sur son île afin de les dépouiller de leur équipement et, accessoirement, de leur fierté. Un moyen ingénieux et peu onéreux de se procurer les panoplies dernier cri sans bouger de chez soi.",
                Icone = Icone(icones, "23006"), IconeHd = Icone(hd, "23006"),
                Effets = new()
                {
                    new() { TexteDuSite = "60 Sagesse", Icone = "wisdom", Malus = false }
                },
                ConditionsLignes = null, Recette = null,
                ButinDetail = new()
                {
                    new() { Monstre = 180, Nom = "Wa Wabbit", Image = Icone(portraits, "180"), TauxMin = 0.05, TauxMax = 0.05 }
                },
                PanoplieObjets = null
            },
            // Dofus Vulbis (6980) : un seul monstre au butin.
            6980 => new FicheEncyclopedie
            {
                Id = 6980, Nom = "Dofus Vulbis", Niveau = 6, Type = "Dofus", Poids = 5,
                Panoplie = null, Description = "Ce Dofus a été pondu par un dragon qui a décidé de rester anonyme. Les aventuriers les plus avisés se demandent toujours pourquoi.",
                Icone = Icone(icones, "23004"), IconeHd = Icone(hd, "23004"),
                Effets = new()
                {
                    new() { TexteDuSite = "1 PM", Icone = "movementPoints", Malus = false }
                },
                ConditionsLignes = null, Recette = null,
                ButinDetail = new()
                {
                    new() { Monstre = 854, Nom = "Crocabulia", Image = Icone(portraits, "854"), TauxMin = 0.007, TauxMax = 0.007 }
                },
                PanoplieObjets = null
            },
            // Boufcoiffe Royale (2438).
            2438 => new FicheEncyclopedie
            {
                Id = 2438, Nom = "Boufcoiffe Royale", Niveau = 50, Type = "Chapeau", Poids = 45,
                Panoplie = "Panoplie du Bouftou Royal", Description = "La Boufcoiffe Royale est un objet indémodable. Elégante, elle procure à son porteur force et intelligence.",
                Icone = Icone(icones, "16042"), IconeHd = Icone(hd, "16042"),
                Effets = new()
                {
                    new() { TexteDuSite = "1 à 70 Force", Icone = "strength", Malus = false },
                    new() { TexteDuSite = "1 à 70 Intelligence", Icone = "intelligence", Malus = false }
                },
                ConditionsLignes = null,
                Recette = new RecetteObjet
                {
                    Metier = "Tailleur",
                    Ingredients = new()
                    {
                        new() { Id = 2411, Nom = "Coiffe du Bouftou", Icone = Icone(icones, "16041"), Quantite = 1 },
                        new() { Id = 880, Nom = "Laine de Bouftou Royal", Icone = Icone(icones, "57207"), Quantite = 1 },
                        new() { Id = 2462, Nom = "Cervelle de Chef de Guerre Bouftou", Icone = Icone(icones, "15501"), Quantite = 1 },
                        new() { Id = 384, Nom = "Laine de Bouftou", Icone = Icone(icones, "57056"), Quantite = 15 },
                        new() { Id = 882, Nom = "Laine du Chef de Guerre Bouftou", Icone = Icone(icones, "57209"), Quantite = 15 },
                        new() { Id = 881, Nom = "Laine de Boufton Blanc", Icone = Icone(icones, "57208"), Quantite = 15 }
                    }
                },
                ButinDetail = new()
                {
                    new() { Monstre = 147, Nom = "Bouftou Royal", Image = Icone(portraits, "147"), TauxMin = 0.3, TauxMax = 0.3 }
                },
                PanoplieObjets = new()
                {
                    new() { Id = 2438, Nom = "Boufcoiffe Royale", Icone = Icone(icones, "16042") },
                    new() { Id = 2440, Nom = "Epée Royale du Bouftou", Icone = Icone(icones, "6030") },
                    new() { Id = 2441, Nom = "Anneau Royal du Bouftou", Icone = Icone(icones, "9046") },
                    new() { Id = 2442, Nom = "Boufbottes Royales", Icone = Icone(icones, "11030") },
                    new() { Id = 2443, Nom = "Amulette Royale du Bouftou", Icone = Icone(icones, "1050") },
                    new() { Id = 2444, Nom = "Ceinture Royale du Bouftou", Icone = Icone(icones, "10031") },
                    new() { Id = 2445, Nom = "Cape Bouffante Royale", Icone = Icone(icones, "17046") }
                }
            },
            // Epée Royale du Bouftou (2440) : arme (4 PA + « 30% (+4dmg) »),
            // 4 dommages + 2 effets (dont -60 Sagesse en malus), conditions
            // nulles, recette 6 ingrédients, butin 147 20%, panoplie 7.
            2440 => new FicheEncyclopedie
            {
                Id = 2440, Nom = "Epée Royale du Bouftou", Niveau = 70, Type = "Épée", Poids = 65,
                Panoplie = "Panoplie du Bouftou Royal", Description = "Cette épée ne sait pas trop sur quel sabot danser... Elle inflige des dégâts de chaque élément.",
                Icone = Icone(icones, "6030"), IconeHd = Icone(hd, "6030"),
                Arme = ArmeMaquette(4, "30% (+4dmg)"),
                DommagesTitre = "Dommages", EffetsTitre = "Effets",
                Dommages = new()
                {
                    new() { TexteDuSite = "4 à 8 (dommages Air)", Icone = "agility" },
                    new() { TexteDuSite = "4 à 8 (dommages Eau)", Icone = "chance" },
                    new() { TexteDuSite = "4 à 8 (dommages Feu)", Icone = "intelligence" },
                    new() { TexteDuSite = "4 à 8 (dommages Terre)", Icone = "strength" }
                },
                Effets = new()
                {
                    new() { TexteDuSite = "-11 à -60 Sagesse", Icone = "wisdom", Malus = true },
                    new() { TexteDuSite = "1 à 10 Vitalité", Icone = "vitality", Malus = false }
                },
                ConditionsLignes = null,
                Recette = new RecetteObjet
                {
                    Metier = "Forgeron",
                    Ingredients = new()
                    {
                        new() { Id = 383, Nom = "Corne de Bouftou", Icone = Icone(icones, "47055"), Quantite = 2 },
                        new() { Id = 2465, Nom = "Corne de Chef de Guerre Bouftou", Icone = Icone(icones, "47504"), Quantite = 2 },
                        new() { Id = 2463, Nom = "Dent de Chef de Guerre Bouftou", Icone = Icone(icones, "47502"), Quantite = 5 },
                        new() { Id = 2460, Nom = "Oeil de Boufton", Icone = Icone(icones, "109500"), Quantite = 2 },
                        new() { Id = 2453, Nom = "Oeil de Bouftou", Icone = Icone(icones, "109497"), Quantite = 2 },
                        new() { Id = 2454, Nom = "Estomac de Bouftou", Icone = Icone(icones, "15498"), Quantite = 2 }
                    }
                },
                ButinDetail = new()
                {
                    new() { Monstre = 147, Nom = "Bouftou Royal", Image = Icone(portraits, "147"), TauxMin = 0.2, TauxMax = 0.2 }
                },
                PanoplieObjets = new()
                {
                    new() { Id = 2438, Nom = "Boufcoiffe Royale", Icone = Icone(icones, "16042") },
                    new() { Id = 2440, Nom = "Epée Royale du Bouftou", Icone = Icone(icones, "6030") },
                    new() { Id = 2441, Nom = "Anneau Royal du Bouftou", Icone = Icone(icones, "9046") },
                    new() { Id = 2442, Nom = "Boufbottes Royales", Icone = Icone(icones, "11030") },
                    new() { Id = 2443, Nom = "Amulette Royale du Bouftou", Icone = Icone(icones, "1050") },
                    new() { Id = 2444, Nom = "Ceinture Royale du Bouftou", Icone = Icone(icones, "10031") },
                    new() { Id = 2445, Nom = "Cape Bouffante Royale", Icone = Icone(icones, "17046") }
                }
            },
            // Anneau Royal du Bouftou (2441) : 1 effet, conditions nulles,
            // recette (Bijoutier) 5 ingrédients avec 2419, butin 147 60%,
            // panoplie 7 (objet courant).
            2441 => new FicheEncyclopedie
            {
                Id = 2441, Nom = "Anneau Royal du Bouftou", Niveau = 30, Type = "Anneau", Poids = 5,
                Panoplie = "Panoplie du Bouftou Royal", Description = "Cet anneau augmente la vie de son porteur, tout comme l'odeur de la femelle du Bouftou Royal augmente son charme.",
                Icone = Icone(icones, "9046"), IconeHd = Icone(hd, "9046"),
                Effets = new()
                {
                    new() { TexteDuSite = "1 à 60 Vitalité", Icone = "vitality", Malus = false }
                },
                ConditionsLignes = null,
                Recette = new RecetteObjet
                {
                    Metier = "Bijoutier",
                    Ingredients = new()
                    {
                        new() { Id = 2419, Nom = "Anneau de Bouze le Clerc", Icone = Icone(icones, "9044"), Quantite = 1 },
                        new() { Id = 383, Nom = "Corne de Bouftou", Icone = Icone(icones, "47055"), Quantite = 10 },
                        new() { Id = 2465, Nom = "Corne de Chef de Guerre Bouftou", Icone = Icone(icones, "47504"), Quantite = 1 },
                        new() { Id = 2463, Nom = "Dent de Chef de Guerre Bouftou", Icone = Icone(icones, "47502"), Quantite = 4 },
                        new() { Id = 2453, Nom = "Oeil de Bouftou", Icone = Icone(icones, "109497"), Quantite = 2 }
                    }
                },
                ButinDetail = new()
                {
                    new() { Monstre = 147, Nom = "Bouftou Royal", Image = Icone(portraits, "147"), TauxMin = 0.6, TauxMax = 0.6 }
                },
                PanoplieObjets = new()
                {
                    new() { Id = 2438, Nom = "Boufcoiffe Royale", Icone = Icone(icones, "16042") },
                    new() { Id = 2440, Nom = "Epée Royale du Bouftou", Icone = Icone(icones, "6030") },
                    new() { Id = 2441, Nom = "Anneau Royal du Bouftou", Icone = Icone(icones, "9046") },
                    new() { Id = 2442, Nom = "Boufbottes Royales", Icone = Icone(icones, "11030") },
                    new() { Id = 2443, Nom = "Amulette Royale du Bouftou", Icone = Icone(icones, "1050") },
                    new() { Id = 2444, Nom = "Ceinture Royale du Bouftou", Icone = Icone(icones, "10031") },
                    new() { Id = 2445, Nom = "Cape Bouffante Royale", Icone = Icone(icones, "17046") }
                }
            },
            // Boufbottes Royales (2442) : 2 effets, conditions nulles,
            // recette (Cordonnier) 6 ingr. avec 2422, butin 147 30%,
            // panoplie 7 (objet courant).
            2442 => new FicheEncyclopedie
            {
                Id = 2442, Nom = "Boufbottes Royales", Niveau = 50, Type = "Bottes", Poids = 50,
                Panoplie = "Panoplie du Bouftou Royal", Description = "Elles brillent, elles respirent la puissance, ces bottes sont en tous points royales.",
                Icone = Icone(icones, "11030"), IconeHd = Icone(hd, "11030"),
                Effets = new()
                {
                    new() { TexteDuSite = "1 à 70 Vitalité", Icone = "vitality", Malus = false },
                    new() { TexteDuSite = "2 à 8 Dommages", Icone = "damage", Malus = false }
                },
                ConditionsLignes = null,
                Recette = new RecetteObjet
                {
                    Metier = "Cordonnier",
                    Ingredients = new()
                    {
                        new() { Id = 2422, Nom = "Boufbottes", Icone = Icone(icones, "11026"), Quantite = 1 },
                        new() { Id = 886, Nom = "Cuir de Bouftou Royal", Icone = Icone(icones, "56535"), Quantite = 1 },
                        new() { Id = 883, Nom = "Cuir de Boufton Blanc", Icone = Icone(icones, "56534"), Quantite = 15 },
                        new() { Id = 884, Nom = "Cuir de Boufton Noir", Icone = Icone(icones, "56016"), Quantite = 15 },
                        new() { Id = 304, Nom = "Cuir de Bouftou", Icone = Icone(icones, "56016"), Quantite = 15 },
                        new() { Id = 887, Nom = "Cuir du Chef de Guerre Bouftou", Icone = Icone(icones, "56534"), Quantite = 15 }
                    }
                },
                ButinDetail = new()
                {
                    new() { Monstre = 147, Nom = "Bouftou Royal", Image = Icone(portraits, "147"), TauxMin = 0.3, TauxMax = 0.3 }
                },
                PanoplieObjets = new()
                {
                    new() { Id = 2438, Nom = "Boufcoiffe Royale", Icone = Icone(icones, "16042") },
                    new() { Id = 2440, Nom = "Epée Royale du Bouftou", Icone = Icone(icones, "6030") },
                    new() { Id = 2441, Nom = "Anneau Royal du Bouftou", Icone = Icone(icones, "9046") },
                    new() { Id = 2442, Nom = "Boufbottes Royales", Icone = Icone(icones, "11030") },
                    new() { Id = 2443, Nom = "Amulette Royale du Bouftou", Icone = Icone(icones, "1050") },
                    new() { Id = 2444, Nom = "Ceinture Royale du Bouftou", Icone = Icone(icones, "10031") },
                    new() { Id = 2445, Nom = "Cape Bouffante Royale", Icone = Icone(icones, "17046") }
                }
            },
            _ => null
        };
    }

    /// <summary>
    /// Bloc d'arme des fiches d'armes de la maquette.
    /// </summary>
    private static ArmeEncyclopedie ArmeMaquette(int pa, string critique) => new()
    {
        Cases = new()
        {
            new() { Icone = "actionPoints", Libelle = "PA", Valeur = pa.ToString(System.Globalization.CultureInfo.InvariantCulture) },
            new() { Icone = "range", Libelle = "PO", Valeur = "1" },
            new() { Icone = "criticalHit", Libelle = "CC", Valeur = critique }
        },
        Particularites = new() { "Nb. d'utilisation par tour : 1" }
    };

    /// <summary>
    /// Bandeau de puces de la maquette.
    /// </summary>
    internal static List<PuceRail> Rail(string icones) => new()
    {
        new PuceRail { Cle = "chapeaux", Type = 16, Categorie = null, Icone = Icone(icones, "16041") },
        new PuceRail { Cle = "capes", Type = 17, Icone = Icone(icones, "17044") },
        new PuceRail { Cle = "amulettes", Type = 1, Icone = Icone(icones, "1048") },
        new PuceRail { Cle = "anneaux", Type = 9, Icone = Icone(icones, "9047") },
        new PuceRail { Cle = "ceintures", Type = 10, Icone = Icone(icones, "10029") },
        new PuceRail { Cle = "bottes", Type = 11, Icone = Icone(icones, "11026") },
        new PuceRail { Cle = "boucliers", Type = 82, Icone = Icone(icones, "82020") },
        new PuceRail { Cle = "armes", Categorie = 2, Icone = Icone(icones, "7023") },
        new PuceRail { Cle = "dofus", Type = 23, Icone = Icone(icones, "23012") },
        new PuceRail { Cle = "familiers", Categorie = 5, Icone = Icone(icones, "18003") },
        new PuceRail { Cle = "ressources", Categorie = 3, Icone = Icone(icones, "57056") },
        new PuceRail { Cle = "consommables", Categorie = 4, Icone = Icone(icones, "12017") },
        new PuceRail { Cle = "divers", Categorie = 9, Icone = null }
    };
}
