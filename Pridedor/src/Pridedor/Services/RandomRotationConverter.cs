/*
 * Gives each bound object a random rotation between 0 and 360 degrees that stays the same on every
 * later conversion of that object.
 */
using System;
using System.Runtime.CompilerServices;
using Avalonia.Data.Converters;
using Avalonia.Media;

namespace Pridedor.Services;

public class RandomRotationConverter : IValueConverter
{
    /// <summary>
    /// Keyed by reference and held weakly, so an angle is dropped once its object is collected, and
    /// equal but distinct objects get separate angles.
    /// </summary>
    private static readonly ConditionalWeakTable<object, object> _angles = new ConditionalWeakTable<object, object>();

    public object? Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        if (value == null) return null;

        double angle = (double)_angles.GetValue(value, _ => Random.Shared.NextDouble() * 360);
        
        return new RotateTransform(angle);
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        throw new NotImplementedException();
    }
}
