/*
 * Holds the type of one registered rhythm game part.
 */
using Microsoft.Extensions.DependencyInjection;

namespace CloneDash.Common.Game;

internal sealed record RhythmGamePartEntry(Type Type);
