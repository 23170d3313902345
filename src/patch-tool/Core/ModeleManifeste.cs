/*
 * Immutable records describe an update run: UpdateProgress carries its interim status, and
 * UpdateResult carries the final counts and the failed entries.
 */
using System.Collections.Generic;

namespace GameLauncher.Core;

/// <summary>
/// Both byte counts default to -1 when the caller omits them.
/// </summary>
public sealed record UpdateProgress(
     string Status,
     double Percent,
     bool Indeterminate = false,
     string? Fichier = null,
     long Octets = -1L,
     long OctetsTotal = -1L,
     bool Telechargement = false
 );

public sealed record UpdateResult(
     bool UpToDate,
     int  Updated,
     int  Deleted,
     List<string> Failed
 )
{
    public bool HasFailures => Failed.Count > 0;
}
