/*
 * Immutable record pairing the number of patched interface keys, counted across all control sets,
 * with the elapsed time.
 */
using System;

namespace MelnoNia.Imager.Bootability;

internal sealed record NicDhcpResult(int NicsPatched, TimeSpan Duration);
