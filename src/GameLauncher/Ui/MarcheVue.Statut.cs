using System.Windows.Controls;

namespace GameLauncher.Ui;

public partial class MarcheVue : UserControl
{
    /// <summary>Où en est un objet suivi au marché.</summary>
    private enum Statut
    {
        /// <summary>
        /// Zero is the default, so an unset Statut reads as Vedette.
        /// </summary>
        Vedette = 0,
        Detail = 1,
        Seuil = 2,
        Jamais = 3,
    }
}
