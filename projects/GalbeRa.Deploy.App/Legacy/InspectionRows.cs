/*
 * Declares two immutable value-equality records: a labelled string, and issue text paired with its
 * background brush.
 */
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace GalbeRa.Deploy.App.Legacy;

public sealed record Field(string Label, string Value);
public sealed record Issue(string Text, Brush Background);
