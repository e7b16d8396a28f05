using System;
using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Media;

namespace Pridedor.Models;

/// <summary>
/// Converts any value into a random <see cref="RotateTransform"/> angle in the range 0–360°.
/// Used as the loading spinner rotation — bind to any changing value (e.g. invoice object)
/// so Avalonia re-evaluates the converter and the needle moves to a new random position.
/// </summary>
public sealed class RandomRotationConverter : IValueConverter
{
    /// <summary>
    /// Shared across all instances; Random is not thread-safe, so this relies on converters running
    /// on the UI thread.
    /// </summary>
    private static readonly Random _rng = new();

    /// <summary>
    /// Ignores the value; each re-evaluation, such as a new Invoice binding, gives a fresh angle,
    /// e.g. NextDouble 0.25 gives 90°.
    /// </summary>
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => new RotateTransform(_rng.NextDouble() * 360.0);

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
