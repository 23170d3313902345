namespace GameLauncher.Core;

/// <summary>
/// Lecture d'un état distant : la valeur lue et la raison qui l'accompagne.
/// </summary>
public readonly record struct LectureResultat<T>(T Valeur, RaisonLecture Raison);
