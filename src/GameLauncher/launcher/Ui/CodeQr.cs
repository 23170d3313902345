using System;
using System.Windows;
using System.Windows.Media;
using QRCoder;

namespace GameLauncher.Ui
{
    /// <summary>
    /// Dessine un QR code en vecteur — une seule géométrie, noir sur blanc, que le
    /// lanceur étend à la taille voulue. Aucune bibliothèque d'image : la netteté ne
    /// dépend pas d'un rééchantillonnage.
    /// </summary>
    public static class CodeQr
    {
        /// <summary>Le QR du texte, ou <c>null</c> s'il n'y a rien à y mettre.</summary>
        public static DrawingImage? Dessiner(string? texte)
        {
            if (string.IsNullOrWhiteSpace(texte))
            {
                return null;
            }

            using var generateur = new QRCodeGenerator();
            // Correction d'erreur de niveau M.
            using var donnees = generateur.CreateQrCode(texte, QRCodeGenerator.ECCLevel.M);
            var modules = Modules(donnees);
            int cote = modules.GetLength(0);

            // Une seule géométrie : un rectangle par plage de modules noirs d'une
            // même ligne.
            var noirs = new StreamGeometry();
            using (var contexte = noirs.Open())
            {
                for (int y = 0; y < cote; y++)
                {
                    int x = 0;
                    while (x < cote)
                    {
                        if (!modules[y, x])
                        {
                            x++;
                            continue;
                        }

                        int debut = x;
                        while (x < cote && modules[y, x])
                        {
                            x++;
                        }
                        contexte.BeginFigure(new Point(debut, y), isFilled: true, isClosed: true);
                        contexte.LineTo(new Point(x, y), isStroked: false, isSmoothJoin: false);
                        contexte.LineTo(new Point(x, y + 1), isStroked: false, isSmoothJoin: false);
                        contexte.LineTo(new Point(debut, y + 1), isStroked: false, isSmoothJoin: false);
                    }
                }
            }
            noirs.Freeze();

            var dessin = new DrawingGroup();
            dessin.Children.Add(new GeometryDrawing(Brushes.White, null,
                new RectangleGeometry(new Rect(0, 0, cote, cote))));
            dessin.Children.Add(new GeometryDrawing(Brushes.Black, null, noirs));
            dessin.Freeze();

            var image = new DrawingImage(dessin);
            image.Freeze();
            return image;
        }

        /// <summary>
        /// La taille d'affichage qui tombe juste sur les modules : un multiple entier
        /// du côté du QR, au moins trois fois ce côté, sans qu'aucun module ne soit
        /// coupé en deux.
        /// </summary>
        public static double TailleNette(ImageSource image, double cible)
        {
            int cote = Math.Max(1, (int)Math.Round(image.Width));
            return cote * Math.Max(3, Math.Floor(cible / cote));
        }

        /// <summary>La matrice des modules — noirs à <c>true</c>. Testable sans affichage.</summary>
        public static bool[,] Modules(string texte)
        {
            using var generateur = new QRCodeGenerator();
            using var donnees = generateur.CreateQrCode(texte, QRCodeGenerator.ECCLevel.M);
            return Modules(donnees);
        }

        private static bool[,] Modules(QRCodeData donnees)
        {
            var matrice = donnees.ModuleMatrix;
            int cote = matrice.Count;
            var modules = new bool[cote, cote];
            for (int y = 0; y < cote; y++)
            {
                for (int x = 0; x < cote; x++)
                {
                    modules[y, x] = matrice[y][x];
                }
            }
            return modules;
        }
    }
}
