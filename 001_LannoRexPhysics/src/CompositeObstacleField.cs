using System.Collections.Generic;
using LannoRex.Core;

namespace LannoRex.Physics;

/// <summary>Several obstacle fields standing over one flight. Each segment is put to all of them,
/// and the contact nearest the segment's start wins.</summary>
/// <remarks>Each field's obstacle ids are offset by its index times <see cref="IdsPerField"/>, so
/// a contact still names the obstacle that made it.</remarks>
public sealed class CompositeObstacleField : IObstacleField
{
    /// <summary>The scaling's width: past any field's own id range.</summary>
    private const int IdsPerField = 1_000_000;

    private readonly List<IObstacleField> _fields = new();

    /// <summary>
    /// Null fields, and a null array, are skipped, so _fields never holds null.
    /// </summary>
    public CompositeObstacleField(params IObstacleField[] fields)
    {
        if (fields == null) return;
        foreach (IObstacleField field in fields) if (field != null) _fields.Add(field);
    }

    /// <summary>How many fields stand over the flight.</summary>
    public int Count => _fields.Count;

    /// <summary>The field of a type, searching into any composite it is nested in; null when no
    /// field (or field nested anywhere) is of that type.</summary>
    public T Find<T>() where T : class, IObstacleField
    {
        foreach (IObstacleField field in _fields)
        {
            if (field is T wanted) return wanted;
            if (field is CompositeObstacleField nested)
            {
                T found = nested.Find<T>();
                if (found != null) return found;
            }
        }
        return null;
    }

    public bool Interact(Vec3 previousPosition, ref FlightState state, out ObstacleContact contact)
    {
        bool any = false;
        double first = double.MaxValue;
        FlightState hit = default;
        ObstacleContact hitContact = default;
        for (int i = 0; i < _fields.Count; i++)
        {
            // Each field works on its own copy, so a contact that does not win leaves state
            // unchanged.
            FlightState trial = state;
            if (!_fields[i].Interact(previousPosition, ref trial, out ObstacleContact c)) continue;
            double distance = (c.Position - previousPosition).Magnitude;
            // A tie keeps the earlier field, because only a strictly nearer contact replaces the
            // current one.
            if (distance >= first) continue;
            any = true;
            first = distance;
            hit = trial;
            // The field index is added to the id, giving field 2's obstacle 5 the id 2000005, as
            // long as each field's ids stay below a million.
            hitContact = new ObstacleContact(c.Kind, c.ObstacleId + i * IdsPerField, c.Position,
                c.SpeedBefore, c.KeepsRoll, c.Holds);
        }
        if (any) state = hit;
        contact = hitContact;
        return any;
    }
}
