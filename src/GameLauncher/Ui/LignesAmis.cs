using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Media;
using GameLauncher.Core;

namespace GameLauncher.Ui;

/// <summary>Une ligne du volet des amis. Le volet garde l'objet d'un sondage à l'autre et le met à jour par
/// <see cref="Reprendre"/> : chaque changement est notifié à l'affichage.</summary>
public sealed class LigneAmi : INotifyPropertyChanged
{
    /// <summary>La pastille d'un compte absent ou inconnu.</summary>
    public static readonly Brush Eteinte = Pinceau(0x6B, 0x72, 0x80);
    private static readonly Brush Verte = Pinceau(0x34, 0xD3, 0x99);
    private static readonly Brush Bleue = Pinceau(0x60, 0xA5, 0xFA);
    private static readonly Brush Orange = Pinceau(0xF5, 0xB0, 0x41);

    private string _pseudo = "", _sousTitre = "";
    private bool _bloque, _dansLeCarnet;
    private EtatAmi _etat;
    private int _nonLus;

    public event PropertyChangedEventHandler? PropertyChanged;

    public int CompteId { get; set; }
    public string Pseudo { get => _pseudo; set => Poser(ref _pseudo, value); }
    public bool Bloque { get => _bloque; set => Poser(ref _bloque, value); }
    public bool DansLeCarnet { get => _dansLeCarnet; set => Poser(ref _dansLeCarnet, value); }
    public string SousTitre { get => _sousTitre; set => Poser(ref _sousTitre, value); }
    public int NonLus { get => _nonLus; set => Poser(ref _nonLus, value); }

    public EtatAmi Etat
    {
        get => _etat;
        set { if (Poser(ref _etat, value)) Notifier(nameof(Pastille)); }
    }

    /// <summary>La couleur de la présence : en jeu, launcher ouvert, absent ou éteinte.</summary>
    public Brush Pastille => Etat switch
    {
        EtatAmi.EnJeu => Verte,
        EtatAmi.Launcher => Bleue,
        EtatAmi.Absent => Orange,
        _ => Eteinte,
    };

    /// <summary>Reprend les valeurs d'une ligne neuve du même compte.</summary>
    public void Reprendre(LigneAmi autre)
    {
        Pseudo = autre.Pseudo;
        Bloque = autre.Bloque;
        DansLeCarnet = autre.DansLeCarnet;
        Etat = autre.Etat;
        SousTitre = autre.SousTitre;
        NonLus = autre.NonLus;
    }

    private bool Poser<T>(ref T champ, T valeur, [CallerMemberName] string nom = "")
    {
        if (EqualityComparer<T>.Default.Equals(champ, valeur)) return false;
        champ = valeur;
        Notifier(nom);
        return true;
    }

    private void Notifier(string nom) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nom));

    private static Brush Pinceau(byte r, byte v, byte b)
    {
        var pinceau = new SolidColorBrush(Color.FromRgb(r, v, b));
        pinceau.Freeze();
        return pinceau;
    }
}

/// <summary>Un message de la conversation ouverte : son texte et sa date lisible.</summary>
public sealed class LigneMessage(MessageAmi message)
{
    public long Id { get; } = message.Id;

    public string Corps { get; } = message.Contenu;

    /// <summary>L'heure aujourd'hui, « Hier » et l'heure la veille, la date avant ; puis « depuis le jeu »
    /// pour un message écrit en jeu.</summary>
    public string Datation { get; } = Dater(message);

    private static string Dater(MessageAmi message)
    {
        var le = message.CreeLe.Kind == DateTimeKind.Unspecified ? message.CreeLe : message.CreeLe.ToLocalTime();
        var heure = le.ToString("HH:mm", Formats.Culture);
        var texte = (DateTime.Today - le.Date).Days switch
        {
            0 => heure,
            1 => Loc.T("amis.message.hier") + " " + heure,
            _ => le.ToString("d MMM", Formats.Culture) + " " + heure,
        };
        return message.EcritDepuisLeJeu ? texte + " · " + Loc.T("amis.message.dujeu") : texte;
    }
}
