namespace LannoRex.Game;

using UnityEngine;

/// <summary>
/// A block's crush sensor: knocked out by a landing that is hard enough
/// or a hit that counts, and reported once through a callback.
/// </summary>
public sealed class BlastCrushSensor : MonoBehaviour
{
    /// <summary>Which target this sensor belongs to.</summary>
    public int Id;
    /// <summary>Relative impact speed that knocks a dynamic block out.</summary>
    public float LandingSpeed = 1.2f;
    /// <summary>Impact strength: ball speed times mass, or impulse, that knocks a kinematic block out.</summary>
    public float Health = 3.5f;
    /// <summary>Raised once with the id when the knockout reads.</summary>
    public System.Action<int> KnockedOut;

    private bool _done;

    /// <summary>True once the knockout has read.</summary>
    public bool Done => _done;

    private void OnCollisionEnter(Collision collision) => Judge(collision);
    private void OnCollisionStay(Collision collision) => Judge(collision);

    private void Judge(Collision collision)
    {
        // The knockout reports at most once, even though both Enter and Stay call this every frame
        // of contact.
        if (_done) return;
        var own = GetComponent<Rigidbody>();
        // With no Rigidbody at all, the block is judged like a kinematic one.
        if (own != null && !own.isKinematic)
        {
            // A dynamic block judges by relative impact speed alone.
            if (collision.relativeVelocity.magnitude >= LandingSpeed) KnockOut();
            return;
        }
        // A kinematic block has no velocity of its own; the hitting ball
        // carries all the momentum: speed times mass.
        var other = collision.rigidbody;
        // A kinematic or body-less hitter has no mass to count, so it can never knock out a
        // kinematic block.
        if (other == null || other.isKinematic) return;
        // Either test is enough. For example, a 0.046 kg ball needs about 76 m/s relative speed to
        // reach the default Health of 3.5 by speed times mass, unless the impulse alone gets
        // there.
        if (collision.relativeVelocity.magnitude * other.mass >= Health || collision.impulse.magnitude >= Health) KnockOut();
    }

    /// <summary>Raise the knockout now — also for impacts the collision callback misses.</summary>
    public void KnockOut()
    {
        if (_done) return;
        // The flag is set before invoking, so a handler that calls KnockOut again does nothing.
        _done = true;
        KnockedOut?.Invoke(Id);
    }
}
