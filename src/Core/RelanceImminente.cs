namespace GameLauncher.Core;

/// <summary>Demande de relance faite pendant que le launcheur tourne encore (bandeau dans sa fenêtre).</summary>
public sealed record RelanceImminente(bool ALEcran, string Version);
