/*
 * Carries a list of vote listings and a first-read flag.
 */
using GameLauncher.Core;
namespace GameLauncher.Ui;
public sealed record VotesApparus(IReadOnlyList<VoteListing> Votes, bool PremiereLecture);
