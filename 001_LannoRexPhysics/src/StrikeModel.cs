using System;
using LannoRex.Core;

namespace LannoRex.Physics;

/// <summary>
/// What a grazing strike on turf costs. The less efficient the contact, the more launch, speed
/// and spin the ground takes away. The amount depends on the lie and on how steeply the club
/// comes down.
/// </summary>
public static class StrikeModel
{
    /// <summary>The lie effect of a grazing strike on turf. Returns no effect for any other
    /// strike, for a strike without a measured efficiency, for a non-positive severity, and for a
    /// lie that is not fairway, rough, native or bunker.</summary>
    public static LieEffect TurfEffect(StrikeAnalysis? strike, SurfaceType lie,
        double? angleOfAttackRad, double severity = 1.0)
    {
        // Null, a non-graze strike, a missing efficiency or a non-positive severity all give no
        // effect.
        if (strike is null || strike.Kind != StrikeKind.Fat || strike.Efficiency is null
            || severity <= 0) return LieEffect.None;
        // How hard a graze bites, by the ground under it.
        double exponent = lie switch
        {
            SurfaceType.Fairway => 2.2,
            SurfaceType.Rough => 2.5,
            SurfaceType.Native => 2.8,
            SurfaceType.Bunker => 3.0,
            _ => 0,
        };
        // Only fairway, rough, native and bunker lies carry a nonzero exponent.
        if (exponent is 0) return LieEffect.None;
        // An attack steeper than six degrees down digs further, by up to 0.6 more.
        if (angleOfAttackRad is { } angle)
            exponent += Math.Min(0.60, 0.08 * Math.Max(0, -UnitConversion.RadToDeg(angle) - 6));
        double efficiency = Math.Max(0.40, Math.Min(1.0, strike.Efficiency.Value));
        double contact = 1 - efficiency;
        // Severity above 2 is capped. For example, fairway at efficiency 0.8 and severity 1 gives
        // 0.8^1.2 ≈ 0.765, floored at 0.4.
        double launchScale = Math.Max(0.4, Math.Pow(efficiency, (exponent - 1) * Math.Min(severity, 2)));
        // For example, contact 0.2 keeps max(0.5, 0.7) = 0.7 of the speed and gives a spin factor
        // of min(3, 2) = 2.
        return new LieEffect(lie,
            launchScale,
            Math.Max(0.5, 1 - 1.5 * contact),
            Math.Min(3.0, 10 * contact),
            0);
    }
}
