using System;
using System.Collections.Generic;
using System.Linq;

namespace GameLauncher.Ui;

/// <summary>
/// Coupe d'un nom entre ses mots : d'abord sur une ligne en réduisant la taille, puis sur des lignes
/// équilibrées, jamais à l'intérieur d'un mot.
/// </summary>
public static class CoupeDesNoms
{
    /// <summary>Plancher absolu quand la hauteur est réservée.</summary>
    public const double Plancher = 7;

    /// <summary>Cran de réduction de la taille.</summary>
    public const double Pas = 0.5;

    /// <summary>
    /// Groupes insécables du texte : les mots du préfixe et les nombres restent collés au mot qui suit
    /// (au dernier groupe s'ils finissent le texte).
    /// </summary>
    public static List<string> Groupes(string texte, string? prefixe = null)
    {
        string[] mots = texte.Split(new[] { ' ', '\t', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
        var groupes = new List<string>();
        string? enAttente = null;
        int motsDuPrefixe = prefixe?.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length ?? 0;

        foreach (string mot in mots)
        {
            string groupe = enAttente == null ? mot : enAttente + " " + mot;
            if (motsDuPrefixe > 0 || EstUnNombre(mot))
            {
                motsDuPrefixe = Math.Max(0, motsDuPrefixe - 1);
                enAttente = groupe;
            }
            else
            {
                groupes.Add(groupe);
                enAttente = null;
            }
        }

        if (enAttente != null)
        {
            if (groupes.Count > 0)
                groupes[^1] = groupes[^1] + " " + enAttente;
            else
                groupes.Add(enAttente);
        }
        return groupes;
    }

    /// <summary>Un mot fait de chiffres et de signes de nombre, avec au moins un chiffre ou un « × ».</summary>
    public static bool EstUnNombre(string mot)
        => mot.Length > 0
           && mot.All(c => char.IsDigit(c) || c is '%' or '+' or ',' or '-' or '.' or '\u00A0' or '×' or '\u202F' or '−')
           && mot.Any(c => char.IsDigit(c) || c == '×');

    /// <summary>
    /// Une ligne de la taille de base jusqu'à <paramref name="tailleMinUneLigne"/> ; sinon des lignes
    /// équilibrées jusqu'au plancher ; sinon un remplissage au plancher.
    /// </summary>
    public static Disposition Disposer(IReadOnlyList<string> groupes, double largeur, int lignesMax, double tailleBase,
                                       double tailleMinUneLigne, double tailleMin, Func<string, double, double> mesure,
                                       bool hauteurFixe = false, Func<int, double, bool>? tient = null,
                                       double tailleSurPlusieurs = 0)
    {
        string texte = string.Join(" ", groupes);
        lignesMax = Math.Max(1, lignesMax);
        tient ??= (_, _) => true;

        for (double taille = tailleBase; taille >= tailleMinUneLigne - 1e-9; taille -= Pas)
        {
            if (tient(1, taille) && mesure(texte, taille) <= largeur)
                return new Disposition(taille, [texte]);
        }

        double plancher = hauteurFixe ? Math.Min(tailleMin, Plancher) : tailleMin;
        double depart = tailleSurPlusieurs > 0
            ? Math.Max(Math.Min(tailleSurPlusieurs, tailleBase), plancher)
            : tailleBase;

        for (double taille = depart; taille >= plancher - 1e-9; taille -= Pas)
        {
            for (int lignes = 1; lignes <= lignesMax; lignes++)
            {
                if (!tient(lignes, taille)) continue;
                var coupe = Equilibrer(groupes, largeur, lignes, taille, mesure);
                if (coupe != null)
                    return new Disposition(taille, coupe);
            }
        }

        return new Disposition(plancher, Remplir(groupes, largeur, plancher, mesure));
    }

    /// <summary>
    /// Disposition dans une hauteur réservée : si le nom tomberait sous la taille minimale, on essaie
    /// avec la hauteur du pied en plus (une ligne de plus). Le pied cède quand cette disposition,
    /// plus grande, dépasse <paramref name="lignesMax"/>.
    /// </summary>
    public static (Disposition Disposition, bool PiedCede) DisposerCase(IReadOnlyList<string> groupes, double largeur, int lignesMax,
                                                                       double tailleBase, double tailleMinUneLigne, double tailleMin,
                                                                       Func<string, double, double> mesure, bool hauteurFixe,
                                                                       Func<int, double, double> hauteur, double hauteurReservee,
                                                                       double hauteurCedable, double tailleSurPlusieurs = 0)
    {
        var sansPied = Disposer(groupes, largeur, lignesMax, tailleBase, tailleMinUneLigne, tailleMin, mesure,
                                hauteurFixe, null, tailleSurPlusieurs);
        if (!hauteurFixe || hauteurCedable <= 0 || sansPied.Taille >= tailleMin - 1e-9)
            return (sansPied, false);

        double place = hauteurReservee + hauteurCedable;
        var avecPied = Disposer(groupes, largeur, lignesMax + 1, tailleBase, tailleMinUneLigne, tailleMin, mesure,
                                true, (lignes, taille) => hauteur(lignes, taille) <= place + 0.5, tailleSurPlusieurs);
        if (!(avecPied.Taille > sansPied.Taille + 1e-9))
            return (sansPied, false);

        return (avecPied, avecPied.Lignes.Count > lignesMax);
    }

    /// <summary>
    /// Coupe en exactement <paramref name="n"/> lignes qui tiennent dans la largeur : la ligne la plus
    /// large est la plus courte possible, à égalité la première ligne est la plus longue. null sinon.
    /// </summary>
    public static List<string>? Equilibrer(IReadOnlyList<string> groupes, double largeur, int n, double taille,
                                           Func<string, double, double> mesure)
    {
        if (n < 1 || n > groupes.Count)
            return null;

        var memo = new Dictionary<(int, int), double>();

        double Largeur(int debut, int fin)
        {
            if (!memo.TryGetValue((debut, fin), out double l))
                memo[(debut, fin)] = l = mesure(string.Join(" ", groupes.Skip(debut).Take(fin - debut)), taille);
            return l;
        }

        if (n == 1)
        {
            if (!(Largeur(0, groupes.Count) <= largeur))
                return null;
            return [string.Join(" ", groupes)];
        }

        List<int>? meilleures = null;
        double meilleurMax = double.MaxValue;
        double meilleurePremiere = 0;
        int[] coupes = new int[n + 1];
        coupes[n] = groupes.Count;

        void Essayer(int ligne)
        {
            if (ligne == n)
            {
                double max = 0;
                for (int i = 0; i < n; i++)
                {
                    double l = Largeur(coupes[i], coupes[i + 1]);
                    if (l > largeur)
                        return;
                    max = Math.Max(max, l);
                }
                double premiere = Largeur(coupes[0], coupes[1]);
                if (max < meilleurMax - 1e-6 || Math.Abs(max - meilleurMax) <= 1e-6 && premiere > meilleurePremiere)
                {
                    meilleurMax = max;
                    meilleurePremiere = premiere;
                    meilleures = coupes.ToList();
                }
                return;
            }

            for (int fin = coupes[ligne - 1] + 1; fin <= groupes.Count - (n - ligne); fin++)
            {
                if (Largeur(coupes[ligne - 1], fin) > largeur)
                    break;
                coupes[ligne] = fin;
                Essayer(ligne + 1);
            }
        }

        Essayer(1);
        if (meilleures == null)
            return null;

        var lignes = new List<string>(n);
        for (int i = 0; i < n; i++)
            lignes.Add(string.Join(" ", groupes.Skip(meilleures[i]).Take(meilleures[i + 1] - meilleures[i])));
        return lignes;
    }

    /// <summary>Remplissage glouton : chaque ligne reçoit des groupes tant qu'elle tient dans la largeur.</summary>
    public static List<string> Remplir(IReadOnlyList<string> groupes, double largeur, double taille,
                                       Func<string, double, double> mesure)
    {
        var lignes = new List<string>();
        string ligne = "";
        foreach (string groupe in groupes)
        {
            string essai = ligne.Length == 0 ? groupe : ligne + " " + groupe;
            if (ligne.Length > 0 && mesure(essai, taille) > largeur)
            {
                lignes.Add(ligne);
                ligne = groupe;
            }
            else
            {
                ligne = essai;
            }
        }
        if (ligne.Length > 0)
            lignes.Add(ligne);
        return lignes;
    }

    /// <summary>Taille retenue et lignes du nom.</summary>
    public sealed record Disposition(double Taille, IReadOnlyList<string> Lignes);
}
