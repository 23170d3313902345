/*
 * Refreshes the gift purchase list while keeping which purchases were flagged new, then redraws
 * the open gifts popup, and declares tab and server-state enums.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using GameLauncher.Core;
using GameLauncher.Ui;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;

namespace GameLauncher
{
    public partial class MainWindow : Window
    {
        private enum Onglet { Accueil, Classements, Vote, Parrainage, Encyclopedie, Moisson, Streams, Aide, Boutique }

        private async Task RafraichirLesCadeauxAsync()
        {
            // Ids flagged new are captured before the reload so the flags can be reapplied
            // afterwards; a null _cadeaux gives an empty set.
            HashSet<int> nouveaux = _cadeaux?.Achats.Where(a => a.Nouveau).Select(a => a.Id).ToHashSet() ?? new HashSet<int>();
            await RafraichirLesCadeauxAsync(true);
            foreach (AchatLauncher achat in _cadeaux?.Achats ?? new List<AchatLauncher>())
            {
                // Only previously flagged Ids stay new: with {4} before and purchases 4 and 7
                // after, 4 is true and 7 false.
                achat.Nouveau = nouveaux.Contains(achat.Id);
            }
            // The popup is not redrawn while _envoiEnCours is set.
            if (CadeauxPopup.IsOpen && !_envoiEnCours)
            {
                RemplirLesCadeaux();
            }
        }

        private enum EtatDesServeurs
        {
            Connus,
            AucunOuvert,
            SiteInjoignable
        }
    }
}
