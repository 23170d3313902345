/*
 * Defines an immutable record, compared by value, pairing a PackOgrines with a long Monnaie.
 */
using GameLauncher.Core;

namespace GameLauncher.Ui;
public sealed record PaiementCredite(PackOgrines Pack, long Monnaie);
