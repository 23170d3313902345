using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace GameLauncher.Ui;

/// <summary>
/// Source de localisation de l'interface. Un binding sur Loc[clé] suffit dans le XAML :
/// changer la langue du jeu rafraîchit tous les bindings d'un coup.
/// </summary>
public sealed class Loc : INotifyPropertyChanged
{
    private Loc()
    {
        Core.Marque.Changee += _ => Retraduire();
    }

    public static Loc Instance { get; } = new();

    /// <summary>Tables de traduction disponibles, indexées par code de langue du jeu.</summary>
    private static readonly Dictionary<string, Dictionary<string, string>> Tables = new()
    {
        ["fr"] = Textes.TextesFr.Table,
        ["en"] = Textes.TextesEn.Table,
        ["es"] = Textes.TextesEs.Table,
        ["it"] = Textes.TextesIt.Table,
        ["pt"] = Textes.TextesPt.Table,
    };

    private static Dictionary<string, string> _table = Textes.TextesFr.Table;

    /// <summary>Code de langue courant (fr, en...).</summary>
    public static string Code { get; private set; } = "fr";

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Indexeur utilisé par les bindings : Loc[cle].</summary>
    public string this[string cle] => T(cle);

    public static string T(string cle)
    {
        if (_table.TryGetValue(cle, out var texte))
        {
            return Core.Marque.Texte(texte);
        }

        return Textes.TextesFr.Table.TryGetValue(cle, out var fr)
            ? Core.Marque.Texte(fr)
            : "[" + cle + "]"; // clé inconnue : visible pendant la mise au point, pas de crash
    }

    public static string F(string cle, params object[] valeurs) => string.Format(T(cle), valeurs);

    /// <summary>Change la langue de l'interface.</summary>
    public static void Changer(string code)
    {
        var langue = Core.ClientLanguage.Resoudre(code);
        if (langue.Code == Code)
        {
            return;
        }

        Code = langue.Code;
        _table = Tables.TryGetValue(langue.Code, out var t) ? t : Textes.TextesFr.Table;
        Instance.Retraduire();
    }

    private void Retraduire()
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));
    }
}

/// <summary>
/// {Loc Cle=Connexion} utilisable aussi bien en attribut qu'en élément <TextBlock.Text>.
/// Binding one-way avec réévaluation à chaque notification de Loc.
/// </summary>
public sealed class LocExtension : System.Windows.Markup.MarkupExtension
{
    public LocExtension()
    {
    }

    public LocExtension(string cle)
    {
        Cle = cle;
    }

    public string Cle { get; set; } = "";

    public override object ProvideValue(IServiceProvider serviceProvider)
    {
        var bindingSource = new System.Windows.Data.Binding("[" + Cle + "]")
        {
            Source = Loc.Instance,
            Mode = System.Windows.Data.BindingMode.OneWay,
        };
        return bindingSource.ProvideValue(serviceProvider);
    }
}
