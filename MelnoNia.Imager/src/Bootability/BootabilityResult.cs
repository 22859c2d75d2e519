/*
 * Immutable record pairing a BcdeditOutput string with a Duration; equality compares both.
 */
using System;

namespace MelnoNia.Imager.Bootability;

public sealed record BootabilityResult(string BcdeditOutput, TimeSpan Duration);
