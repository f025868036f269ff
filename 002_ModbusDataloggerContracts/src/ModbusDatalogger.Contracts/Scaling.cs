/*
 * Converts between raw driver readings and engineering values for a tag's scaling spec, and
 * renders the spec as short text. Reads go through ToEngineering, which picks a formula by scaling
 * type and then applies Clamp. Writes go through ToRaw, the algebraic inverse, which does not
 * clamp and throws where the inverse would divide by zero.
 */
using System;
using System.Globalization;

namespace ModbusDatalogger.Contracts;

/// <summary>
/// Scaling math between raw driver values and engineering units.
/// </summary>
public static class Scaling
{
    /// <summary>Raw driver value to engineering units, with clamping applied.</summary>
    public static double ToEngineering(IScalingSpec s, double raw)
    {
        // A span is negative when high is below low, which gives a reversed mapping. A zero raw
        // span falls back to ScaledLow instead of dividing by zero.
        double rawSpan = s.RawHigh - s.RawLow;
        double scaledSpan = s.ScaledHigh - s.ScaledLow;

        double value = s.ScalingType switch
        {
            ScalingType.ScaleOffset => raw * s.Gain + s.Offset,
            ScalingType.Linear => rawSpan == 0 ? s.ScaledLow : s.ScaledLow + ((raw - s.RawLow) * scaledSpan) / rawSpan,
            ScalingType.SquareRoot => rawSpan == 0 || raw <= s.RawLow
                ? s.ScaledLow
                : s.ScaledLow + (Math.Sqrt((raw - s.RawLow) / rawSpan) * scaledSpan),
            _ => raw,
        };

        return Clamp(s, value);
    }

    public static double Clamp(IScalingSpec s, double v)
    {
        // The low bound is applied first, so if ClampLow exceeds ClampHigh the high bound wins.
        if (s.ClampLow is not null && v < s.ClampLow.Value)
        {
            v = s.ClampLow.Value;
        }

        if (s.ClampHigh is not null && v > s.ClampHigh.Value)
        {
            v = s.ClampHigh.Value;
        }

        return v;
    }

    /// <summary>Engineering value back to a raw driver value (the inverse of
    /// <see cref="ToEngineering"/>), for writes. Throws when the mapping is undefined
    /// (zero gain or empty scaled range) rather than writing something nonsense.</summary>
    public static double ToRaw(IScalingSpec s, double eng)
    {
        double rawSpan = s.RawHigh - s.RawLow;
        double scaledSpan = s.ScaledHigh - s.ScaledLow;

        return s.ScalingType switch
        {
            ScalingType.ScaleOffset => s.Gain == 0
                ? throw new InvalidOperationException("Scaling gain is 0, so the value cannot be written.")
                : (eng - s.Offset) / s.Gain,
            ScalingType.Linear => scaledSpan == 0
                ? throw new InvalidOperationException("Scaled range is empty, so the value cannot be written.")
                : s.RawLow + ((eng - s.ScaledLow) * rawSpan) / scaledSpan,
            ScalingType.SquareRoot => scaledSpan == 0
                ? throw new InvalidOperationException("Scaled range is empty, so the value cannot be written.")
                : FromSqrt(s, eng, scaledSpan, rawSpan),
            _ => eng,
        };
    }

    private static double FromSqrt(IScalingSpec s, double eng, double scaledSpan, double rawSpan)
    {
        double fraction = (eng - s.ScaledLow) / scaledSpan;
        // Squaring the fraction undoes the root, so eng 5 on 0..10 gives 0.25*100 = 25 on 0..100.
        // Fractions at or below zero map to RawLow, mirroring the read side.
        return fraction <= 0 ? s.RawLow : s.RawLow + (fraction * fraction * rawSpan);
    }

    /// <summary>Human-readable summary of a tag's scaling.</summary>
    public static string Describe(IScalingSpec s)
    {
        // Shows up to six decimals with trailing zeros dropped, using invariant culture so the
        // text is the same in every locale.
        static string N(double d) => d.ToString("0.######", CultureInfo.InvariantCulture);

        string core = s.ScalingType switch
        {
            ScalingType.ScaleOffset => "×" + N(s.Gain) + (s.Offset >= 0 ? " +" : " −") + N(Math.Abs(s.Offset)),
            ScalingType.Linear => $"{N(s.RawLow)} to {N(s.RawHigh)} → {N(s.ScaledLow)} to {N(s.ScaledHigh)}",
            ScalingType.SquareRoot => $"√ {N(s.RawLow)} to {N(s.RawHigh)} → {N(s.ScaledLow)} to {N(s.ScaledHigh)}",
            _ => "N/A",
        };

        if (s.ClampLow is not null || s.ClampHigh is not null)
        {
            // An absent bound leaves its side empty, e.g. "[0…]".
            core += $" [{(s.ClampLow is null ? "" : N(s.ClampLow.Value))}…{(s.ClampHigh is null ? "" : N(s.ClampHigh.Value))}]";
        }

        return core;
    }
}
