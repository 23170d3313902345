/*
 * Sets up the equipment slot keys, default slot numbers, brushes and JSON options for the build
 * view, and runs its first load. AfficherAsync hands every caller the same unfinished load task,
 * so overlapping displays share one load. PremierChargementAsync gets the classes from the
 * service, or from mock data in preview. It fills the slot number and label maps, then opens the
 * remembered build, the first build, or a blank level 200 build.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;
using GameLauncher.Core;
using Microsoft.Web.WebView2.Core;

namespace GameLauncher.Ui
{
    public partial class GrimoireVue : UserControl
    {
        private static readonly TimeSpan Amortissement = TimeSpan.FromMilliseconds(180);

        private static readonly TimeSpan AttenteEssai = TimeSpan.FromMilliseconds(120);

        /// <summary>
        /// Together the three arrays hold sixteen keys, and each one also appears in
        /// NumerosParDefaut.
        /// </summary>
        private static readonly string[] Gauche = { "amulette", "arme", "anneauGauche", "ceinture", "bottes" };

        private static readonly string[] Droite = { "coiffe", "cape", "anneauDroit", "familier", "bouclier" };

        private static readonly string[] Dofus =
        {
            "dofus1", "dofus2", "dofus3", "dofus4", "dofus5", "dofus6",
        };

        /// <summary>
        /// Gives the sixteen slot keys the numbers 0 to 15.
        /// </summary>
        private static readonly Dictionary<string, int> NumerosParDefaut = new()
        {
            ["amulette"] = 0,
            ["arme"] = 1,
            ["anneauGauche"] = 2,
            ["ceinture"] = 3,
            ["anneauDroit"] = 4,
            ["bottes"] = 5,
            ["coiffe"] = 6,
            ["cape"] = 7,
            ["familier"] = 8,
            ["dofus1"] = 9,
            ["dofus2"] = 10,
            ["dofus3"] = 11,
            ["dofus4"] = 12,
            ["dofus5"] = 13,
            ["dofus6"] = 14,
            ["bouclier"] = 15,
        };

        private static readonly Brush FondPair = Geler("#06FFFFFF");

        private static readonly Brush MorceauPlein = Geler("#FF6FD8FF");

        private static readonly Brush MorceauVide = Geler("#FF152C64");

        /// <summary>
        /// Matches property names regardless of case and reads numbers written as strings, so "200"
        /// fills an int property.
        /// </summary>
        private static readonly JsonSerializerOptions JsonMaquette = new()
        {
            PropertyNameCaseInsensitive = true,
            NumberHandling = JsonNumberHandling.AllowReadingFromString,
        };

        /// <summary>
        /// With no config, b.Id is compared against null.
        /// </summary>
        private bool EstLeBuildRetenu(ResumeBuild b) => b.Id == _config?.GrimoireBuild;

        /// <summary>
        /// Courant marks the build currently open, and the share marker is collapsed for builds
        /// that aren't shared.
        /// </summary>
        private BuildLigneVue LigneDeBuild(ResumeBuild b) => new()
        {
            Id = b.Id,
            Nom = b.Nom,
            Detail = Loc.F("grimoire.identite.texte", NomDeClasse(b.Classe), b.Niveau),
            Tete = Icones.TeteDeClasse(b.Classe, b.Feminin),
            Courant = b.Id == _buildId,
            VisibilitePartage = b.Partage ? Visibility.Visible : Visibility.Collapsed,
        };

        /// <summary>
        /// AfficherAsync reuses this task only while it is unfinished, so a finished load, whether
        /// it succeeded or failed, is started again on the next display.
        /// </summary>
        private Task? _premierChargement;

        /// <summary>
        /// Montre le grimoire : le premier affichage charge les classes, puis ouvre le build retenu. Un affichage
        /// pendant ce chargement l'attend ; après un échec, le suivant réessaie.
        /// </summary>
        public Task AfficherAsync() =>
            _premierChargement is { IsCompleted: false } ? _premierChargement : _premierChargement = PremierChargementAsync();

        private async Task PremierChargementAsync()
        {
            // After a successful load this returns at once, and outside preview it also returns
            // when there is no service.
            if (_chargementFait || (_service == null && !App.IsPreview))
                return;

            // Set before the first await and cleared again if the classes don't arrive.
            _chargementFait = true;
            NoteCentre.Text = Loc.T("grimoire.chargement");

            _classes = App.IsPreview
                ? Maquette<ClassesGrimoire>("classes")
                : await _service.ClassesAsync(default);

            // A null result means the service couldn't be reached, so the next display will retry.
            if (_classes == null)
            {
                _chargementFait = false;
                NoteCentre.Text = Loc.T("grimoire.injoignable");
                return;
            }

            // Fills two maps from each slot: key to id, and id to display name.
            foreach (var emplacement in _classes.Emplacements)
            {
                _numeros[emplacement.Cle] = emplacement.Id;
                _libelles[emplacement.Id] = emplacement.Nom;
            }

            var builds = App.IsPreview
                ? Maquette<MesBuilds>("builds")
                : await _service.BuildsAsync(default);

            // Prefers the remembered build, then the first in the list, and gives null when builds
            // is null or empty.
            var premier = builds?.Builds.FirstOrDefault(b => b.Id == _config?.GrimoireBuild)
                          ?? builds?.Builds.FirstOrDefault();

            // Falls back to a blank build when there is no build or it fails to load.
            if (premier == null || !await ChargerLeBuildAsync(premier.Id))
            {
                _build = new BuildGrimoire
                {
                    Classe = _classes.Classes.FirstOrDefault()?.Id ?? 8,
                    Niveau = 200,
                };
                _buildId = null;
                _nom = "";
                _modifie = false;
                PoserLEntete();
                await MontrerLeCalculAsync();

                // The identity dialog opens only when the list came back empty, not when it is
                // null.
                if (builds?.Builds is { Count: 0 })
                    OuvrirLIdentite(true);
            }

            // Queued at ApplicationIdle so the preview screen opens after pending dispatcher work.
            if (App.IsPreview)
                Dispatcher.BeginInvoke(new Action(OuvrirLEcranDApercu), DispatcherPriority.ApplicationIdle);
        }
    }
}
