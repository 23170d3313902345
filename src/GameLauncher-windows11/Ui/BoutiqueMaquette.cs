/*
 * Builds an offline shop catalogue from a fixed in-memory table, in French or English depending on
 * one flag. Catalogue reads the server clock once. From it, it derives the end times of the daily
 * deal, the weekend promotion and the weekly rotations, each as Unix milliseconds at an upcoming
 * midnight in the server time zone. It then maps every table row to an ArticleBoutique, applying a
 * permanent, daily or weekend markdown plus any bundle offers. Finally it wraps the articles in a
 * fixed category list and a home page whose slides reuse the same end times, so a slide's
 * countdown matches the Fin of the articles it advertises. Nothing is cached, and each call
 * rebuilds everything from scratch.
 */
using GameLauncher.Core;

namespace GameLauncher.Ui;

/// <summary>
/// Maquette hors ligne de la boutique : catalogue, offre du jour, promotion du week-end
/// et diapos d'accueil.
/// </summary>
internal static class BoutiqueMaquette
{
    /// <summary>Un article de rayon, dans les deux langues.</summary>
    private sealed record Ligne(int Id, int Rubrique, string Fr, string En, long Prix,
        long? Barre, string Vignette, string Description);

    /// <summary>
    /// Rows are listed in display order, and the returned article list keeps this order because
    /// Select preserves it. Rubrique is copied into Categorie and matches the Id values of the
    /// category list built in Catalogue. The Articles counts in that list are written by hand to
    /// mirror how many rows each rubrique has here, so adding or moving a row means updating that
    /// count too. Barre is an optional crossed-out price in the same unit as Prix. Description is
    /// copied unchanged for both languages; only the name has an English form.
    /// </summary>
    private static readonly Ligne[] s_articles =
    [
        // Coffres
        new(34, 22, "Coffre de Coiffes", "Hat Chest", 400, null, "/media/item-icons/89047.png", ""),
        new(35, 22, "Coffre de Capes", "Cloak Chest", 400, null, "/media/item-icons/89050.png", ""),
        new(36, 22, "Coffre de Boucliers", "Shield Chest", 400, null, "/media/item-icons/89055.png", ""),
        new(37, 22, "Coffre d'Armes", "Weapon Chest", 400, null, "/media/item-icons/89045.png", ""),
        new(38, 22, "Coffre de Montiliers", "Petsmount Chest", 400, null, "/media/item-icons/89048.png", ""),
        new(56, 22, "Coffre de Familiers", "Pet Chest", 400, null, "/media/item-icons/89054.png", ""),
        // Parchemins
        new(1, 3, "Parchemin +101 Vitalité", "+101 Vitality Scroll", 1250, null, "/media/item-icons/76043.png", ""),
        new(2, 3, "Parchemin +101 Agilité", "+101 Agility Scroll", 1250, null, "/media/item-icons/76028.png", ""),
        new(3, 3, "Parchemin +101 Force", "+101 Strength Scroll", 1250, null, "/media/item-icons/76031.png", ""),
        new(4, 3, "Parchemin +101 Intelligence", "+101 Intelligence Scroll", 1250, null, "/media/item-icons/76037.png", ""),
        new(5, 3, "Parchemin +101 Chance", "+101 Chance Scroll", 1250, null, "/media/item-icons/76034.png", ""),
        new(6, 3, "Parchemin +101 Sagesse", "+101 Wisdom Scroll", 1250, null, "/media/item-icons/76040.png", ""),
        new(7, 3, "Pack de Parchemins de Caractéristiques", "Characteristic Scroll Pack", 6000, 7500, "/media/item-icons/89042.png", ""),
        // Boucliers
        new(8, 4, "Bouclier du Combattant", "Fighter's Shield", 1250, null, "/media/item-icons/82001.png", ""),
        new(9, 4, "Bouclier du Prospecteur", "Prospector's Shield", 1750, null, "/media/item-icons/82037.png", ""),
        new(10, 4, "Bouclier du Sage", "Sage's Shield", 1750, null, "/media/item-icons/82036.png", ""),
        // Familiers
        new(73, 5, "Chienchien Tigré", "Brindled Bow Wow", 3000, null, "/media/tiphon/boutique/familiers/v1/73.png", "PA +1 · Esquive PA +50"),
        new(71, 5, "Chachyène", "Bowzai", 3500, null, "/media/tiphon/boutique/familiers/v1/71.png", "PM +1 · Invocations +2"),
        new(72, 5, "Phortiche", "Drhellbert", 3500, null, "/media/tiphon/boutique/familiers/v1/72.png", "PM +1 · PO +2"),
        new(70, 5, "Fëanor", "Feanor", 3000, null, "/media/tiphon/boutique/familiers/v1/70.png", "Puissance +50 · PA +1"),
        new(74, 5, "Tanuk", "Tanuk", 3000, null, "/media/tiphon/boutique/familiers/v1/74.png", "PA +1 · Esquive PM +50"),
        new(68, 5, "Bébé Pandawa", "Pandawa Cub", 2500, null, "/media/tiphon/boutique/familiers/v1/68.png", "Force +120 · Chance +120"),
        new(76, 5, "Cromeugnon", "Cromigmite", 2500, null, "/media/tiphon/boutique/familiers/v1/76.png", "Force +120 · Intelligence +120"),
        new(79, 5, "Mini Wa", "Mini Wa", 2500, null, "/media/tiphon/boutique/familiers/v1/79.png", "Chance +120 · Agilité +120"),
        new(15, 5, "Pioute violet", "Purple Piwin", 2500, null, "/media/tiphon/boutique/familiers/v1/15.png", "Puissance +70 · Invocations +2"),
        new(64, 5, "Kokulte", "Snailmate", 2500, null, "/media/tiphon/boutique/familiers/v1/64.png", "% Critique +15 · Do. Critiques +40"),
        new(75, 5, "Chacha des Glaces", "Snow Bow Meow", 2500, null, "/media/tiphon/boutique/familiers/v1/75.png", "% Critique +15 · Rés. Poussée +100"),
        new(77, 5, "Dragoune Dorée", "Golden Dragoone", 2500, null, "/media/tiphon/boutique/familiers/v1/77.png", "PO +2 · Esquive PA +40"),
        new(85, 5, "Shushu de Rushu", "Rushu's Shushu", 1750, null, "/media/tiphon/boutique/familiers/v1/85.png", "Invocations +2 · Initiative +2000"),
        new(87, 5, "Sourisette", "Mouselet", 1750, null, "/media/tiphon/boutique/familiers/v1/87.png", "PO +2 · Initiative +2000"),
        new(17, 5, "Nomoon", "Nomoon", 1750, null, "/media/tiphon/boutique/familiers/v1/17.png", "Prospection +120"),
        new(32, 5, "Dragoune Rose", "Pink Dragoone", 1750, null, "/media/tiphon/boutique/familiers/v1/32.png", "Sagesse +90"),
        new(92, 5, "Bisouglours", "Teddybearbarian", 1250, null, "/media/tiphon/boutique/familiers/v1/92.png", "Intelligence +120 · Do. Feu +20"),
        new(94, 5, "Blérodoudou", "Brockheart", 1250, null, "/media/tiphon/boutique/familiers/v1/94.png", "Agilité +120 · Do. Air +20"),
        new(104, 5, "Eliôme", "Eliom", 1250, null, "/media/tiphon/boutique/familiers/v1/104.png", "Vitalité +400 · % Rés. Feu +10"),
        new(110, 5, "Kanigloups", "Kanigloopy", 1250, null, "/media/tiphon/boutique/familiers/v1/110.png", "Chance +120 · Do. Eau +20"),
        new(66, 5, "Bouloute", "Gobtubby", 1250, null, "/media/tiphon/boutique/familiers/v1/66.png", "Vitalité +400 · Esquive PA +40"),
        new(131, 5, "Bwak d'Air", "Air Bwak", 900, null, "/media/tiphon/boutique/familiers/v1/131.png", "Puissance +50 · % Rés. Air +25"),
        new(141, 5, "Fosfo", "Fosfor", 900, null, "/media/tiphon/boutique/familiers/v1/141.png", "Pods +2000"),
        new(142, 5, "Givrefoux", "Snowfoux", 900, null, "/media/tiphon/boutique/familiers/v1/142.png", "Initiative +2000 · Tacle +50"),
        new(155, 5, "Chienchien", "Bow Wow", 600, null, "/media/tiphon/boutique/familiers/v1/155.png", "Sagesse +20"),
        // Montiliers
        new(20, 6, "Balafreux", "Razorbuck", 3500, null, "/media/tiphon/boutique/montiliers/v1/20.png", "1 PM, Do. Poussée +100"),
        new(19, 6, "Sakochère", "Boarhog", 3500, null, "/media/tiphon/boutique/montiliers/v1/19.png", "1 PA, Do. Critiques +50"),
        new(21, 6, "Hurledent", "Slayhound", 2250, null, "/media/tiphon/boutique/montiliers/v1/21.png", "Prospection +90 · Capacités accrues"),
        // Consommables
        new(49, 8, "Bonbon du Formateur", "Formative Candy", 300, null, "/media/item-icons/42136.png", ""),
        new(50, 8, "Bonbon du Prospecteur", "Prospector Candy", 300, null, "/media/item-icons/42135.png", ""),
        // Services
        new(24, 9, "Potion de changement de nom", "Name Change Potion", 650, null, "/media/item-icons/12718.png", ""),
        new(25, 9, "Potion de changement des couleurs", "Colour Change Potion", 100, null, "/media/item-icons/12717.png", ""),
        new(26, 9, "Potion de changement de sexe", "Sex Change Potion", 100, null, "/media/item-icons/12716.png", ""),
        new(27, 9, "Potion de changement de visage", "Face Change Potion", 100, null, "/media/item-icons/12739.png", ""),
        new(28, 9, "Potion de changement de classe", "Class Change Potion", 1250, null, "/media/item-icons/12742.png", ""),
        new(443, 9, "Orbe reconstituant", "Magical Orb", 600, null, "/media/item-icons/50460.png", ""),
        new(55, 9, "Orbe reconstituant illimité", "Unlimited Magical Orb", 10000, null, "/media/item-icons/50460.png", ""),
        new(62, 9, "Pierre d'oubli de sort illimitée", "Unlimited Spell Forgetting Stone", 10000, null, "/media/item-icons/88044.png", ""),
        // Objets vivants
        new(29, 10, "Lot Obvijevan", "Obvijevan Set", 2000, null, "/media/tiphon/boutique/objets-vivants/v1/29.png", "4 objets vivants : Chapeau Obvijevan, Cape Obvijevan, Anneau Obvijevan, Amulette Obvijevan. Ils se nourrissent"),
        new(30, 10, "Lot Parabiote", "Parabiote Set", 2000, null, "/media/tiphon/boutique/objets-vivants/v1/30.png", "4 objets vivants : Chapeau Parabiote, Cape Parabiote, Ceinture Parabiote, Bottes Parabiotes. Ils se nourrissen"),
        new(31, 10, "Lot Rolivan", "Rolivan Set", 2000, null, "/media/tiphon/boutique/objets-vivants/v1/31.png", "4 objets vivants : Chapeau Rolivan, Cape Rolivan, Ceinture Rolivan, Bottes Rolivan. Ils se nourrissent d'objet"),
        new(431, 10, "Panoplie d'apparat Shushivan", "Shushivin Ceremonial Set", 1000, null, "/media/tiphon/boutique/objets-vivants/v1/431.png", "2 objets vivants : Chapeau Shushivan, Cape Shushivan. Ils se nourrissent d'objets de leur catégorie et changen"),
        new(432, 10, "Panoplie d'apparat Colorivante 1", "Coulive Ceremonial Set 1", 1500, null, "/media/tiphon/boutique/objets-vivants/v1/432.png", "3 objets vivants : Chapeau Colorivant, Cape Colorivante, Bouclier Colorivant. Ils se nourrissent d'objets de l"),
        new(435, 10, "Panoplie d'apparat Samourivan", "Samuralive Ceremonial Set", 1500, null, "/media/tiphon/boutique/objets-vivants/v1/435.png", "3 objets vivants : Casque Samourivan, Cape Samourivan, Bouclier Samourivan. Ils se nourrissent d'objets de leu"),
        new(436, 10, "Panoplie d'apparat Cass'Noisettan", "Nut'Itinem Ceremonial Set", 1500, null, "/media/tiphon/boutique/objets-vivants/v1/436.png", "3 objets vivants : Casque Cass'Noisettan, Cape Cass'Noisettan, Bouclier Cass'Noisettan. Ils se nourrissent d'o"),
        new(437, 10, "Panoplie d'apparat de chevalier d'Astrub", "Astrub Knight Ceremonial Set", 1500, null, "/media/tiphon/boutique/objets-vivants/v1/437.png", "3 objets vivants : Heaume de chevalier d'Astrub, Pèlerine de chevalier d'Astrub, Égide de chevalier d'Astrub."),
        // Présentation
        new(53, 11, "Mimibiote", "Mimisymbic", 400, null, "/media/item-icons/14100.png", ""),
        // Panoplies
        new(159, 20, "Kamaplie", "Bagogol Set", 400, null, "/media/tiphon/boutique/panoplies/v1/159.png", "Bonus de panoplie : Prospection +10"),
        new(160, 20, "Panoplie Ananas", "Pineapi Set", 400, null, "/media/tiphon/boutique/panoplies/v1/160.png", "Bonus de panoplie : Prospection +20"),
        new(161, 20, "Dragounoplie Rose", "Pink Dragoone Set", 600, null, "/media/tiphon/boutique/panoplies/v1/161.png", "Bonus de panoplie : Puissance +30"),
        new(162, 20, "Makinoplie", "Makizuset", 600, null, "/media/tiphon/boutique/panoplies/v1/162.png", "Bonus de panoplie : Force +40 · Chance +40"),
        new(163, 20, "Pacmanoplie", "Pacmanic Set", 600, null, "/media/tiphon/boutique/panoplies/v1/163.png", "Bonus de panoplie : Sagesse +15 · Dommages +4 · Puissance +10"),
        new(164, 20, "Panolita", "Lol-ita Set", 600, null, "/media/tiphon/boutique/panoplies/v1/164.png", "Bonus de panoplie : Do. Neutre +3 · Do. Terre +3 · Do. Feu +3 · Do. Air +3 · Do. Eau +3"),
        new(165, 20, "Panoplie Ailée", "Airmees Set", 600, null, "/media/tiphon/boutique/panoplies/v1/165.png", "Bonus de panoplie : Agilité +40 · Intelligence +40"),
        new(166, 20, "Panoplie Culottée", "Cheeky Set", 600, null, "/media/tiphon/boutique/panoplies/v1/166.png", "Bonus de panoplie : Intelligence +30 · Do. Feu +3"),
        new(167, 20, "Panoplie de Kéké", "Tailblazer Set", 600, null, "/media/tiphon/boutique/panoplies/v1/167.png", "Bonus de panoplie : Vitalité +20 · Sagesse +10 · PO +1"),
        new(168, 20, "Panoplie de l'Envahisseur", "Spacevader Set", 600, null, "/media/tiphon/boutique/panoplies/v1/168.png", "Bonus de panoplie : Initiative +120 · Vitalité +20 · % Critique +5 · Intelligence +10 · Soins +5"),
        new(169, 20, "Panoplie du Ninja Blanc", "White Ninja Set", 600, null, "/media/tiphon/boutique/panoplies/v1/169.png", "Bonus de panoplie : Agilité +30 · Chance +30"),
        new(170, 20, "Panoplie du Ninja Noir", "Black Ninja Set", 600, null, "/media/tiphon/boutique/panoplies/v1/170.png", "Bonus de panoplie : Intelligence +30 · Force +30"),
        new(171, 20, "Panoplie Geisha", "Geisha Set", 600, null, "/media/tiphon/boutique/panoplies/v1/171.png", "Bonus de panoplie : Agilité +30 · Force +30"),
        new(172, 20, "Panoplie Kawaïï", "Adora Set", 600, null, "/media/tiphon/boutique/panoplies/v1/172.png", "Bonus de panoplie : Chance +30 · Do. Eau +3"),
        new(173, 20, "Panoplie Kouin-Kouin Jaune", "Yellow Quaquack Set", 600, null, "/media/tiphon/boutique/panoplies/v1/173.png", "Bonus de panoplie : Chance +30 · Intelligence +30"),
        new(174, 20, "Panoplie Kouin-Kouin Noir", "Black Quaquack Set", 600, null, "/media/tiphon/boutique/panoplies/v1/174.png", "Bonus de panoplie : Vitalité +45"),
        new(175, 20, "Panoplie Nomen Tengu", "Nomen Tengu Set", 600, null, "/media/tiphon/boutique/panoplies/v1/175.png", "Bonus de panoplie : Agilité +30 · Do. Air +3"),
        new(176, 20, "Panoplie Nō", "Noh Set", 600, null, "/media/tiphon/boutique/panoplies/v1/176.png", "Bonus de panoplie : Tacle +3 · Vitalité +30"),
        new(177, 20, "Panoplie Samouraï", "Samurai Set", 600, null, "/media/tiphon/boutique/panoplies/v1/177.png", "Bonus de panoplie : Fuite +3 · Puissance +15"),
        new(178, 20, "Panoplie Shincha", "Shincha Set", 600, null, "/media/tiphon/boutique/panoplies/v1/178.png", "Bonus de panoplie : Force +40 · Do. Terre +4"),
        new(179, 20, "Panoplie Tétriste", "Tetra Set", 600, null, "/media/tiphon/boutique/panoplies/v1/179.png", "Bonus de panoplie : Sagesse +20 · Vitalité +40 · Initiative +200"),
        new(180, 20, "Panoplong", "King Pong Set", 600, null, "/media/tiphon/boutique/panoplies/v1/180.png", "Bonus de panoplie : Vitalité +30 · Puissance +30 · Dommages +3 · PO +1"),
        new(181, 20, "Soubrettoplie", "Domestic Set", 600, null, "/media/tiphon/boutique/panoplies/v1/181.png", "Bonus de panoplie : Soins +4"),
        new(182, 20, "Panoplie du Ballotin", "Sweetheart Set", 600, null, "/media/tiphon/boutique/panoplies/v1/182.png", "Bonus de panoplie : Puissance +10 · Soins +5 · Fuite +10"),
        // Attitudes, 24 parchemins d'attitude.
        new(280, 21, "Applaudir", "Emote Scroll: Applaud", 500, null, "/media/tiphon/boutique/attitudes/v1/280.png", "Ce parchemin vous permet d'apprendre l'attitude Applaudir."),
        new(281, 21, "Attirer l'attention", "Emote Scroll: Draw Attention", 500, null, "/media/tiphon/boutique/attitudes/v1/281.png", "Ce parchemin vous permet d'apprendre l'attitude Attirer l'attention"),
        new(282, 21, "Colère de Bolgrot", "Emote Scroll: Bolgrot's Wrath", 500, null, "/media/tiphon/boutique/attitudes/v1/282.png", "Ce parchemin vous permet d'apprendre l'attitude Colère de Bolgrot."),
        new(283, 21, "Criminel", "Emote Scroll: Criminal", 500, null, "/media/tiphon/boutique/attitudes/v1/283.png", "Ce parchemin vous permet d'apprendre l'attitude spéciale de la classe Sram."),
        new(284, 21, "Croiser les bras", "Emote Scroll: Cross Arms", 500, null, "/media/tiphon/boutique/attitudes/v1/284.png", "Ce parchemin vous permet d'apprendre l'attitude Croiser les bras."),
        new(285, 21, "Danse", "Emote Scroll: Dance", 500, null, "/media/tiphon/boutique/attitudes/v1/285.png", "Ce parchemin vous permet d'apprendre l'attitude Danse."),
        new(286, 21, "Explosif", "Emote Scroll: Explosive", 500, null, "/media/tiphon/boutique/attitudes/v1/286.png", "Ce parchemin vous permet d'apprendre l'attitude spéciale de la classe Roublard."),
        new(287, 21, "Faire coucou", "Emote Scroll: Hey", 500, null, "/media/tiphon/boutique/attitudes/v1/287.png", "Ce parchemin vous permet d'apprendre l'attitude Faire coucou."),
        new(288, 21, "Faire un bisou", "Emote Scroll: Kiss", 500, null, "/media/tiphon/boutique/attitudes/v1/288.png", "Ce parchemin vous permet d'apprendre l'attitude Faire un bisou."),
        new(289, 21, "Faire un signe de la main", "Emote Scroll: Wave", 500, null, "/media/tiphon/boutique/attitudes/v1/289.png", "Ce parchemin vous permet d'apprendre l'attitude Faire un signe de la main."),
        new(290, 21, "Fleurs", "Emote Scroll: Flowers", 500, null, "/media/tiphon/boutique/attitudes/v1/290.png", "Ce parchemin vous permet d'apprendre l'attitude Fleurs."),
        new(291, 21, "Garde-à-vous", "Garde-à-vous", 500, null, "/media/tiphon/boutique/attitudes/v1/291.png", "Ce parchemin vous permet d'apprendre l'attitude Garde-à-vous."),
        new(292, 21, "Halouine", "Emote Scroll: Al Howin", 500, null, "/media/tiphon/boutique/attitudes/v1/292.png", "(Double clic pour apprendre cette attitude) Ce parchemin vous permet de la secouer dans le noir pour la faire"),
        new(293, 21, "Intemporel", "Emote Scroll: Timeless", 500, null, "/media/tiphon/boutique/attitudes/v1/293.png", "Ce parchemin vous permet d'apprendre l'attitude spéciale de la classe Xelor."),
        new(294, 21, "Joie", "Emote Scroll: Joy", 500, null, "/media/tiphon/boutique/attitudes/v1/294.png", "Ce parchemin vous permet d'apprendre l'attitude Joie."),
        new(295, 21, "Jouer de la flûte", "Emote Scroll: Play the Flute", 500, null, "/media/tiphon/boutique/attitudes/v1/295.png", "Ce parchemin vous permet d'apprendre l'attitude Jouer de la flûte."),
        new(296, 21, "Kamarena", "Emote Scroll: Kamarena", 500, null, "/media/tiphon/boutique/attitudes/v1/296.png", "Ce parchemin vous permet d'apprendre l'attitude Kamarena."),
        new(297, 21, "Lâcher les gaz", "Emote Scroll: Break Wind", 500, null, "/media/tiphon/boutique/attitudes/v1/297.png", "Ce parchemin vous permet d'apprendre à lâcher les gaz, mais attention de ne pas trop en abuser... cela peut êt"),
        new(298, 21, "Mains sur les hanches", "Emote Scroll: Hands on Hips", 500, null, "/media/tiphon/boutique/attitudes/v1/298.png", "Ce parchemin vous permet d'apprendre l'attitude Mains sur les hanches."),
        new(299, 21, "Manolias", "Emote Scroll: Manolias", 500, null, "/media/tiphon/boutique/attitudes/v1/299.png", "Ce parchemin vous permet d'apprendre l'attitude Manolias."),
        new(300, 21, "Montrer sa peur", "Emote Scroll: Show Fear", 500, null, "/media/tiphon/boutique/attitudes/v1/300.png", "Ce parchemin vous permet d'apprendre l'attitude Montrer sa peur."),
        new(301, 21, "Montrer son arme", "Emote Scroll: Show Weapon", 500, null, "/media/tiphon/boutique/attitudes/v1/301.png", "Ce parchemin vous permet d'apprendre l'attitude Montrer son arme."),
        new(302, 21, "Motus", "Emote Scroll: Mum's The Word", 500, null, "/media/tiphon/boutique/attitudes/v1/302.png", "Ce parchemin vous permet d'apprendre l'attitude Motus."),
        new(303, 21, "Offrir un cadeau", "Emote Scroll: Give a Gift", 500, null, "/media/tiphon/boutique/attitudes/v1/303.png", "Ce parchemin vous permet d'apprendre l'attitude Offrir un cadeau."),
    ];

    /// <summary>
    /// Returns a freshly built catalogue whose names and labels are English when anglais is true
    /// and French otherwise. The prices, percentages and Fin values depend on the current server
    /// time, so two calls made on either side of midnight can differ.
    /// </summary>
    public static CatalogueBoutique Catalogue(bool anglais)
    {
        // The clock is read once so that every deadline derives from the same instant. Reading it
        // separately for each deadline could straddle midnight and give the daily and weekly
        // deadlines different base days.
        var maintenant = HeureServeur.Maintenant;
        // Converts a wall-clock midnight in HeureServeur.Zone to Unix milliseconds. The Kind is
        // reset to Unspecified because ConvertTimeToUtc throws when a Local or Utc kind disagrees
        // with the zone passed to it. With Unspecified, the value is read as a time in that zone.
        // The function is static, so it captures nothing from the enclosing method.
        static long Ms(DateTime minuitBruxelles) =>
            new DateTimeOffset(TimeZoneInfo.ConvertTimeToUtc(
                DateTime.SpecifyKind(minuitBruxelles, DateTimeKind.Unspecified),
                HeureServeur.Zone)).ToUnixTimeMilliseconds();
        // This is the midnight that starts tomorrow. For example, at 14:30 on a Tuesday it is
        // Wednesday 00:00 in the server zone. Both the daily deal slide and article 73 end at this
        // value.
        var finJour = Ms(maintenant.Date.AddDays(1));
        // Returns the midnight that opens the next occurrence of the given weekday strictly after
        // today. It uses the same captured instant as finJour.
        long ProchainJour(DayOfWeek jour)
        {
            // Adding 7 keeps the left operand non-negative, because C# % keeps the sign of the
            // dividend. Example: today Saturday (6) and target Monday (1) give (1 − 6 + 7) % 7 =
            // 2.
            int j = ((int)jour - (int)maintenant.DayOfWeek + 7) % 7;
            // A result of 0 means the target day is today, which has already begun, so a full week
            // is used instead. On a Monday, ProchainJour(Monday) therefore lands seven days ahead.
            // In the Saturday example, Date plus 2 gives Monday 00:00. The offset always ends up
            // between 1 and 7 days.
            return Ms(maintenant.Date.AddDays(j == 0 ? 7 : j));
        }
        // The weekend promotion ends as Monday begins. When called on a Monday itself, the
        // deadline is the following Monday.
        var finWeekEnd = ProchainJour(DayOfWeek.Monday);
        // A row gets the weekend markdown only if its rubrique is 20 and its id appears here.
        // Every set row from 159 to 182 is listed. Contains on a HashSet is a constant-time lookup
        // for each row.
        HashSet<int> selections = [71, 72, 70, 74, 68, 76, 79, 15, 64, 75, 77, 85, 87, 17, 32, 92, 94, 104, 110, 66, 131, 141, 142, 155, 159, 160, 161, 162, 163, 164, 165, 166, 167, 168, 169, 170, 171, 172, 173, 174, 175, 176, 177, 178, 179, 180, 181, 182, 280, 281, 282, 283, 284, 285, 286, 287, 288, 289, 290, 291, 292, 293, 294, 295, 296, 297, 298, 299, 300, 301, 302, 303, 29, 30, 31, 431, 432, 435, 436, 437];
        // The key is placed between a fixed folder prefix and the .png extension. For example,
        // "week-end" becomes that folder's week-end.png, so keys must match the image file names.
        static string Photo(string cle) => "/media/tiphon/boutique/une/v1/" + cle + ".png";
        // Each row becomes a new ArticleBoutique, so callers can change the result without
        // touching s_articles.
        var articles = s_articles.Select(l =>
        {
            // Defaults before any markdown is applied: full price, no PrixBarre, up to 100 per
            // purchase, and content made of a single line holding the article's own id with
            // quantity 1.
            var a = new ArticleBoutique
            {
                Id = l.Id, Categorie = l.Rubrique,
                Nom = anglais ? l.En : l.Fr, Description = l.Description,
                Prix = l.Prix, Vignette = l.Vignette, QuantiteMax = 100,
                Contenu = [new LigneDeContenu { ItemId = l.Id, Quantite = 1 }],
            };
            // A permanent markdown is used only when Barre is strictly above Prix. Row 7, for
            // example, shows 6000 against 7500. A Barre equal to or below Prix is ignored and the
            // article stays at full price. Fin is set to 0 rather than a timestamp because this
            // markdown has no end.
            if (l.Barre is { } b && b > l.Prix) { a.PrixBarre = b; a.Origine = "permanente"; a.Fin = 0; }
            // Id 73 is the daily deal. This branch runs after the permanent check and overwrites
            // PrixBarre, Origine and Fin. So id 73 would take the daily markdown even if its row
            // carried a Barre.
            if (l.Id == 73)
            {
                // Arrondi à la dizaine inférieure : -30 % du jour et -20 % du week-end.
                a.PrixBarre = l.Prix;
                // Multiplying before dividing keeps the integer arithmetic exact. Dividing by 1000
                // and then multiplying by 10 truncates the result to the lower multiple of ten.
                // Example: 3000 × 70 = 210000, then / 1000 = 210, then × 10 = 2100. A price of
                // 2505 would give 175350 / 1000 = 175, so 1750.
                a.Prix = l.Prix * 70 / 1000 * 10;
                // Origine tells the markdowns apart: "permanente", "jour" or "week_end".
                a.Origine = "jour";
                // This is the same instant as the offer slide's Fin, so the article and the slide
                // count down together.
                a.Fin = finJour;
            }
            else if (l.Rubrique == 20 && selections.Contains(l.Id) && a.PrixBarre is null)
            {
                // The PrixBarre null test skips rows that already carry a permanent markdown, so
                // markdowns never stack. Being an else branch, this path also never applies to id
                // 73.
                a.PrixBarre = l.Prix;
                // Same truncation as the daily deal, but keeping 80 %. Example: 600 × 80 = 48000,
                // then / 1000 = 48, then × 10 = 480. A price of 400 gives 320.
                a.Prix = l.Prix * 80 / 1000 * 10;
                a.Origine = "week_end";
                // Ends when Monday begins, matching the week_end slide.
                a.Fin = finWeekEnd;
            }
            // The percentage is computed from the final prices, and the double cast avoids integer
            // division. Article 73 gives 1 − 2100/3000 = 0.3, so 30. Row 7 gives 1 − 6000/7500 =
            // 0.2, so 20. A set at 600 cut to 480 gives 20. Math.Round defaults to rounding halves
            // to even. Articles without a PrixBarre leave Pourcent unset.
            if (a.PrixBarre is { } bb) a.Pourcent = (int)Math.Round(100.0 * (1 - (double)a.Prix / bb));
            // Bundle offers are keyed by id. Each lot's PrixBarre equals quantity × unit Prix.
            // Five chests cost 5 × 400 = 2000 but sell for 1800, and ten cost 4000 but sell for
            // 3200. Five candies cost 5 × 300 = 1500 and sell for 1000. For id 53, ten cost 10 ×
            // 400 = 4000 and sell for 3000. These lot prices are fixed and ignore any markdown on
            // the unit price. Every other id gets an empty list rather than null.
            a.Lots = l.Id switch
            {
                34 or 35 or 36 or 37 or 38 or 56 =>
                [
                    new LotBoutique { Quantite = 5, Prix = 1800, PrixBarre = 2000 },
                    new LotBoutique { Quantite = 10, Prix = 3200, PrixBarre = 4000 },
                ],
                49 or 50 => [new LotBoutique { Quantite = 5, Prix = 1000, PrixBarre = 1500 }],
                53 => [new LotBoutique { Quantite = 10, Prix = 3000, PrixBarre = 4000 }],
                _ => [],
            };
            // The article is returned only after Pourcent has been computed, so Pourcent reflects
            // the final Prix and PrixBarre.
            return a;
        }).ToList();
        // Builds a rotation slide whose countdown ends at the midnight opening the given weekday,
        // computed separately for each slide. The vignettes are copied into a new collection, and
        // the background comes from Photo, so the key must name an existing image.
        DiapoAccueil Tournante(int rubrique, string cle, string fr, string en,
            string ongletFr, string ongletEn, DayOfWeek jour, int[] vignettes) => new()
        {
            Genre = "tournante", Rubrique = rubrique,
            Titre = anglais ? en : fr, Onglet = anglais ? ongletEn : ongletFr,
            LibelleFin = anglais ? "Shop rotation in" : "Rotation de la boutique dans",
            Fin = ProchainJour(jour), Vignettes = [.. vignettes],
            Bouton = anglais ? "View selection" : "Voir la sélection",
            Fond = Photo(cle),
        };
        // Each Articles count is a hand-kept number that must stay equal to the number of rows
        // with that rubrique in s_articles. Ordre values skip 4 and 7. Cases and CasesEnPlus list
        // article ids from the table, and Portes is left empty.
        return new CatalogueBoutique
        {
            Categories =
            [
                new() { Id = 22, Nom = anglais ? "Chests" : "Coffres", Ordre = 1, Articles = 6 },
                new() { Id = 3, Nom = anglais ? "Scrolls" : "Parchemins", Ordre = 2, Articles = 7 },
                new() { Id = 4, Nom = anglais ? "Shields" : "Boucliers", Ordre = 3, Articles = 3 },
                new() { Id = 5, Nom = anglais ? "Pets" : "Familiers", Ordre = 5, Articles = 25 },
                new() { Id = 6, Nom = anglais ? "Petsmounts" : "Montiliers", Ordre = 6, Articles = 3 },
                new() { Id = 8, Nom = anglais ? "Consumables" : "Consommables", Ordre = 8, Articles = 2 },
                new() { Id = 9, Nom = anglais ? "Services" : "Services", Ordre = 9, Articles = 8 },
                new() { Id = 10, Nom = anglais ? "Living Objects" : "Objets Vivants", Ordre = 10, Articles = 8 },
                new() { Id = 11, Nom = anglais ? "Cosmetics" : "Cosmétiques", Ordre = 11, Articles = 1 },
                new() { Id = 20, Nom = anglais ? "Sets" : "Panoplies", Ordre = 12, Articles = 24 },
                new() { Id = 21, Nom = anglais ? "Emotes" : "Attitudes", Ordre = 13, Articles = 24 },
            ],
            Articles = articles,
            Accueil = new AccueilBoutique
            {
                Cases = [73, 71, 165, 285, 31, 72],
                CasesEnPlus = [74, 170],
                Portes = [],
                Diapos =
                [
                    new()
                    {
                        // The Pourcent of 30 here and of 20 on the weekend slide are fixed values.
                        // They agree with the percentages computed for the articles only while the
                        // daily and weekend factors stay at 70 and 80. Changing either factor
                        // means updating the matching slide as well.
                        Genre = "offre", Article = 73, Pourcent = 30,
                        Titre = anglais ? "Deal of the day" : "Offre du jour",
                        Onglet = anglais ? "Deal of the day" : "Offre du jour",
                        LibelleFin = anglais ? "Ends in" : "Se termine dans",
                        Fin = finJour, Fond = Photo("offre-du-jour"),
                    },
                    new()
                    {
                        Genre = "week_end", Rubrique = 20, Pourcent = 20,
                        Titre = anglais ? "Sets at −20%" : "Panoplies à −20 %",
                        Onglet = anglais ? "Sets −20%" : "Panoplies −20 %",
                        LibelleFin = anglais ? "Weekend deal, ends in" : "Promo du week-end, fin dans",
                        Fin = finWeekEnd,
                        Vignettes = [165, 170, 178],
                        Bouton = anglais ? "View selection" : "Voir la sélection",
                        Fond = Photo("week-end"),
                    },
                    Tournante(21, "attitudes", "Attitudes du moment", "Featured emotes",
                        "Attitudes", "Emotes", DayOfWeek.Monday, [285, 288, 290]),
                    Tournante(20, "panoplies", "Panoplies du moment", "Featured sets",
                        "Panoplies", "Sets", DayOfWeek.Wednesday, [165, 170, 178]),
                    Tournante(5, "familiers", "Familiers du moment", "Featured pets",
                        "Familiers", "Pets", DayOfWeek.Friday, [71, 74, 70]),
                    Tournante(10, "objets-vivants", "Objets vivants du moment", "Featured living objects",
                        "Objets vivants", "Living objects", DayOfWeek.Monday, [29, 435, 437]),
                ],
            },
        };
    }
}
