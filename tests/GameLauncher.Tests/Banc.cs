using System.Runtime.CompilerServices;
using GameLauncher.Core;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace GameLauncher.Tests;

/// <summary>Les tests écrivent dans un dossier temporaire à eux, jamais dans les vrais dossiers du launcher.</summary>
internal static class Banc
{
    public static readonly string Dossier = Path.Combine(Path.GetTempPath(), "gamelauncher-tests-" + Environment.ProcessId);

    [ModuleInitializer]
    internal static void Preparer()
    {
        Paths.SurchargerDataDir(Path.Combine(Dossier, "donnees"));
        Paths.SurchargerRoot(Path.Combine(Dossier, "jeu"));
    }
}
