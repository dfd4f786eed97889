/*
 * Pairs a typed value with a display label and optional hint.
 */
namespace GalbeRa.Deploy.Modules.Keys;

/// <summary>
/// As a record, choices are equal when value, label and hint match.
/// </summary>
public sealed record Choice<T>(T Value, string Label, string Hint = "");
