/*
 * Checks how the launcher formats numbers and durations, first in the default French and then in
 * English. Each language switch is undone in a finally block, so later tests still see French.
 */
using GameLauncher.Ui;
using Xunit;

namespace GameLauncher.Tests;

/// <summary>Les nombres et les durées tels que le launcher les écrit, dans la langue affichée.</summary>
public class FormatsTests
{
    [Fact]
    public void UnNombreNeSeCoupePasEtSuitLaLangueAffichee()
    {
        // In French, thousands are separated by U+00A0 no-break spaces, so a number such as 1 234
        // 567 never wraps across two lines.
        Assert.Equal("1\u00A0234\u00A0567", Formats.Nombre(1234567));
        try
        {
            Loc.Changer("en");
            Assert.Equal("1,234,567", Formats.Nombre(1234567));
        }
        finally { Loc.Changer("fr"); }
    }

    [Fact]
    public void UneDureeSeDitEnJoursHeuresOuMinutesJamaisMoinsDUne()
    {
        // Two days, three hours and forty minutes shows only days and hours, so the forty minutes
        // are dropped.
        Assert.Equal("2\u00A0j 3\u00A0h", Formats.Duree(new TimeSpan(2, 3, 40, 0)));
        Assert.Equal("1\u00A0h 5\u00A0min", Formats.Duree(TimeSpan.FromMinutes(65)));
        // A negative span of thirty seconds still shows as one minute, the floor that the test
        // name describes.
        Assert.Equal("1\u00A0min", Formats.Duree(TimeSpan.FromSeconds(-30)));
    }
}
