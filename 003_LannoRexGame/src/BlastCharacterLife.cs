namespace LannoRex.Game;

using UnityEngine;

/// <summary>
/// A living Blast Castle character: sprung, squashing limbs, blinks, eyes that
/// meet the ball, and a cartoon laugh when a hit earns points. It lives on one
/// child of whatever made it and knows nothing about golf.
/// </summary>
public sealed class BlastCharacterLife : MonoBehaviour
{
    /// <summary>The eye pivots that track the ball.</summary>
    [SerializeField] internal Transform[] Pupils = System.Array.Empty<Transform>();
    /// <summary>Eyelids that close over for a blink.</summary>
    [SerializeField] internal Transform[] Lids = System.Array.Empty<Transform>();
    /// <summary>Brow bars that lift for a flinch or the thrill of a hit.</summary>
    [SerializeField] internal Transform[] Brows = System.Array.Empty<Transform>();
    /// <summary>Left and right arm pivots, put at their rest attitude.</summary>
    [SerializeField] internal Transform[] Arms = System.Array.Empty<Transform>();
    /// <summary>The mouth, which opens into a grin while laughing.</summary>
    [SerializeField] internal Transform Mouth;

    /// <summary>World point the eyes look at; they rest when unset.</summary>
    public Vector3? LookAt { get; set; }

    /// <summary>True once the character has begun to pop.</summary>
    public bool Popped => _pop >= 0f;

    /// <summary>A fuller eye — wider, friendlier, less squinted.</summary>
    private const float OpenLid = 0.2f;
    /// <summary>A shut eye.</summary>
    private const float ClosedLid = 1f;
    /// <summary>The pop plays out over this long before the object goes.</summary>
    private const float PopSeconds = 0.14f;

    private Vector3 _scale = Vector3.one;
    private Vector3 _position;
    private Vector3[] _pupilRest = System.Array.Empty<Vector3>();
    private Vector3[] _browRest = System.Array.Empty<Vector3>();
    private Quaternion[] _armRest = System.Array.Empty<Quaternion>();
    private Vector3 _mouthScale = Vector3.one;
    private float _seed;
    private float _blink;
    private float _nextBlink;
    private float _flinch;
    private float _laugh;
    private float _fear;
    private float _pop = -1f;
    private bool _ready;

    /// <summary>
    /// Ready snapshots the rest pose exactly once. Every animation is applied as an offset from
    /// these captured values, so any transform changes made before capture become part of the rest
    /// pose.
    /// </summary>
    private void Ready()
    {
        if (_ready) return;
        _ready = true;
        _scale = transform.localScale;
        _position = transform.localPosition;
        _pupilRest = new Vector3[Pupils.Length];
        for (int i = 0; i < Pupils.Length; i++) _pupilRest[i] = Pupils[i].localPosition;
        _browRest = new Vector3[Brows.Length];
        for (int i = 0; i < Brows.Length; i++) _browRest[i] = Brows[i].localPosition;
        _armRest = new Quaternion[Arms.Length];
        for (int i = 0; i < Arms.Length; i++) _armRest[i] = Arms[i].localRotation;
        if (Mouth != null) _mouthScale = Mouth.localScale;
        // This gives each character a stable phase offset between 0 and about 14, so a group of
        // characters does not breathe or blink in lockstep.
        _seed = (GetInstanceID() & 1023) * 0.0137f;
        // The first blink lands between 1 and 4 seconds after start.
        _nextBlink = 1f + Mathf.Repeat(_seed * 7.3f, 3f);
    }

    private void Awake() => Ready();

    /// <summary>Rebind once the fields are set — <c>AddComponent</c> runs <see cref="Awake"/> with its fields still blank.</summary>
    internal void Bind()
    {
        // Clearing the flag forces a fresh capture after the builder has filled in the fields.
        _ready = false;
        Ready();
    }

    private void OnEnable()
    {
        Ready();
        _pop = -1f;
        _flinch = _laugh = _fear = 0f;
        // Re-enabling after a pop restores the captured scale and position, undoing the 45% swell.
        transform.localScale = _scale;
        transform.localPosition = _position;
    }

    /// <summary>Struck, jolted, or shot out of the way.</summary>
    public void Flinch() => _flinch = Mathf.Max(_flinch, 0.8f);

    /// <summary>Points earned — a full cartoon laugh.</summary>
    public void Laugh() => _laugh = 1.6f + Mathf.Repeat(_seed, 0.5f);

    /// <summary>Nervous shaking while the ball is on its way.</summary>
    public void Fear(float seconds) => _fear = Mathf.Max(_fear, seconds);

    /// <summary>Swell up briefly, then hide.</summary>
    public void Pop()
    {
        Ready();
        if (_pop < 0f) _pop = 0f;
    }

    private void Update()
    {
        float dt = Time.deltaTime;
        float now = Time.time + _seed * 10f;
        // A running pop overrides every other animation until the object deactivates itself. When
        // it is re-enabled, OnEnable clears the pop.
        if (_pop >= 0f)
        {
            _pop += dt;
            // Over PopSeconds the scale grows linearly up to 1.45 times the rest scale.
            transform.localScale = _scale * (1f + Mathf.Min(1f, _pop / PopSeconds) * 0.45f);
            if (_pop >= PopSeconds) gameObject.SetActive(false);
            return;
        }
        _flinch = Mathf.Max(0f, _flinch - dt);
        _laugh = Mathf.Max(0f, _laugh - dt);
        _fear = Mathf.Max(0f, _fear - dt);
        bool startled = _flinch > 0f || _fear > 0f;

        // Breathing preserves a rough volume: x and z grow as y shrinks, by up to 2.8%.
        float breath = Mathf.Sin(now * 3.1f) * 0.028f;
        var scale = new Vector3(1f + breath, 1f - breath, 1f + breath);
        var offset = Vector3.zero;
        if (_laugh > 0f)
        {
            float bounce = Mathf.Abs(Mathf.Sin(now * 13f));
            offset.y += bounce * 0.07f;
            scale.y *= 1f - bounce * 0.05f;
        }
        if (_flinch > 0f)
            offset.x += Mathf.Sin(now * 70f) * 0.022f * Mathf.Clamp01(_flinch / 0.3f);
        transform.localScale = Vector3.Scale(_scale, scale);
        transform.localPosition = _position + offset;

        _nextBlink -= dt;
        // The blink timer keeps counting down while the character is startled, so a blink can fire
        // as soon as the scare ends. The next blink comes 1.8 to 5 seconds later.
        if (_nextBlink <= 0f && !startled)
        {
            _blink = 0.13f;
            _nextBlink = 1.8f + Mathf.Repeat(now * 1.7f, 3.2f);
        }
        _blink = Mathf.Max(0f, _blink - dt);
        // The priority order is startled (eyes wide open, lid at 0.05), then blinking, then
        // laughing (half shut at 0.45), then the normal open value.
        float lid = startled ? 0.05f : _blink > 0f ? ClosedLid : _laugh > 0f ? 0.45f : OpenLid;
        foreach (var item in Lids)
        {
            var size = item.localScale;
            // The lids ease toward the target at 14 units per second, so a full close from 0.2 to
            // 1 takes about 0.06 seconds, inside the 0.13-second blink.
            item.localScale = new Vector3(size.x, Mathf.MoveTowards(size.y, lid, dt * 14f), size.z);
        }
        for (int i = 0; i < Pupils.Length; i++)
        {
            var rest = Vector3.zero;
            var parent = Pupils[i].parent;
            if (LookAt is Vector3 at && parent != null)
            {
                // The direction is taken in the eye's own space, so the pupil tracks correctly
                // however the body is rotated.
                var mine = parent.InverseTransformDirection(at - parent.position).normalized;
                // Only the sideways and vertical parts of the direction are used, so the pupil
                // offset stays within 0.32 on each axis.
                rest = new Vector3(Mathf.Clamp(mine.x, -1f, 1f), Mathf.Clamp(mine.y, -1f, 1f), 0f) * 0.32f;
            }
            // This relies on _pupilRest matching Pupils in length, which is only true if Pupils is
            // not swapped after Bind.
            Pupils[i].localPosition = Vector3.Lerp(Pupils[i].localPosition, _pupilRest[i] + rest, dt * 10f);
        }
        for (int i = 0; i < Brows.Length; i++)
            Brows[i].localPosition = _browRest[i] + Vector3.up * (startled ? 0.07f : _laugh > 0f ? 0.03f : 0f);
        if (Mouth != null)
        {
            var goal = _mouthScale;
            if (_laugh > 0f)
                goal = Vector3.Scale(_mouthScale, new Vector3(1.05f, 1.4f + Mathf.Abs(Mathf.Sin(now * 13f)) * 1.3f, 1f));
            else if (startled)
                goal = Vector3.Scale(_mouthScale, new Vector3(0.55f, 2.2f, 1f));
            Mouth.localScale = Vector3.Lerp(Mouth.localScale, goal, dt * 16f);
        }
        for (int i = 0; i < Arms.Length; i++)
        {
            float side = i == 0 ? -1f : 1f;
            // The swing order is a laugh flap of ±35°, a fixed 70° startled raise, or a 4° idle
            // sway. The side sign mirrors the swing so both arms move outward together.
            float swing = _laugh > 0f ? Mathf.Sin(now * 12f + i) * 35f : startled ? 70f : Mathf.Sin(now * 1.6f + i) * 4f;
            Arms[i].localRotation = _armRest[i] * Quaternion.Euler(0f, 0f, side * swing);
        }
    }
}
