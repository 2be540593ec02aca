/*
 * Pairs an optional left and right entry with an optional verdict for each direction, into the
 * right and into the left.
 */
using LanteZo.Core.Resources;

namespace LanteZo.Core.Compare;

public readonly record struct NamePair(EntryData? Left, EntryData? Right,
    NameVerdict? IntoRight, NameVerdict? IntoLeft);
