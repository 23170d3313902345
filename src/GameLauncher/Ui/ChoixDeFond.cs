using System.Collections.Generic;
using System.Windows.Media;

namespace GameLauncher.Ui
{
    /// <summary>Un fond parmi ceux qu'on tente : ses couleurs, et un aperçu avant d'adopter.</summary>
    public sealed class ChoixDeFond
    {
        public required string Cle { get; init; }
        public required string Nom { get; init; }
        public ImageSource? Miniature { get; init; }

        /// <summary>Les clés des fonds, dans leur ordre.</summary>
        public static readonly IReadOnlyList<string> Tous = ["uni", "braises", "etoiles", "voiles", "veillee", "eclat", "perso"];
    }
}
