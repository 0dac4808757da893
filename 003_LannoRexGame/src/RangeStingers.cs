/*
 * Builds a row of three pennant markers under a root object parented to the driving range, and
 * keeps them hidden until Show(true). SetFlag positions them: it takes the line to the chosen
 * target, sets the middle pennant at StingerRules.LineMeters of that target's distance, and spaces
 * the other two across the line, each dropped to the ground. The static Judge and Detail grade and
 * describe a ShotResult against a flag distance through StingerRules. Each material and mesh the
 * constructor creates is kept in _owned so Dispose can destroy them along with the root.
 */
using System.Collections.Generic;
using System.Globalization;
using LannoRex.Core;
using LannoRex.Physics;
using UnityEngine;

namespace LannoRex.Game
{
    /// <summary>
    /// One round of Stinger: three pennants across the challenge line at the nominated distance.
    /// The shot is graded on apex and carry against a ceiling. The strips and poles are this
    /// script's own; ground heights come from the range.
    /// </summary>
    public sealed class RangeStingers
    {
        const float Spacing = 2.5f;
        readonly DrivingRange _range;
        readonly Transform[] _pennants = new Transform[3];
        readonly GameObject _root;
        /// <summary>
        /// Holds every material and mesh made through RangeGameProps; Dispose destroys each one
        /// alongside the root.
        /// </summary>
        readonly List<UnityEngine.Object> _owned = new List<UnityEngine.Object>();
        /// <summary>
        /// Stays -1 until SetFlag is first called.
        /// </summary>
        int _target = -1;
        public int Target => _target;

        public RangeStingers(DrivingRange range)
        {
            _range = range;
            _root = new GameObject("Stinger Line");
            _root.transform.SetParent(range.transform, false);
            var flag = RangeGameProps.Lit("Pennant", new Color(0.96f, 0.96f, 0.94f), 0.2f, _owned);
            var poleMaterial = RangeGameProps.Lit("Pennant Pole", new Color(0.35f, 0.36f, 0.38f), 0.3f, _owned);
            var pole = RangeGameProps.Cylinder("Pennant Pole", 0.015f, 1.1f, 8, _owned);
            var strip = RangeGameProps.Pennant("Pennant", 0.78f, 1.1f, 0.45f, _owned);
            // The three holders share one pole mesh, one strip mesh and their two materials.
            for (int i = 0; i < _pennants.Length; i++)
            {
                var holder = new GameObject($"Pennant {i + 1}").transform;
                holder.SetParent(_root.transform, false);
                RangeGameProps.Part(holder, "Pole", pole, poleMaterial);
                RangeGameProps.Part(holder, "Flag", strip, flag);
                _pennants[i] = holder;
            }
            // Starts hidden; only Show changes visibility, and SetFlag only moves the pennants.
            _root.SetActive(false);
        }

        public void Show(bool visible) { if (_root != null) _root.SetActive(visible); }

        /// <summary>Place the three pennants across the challenge line at the nominated distance, each
        /// resting on the ground.</summary>
        public void SetFlag(int rangeTarget)
        {
            RangeGameProps.LineToTarget(_range, rangeTarget, out var origin, out var forward, out var across);
            _target = rangeTarget;
            var mid = origin + forward * (float)StingerRules.LineMeters(_range.DistanceTo(rangeTarget));
            var rotation = Quaternion.LookRotation(forward, Vector3.up);
            for (int i = 0; i < _pennants.Length; i++)
            {
                // For i = 0, 1 and 2 the offsets are -2.5, 0 and +2.5 m along across, so the
                // middle pennant sits on the line itself.
                var p = mid + across * ((i - 1) * Spacing);
                // Only the height is replaced from the ground; x and z stay on the line.
                p.y = RangeGameProps.GroundHeight(_range, p.x, p.z);
                _pennants[i].SetPositionAndRotation(p, rotation);
            }
        }

        public static StingerOutcome Judge(ShotResult result, double flagDistanceMeters)
            => result is null ? StingerOutcome.ShortOfTheLine : StingerRules.Judge(result.ApexHeight, result.CarryFlatDistance, flagDistanceMeters);

        public static string Detail(ShotResult result, double flagDistanceMeters, DistanceUnit unit)
        {
            var line = SkillsChallenge.RoundedDistance(StingerRules.LineMeters(flagDistanceMeters), unit) + (unit == DistanceUnit.Yards ? " YD" : " M");
            // CARRY is formatted with no decimals and the invariant culture, so the text does not
            // change with the machine's locale.
            return "APEX " + RangeGates.Height(result.ApexHeight, unit)
                 + "   ·   CEILING " + RangeGates.Height(StingerRules.CeilingMeters(flagDistanceMeters), unit)
                 + "   ·   CARRY " + UnitConversion.MetersTo(unit, result.CarryFlatDistance).ToString("F0", CultureInfo.InvariantCulture) + (unit == DistanceUnit.Yards ? " YD" : " M")
                 + "   ·   LINE " + line;
        }

        public void Dispose()
        {
            Show(false);
            if (_root != null) UnityEngine.Object.Destroy(_root);
            // The null check skips assets that have already been destroyed.
            foreach (var asset in _owned) if (asset != null) UnityEngine.Object.Destroy(asset);
            _owned.Clear();
        }
    }
}
