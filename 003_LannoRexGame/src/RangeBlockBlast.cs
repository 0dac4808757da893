/*
 * Shows a block-blast castle game on a driving range and plays back each shot against it. SetBoard
 * places the arena along the line to the target and rebuilds the pieces whenever the layout
 * changes. BeginShot finds the first piece the trajectory strikes and asks the rules for a preview
 * of the impact. Tick then moves the ball along the slingshot flight, starts the impact once
 * playback reaches the strike time, and reveals the destroyed pieces in cascade order. Debris
 * callbacks feed crushed creatures back into knockouts, which the caller drains with TakeCrushed.
 */
using UnityEngine;
using LannoRex.Core;
using LannoRex.Physics;
using System.Collections.Generic;

namespace LannoRex.Game
{
    public sealed class RangeBlockBlast
    {
        readonly DrivingRange _range; readonly GameObject _root; readonly GameObject _projectile; Transform _scenery; BlastLevel _layout; readonly BlastCastleArt _art; readonly BlastSlingshot _sling; readonly Transform _ballBands; readonly Mesh _powerRing; BlastBall _loadedBall; bool _wasMoving;
        /// <summary>
        /// _impact holds the rules' preview of the current shot, and _impactTime holds the
        /// trajectory time at which it happens. _judged makes the end-of-shot taunt check run once
        /// per shot, and _popups counts score labels against BlockPopups.
        /// </summary>
        readonly BlastDebris _debris; readonly TrailRenderer _trail; readonly Transform _aimMarker; BlockBlastRules _board; BlastImpact _impact; double _impactTime; float _settleAt; bool _fired; bool _judged; int _popups;
        public BlockBlastField Field { get; private set; }
        /// <summary>
        /// Null until SetBoard has built a Field; otherwise the arena's origin, forward, height and
        /// half width in Unity space.
        /// </summary>
        public ObstacleStage? Stage { get { return Field == null ? (ObstacleStage?)null : new ObstacleStage(VectorConversions.ToUnity(Field.Origin), VectorConversions.ToUnity(Field.Forward), (float)Field.Board.Layout.Height, (float)Field.Board.Layout.HalfWidth); } }
        public int PendingHit { get { return _impact?.Hit ?? -1; } }
        /// <summary>
        /// True while the player's current section is still the one auto-aim picked for them; a
        /// manual SelectAim to another section makes it false.
        /// </summary>
        public bool AimIsAuto { get { return Field != null && _autoAims[Field.Player] == Field.AimSection; } }
        /// <summary>
        /// A shot counts as settling from Fire until both the cascade window (_settleAt) has passed
        /// and no debris is still moving.
        /// </summary>
        public bool Settling { get { return _fired && _animation >= 0f && (_animation < _settleAt || _debris.AnyMoving); } }
        public System.Action<bool> ImpactShown;
        public System.Action CreatureDown;
        Transform[] _pieces = System.Array.Empty<Transform>(); BlastCharacterLife[] _lives = System.Array.Empty<BlastCharacterLife>(); readonly List<UnityEngine.Object> _owned = new List<UnityEngine.Object>(); readonly List<Effect> _effects = new List<Effect>(); Transform[] _pickups = System.Array.Empty<Transform>(); readonly BlastEffects _cartoonFx = new BlastEffects(); readonly BlastArenaPresentation _presentation = new BlastArenaPresentation();
        const int BlockPopups = 8;
        const float StageSeconds = 0.08f;
        const float LongestCascade = 6f;
        /// <summary>
        /// Stage delays grow by 0.08 s and are capped at 6 s: stage 10 waits 0.8 s, and stage 100
        /// would be 8 s but is clamped to 6.
        /// </summary>
        static float Delay(int stage) { return Mathf.Min(LongestCascade, stage * StageSeconds); }
        /// <summary>
        /// The aim arrays have four slots, so every player index passed in must be 0–3. Aims start
        /// at section 2, and -1 marks no auto-aim yet. _revealed and _fractured are indexed by
        /// piece id and are resized with the layout.
        /// </summary>
        bool[] _fractured = System.Array.Empty<bool>(); bool[] _revealed = System.Array.Empty<bool>(); readonly int[] _aims = new[] { 2, 2, 2, 2 }; readonly int[] _autoAims = new[] { -1, -1, -1, -1 }; readonly int[] _autoAimedShots = new[] { -1, -1, -1, -1 }; float _animation = -1f; readonly HashSet<int> _down = new HashSet<int>(); readonly List<int> _crushed = new List<int>();
        public RangeBlockBlast(DrivingRange range)
        {
            _range = range;
            _root = new GameObject("Block Blast arena");
            _root.transform.SetParent(range.transform, false);
            _art = new BlastCastleArt(_owned);
            _sling = new BlastSlingshot(range.transform, _art, _owned);
            _powerRing = RangeGameProps.StandingTorus("Power ring", 0.55f, 0.045f, 32, 6, _owned);
            // Debris reports crushes, landings and vanishings back into this class, where they
            // become knockouts, poofs and dust.
            _debris = new BlastDebris { Crushed = OnCrushed, Landed = OnLanded, Vanished = OnVanished };
            _aimMarker = RangeGameProps.Part(_root.transform, "Selected section", RangeGameProps.StandingTorus("Aim ring", 2.2f, 0.045f, 48, 6, _owned), _art.Gold); _aimMarker.localRotation = Quaternion.Euler(90f, 0f, 0f);
            _projectile = BlastCastleArt.Ball(range.transform, "Block Blast wrecking ball", Vector3.zero, Vector3.one * 0.7f, _art.Gold).gameObject;
            _trail = _projectile.AddComponent<TrailRenderer>(); _trail.sharedMaterial = _art.Gold; _ballBands = new GameObject("Special ball bands").transform; _ballBands.SetParent(_projectile.transform, false);
            for (int i = 0; i < 2; i++)
            {
                RangeGameProps.Part(_ballBands, "Power orbit", _powerRing, _art.Cream).localRotation = Quaternion.Euler(i * 90f, 25f, 0f);
            }
            _trail.time = 0.38f; _trail.startWidth = 0.3f; _trail.endWidth = 0.02f; _trail.minVertexDistance = 0.15f; _trail.emitting = false;
            _root.SetActive(false);
            _projectile.SetActive(false);
        }
        /// <summary>
        /// Returns the ids crushed since the last call and empties the list, so each crush is
        /// reported once.
        /// </summary>
        public int[] TakeCrushed() { var items = _crushed.ToArray(); _crushed.Clear(); return items; }

        public void SetBoard(BlockBlastRules board, int player, int target)
        {
            // Debris is kept here because _debris.Reset below reinitialises it for the new board.
            Hide(false);
            PrepareLayout(board.Layout);
            // A different rules object resets every player's aim and auto-aim bookkeeping. The
            // same board reused between players keeps them.
            if (!ReferenceEquals(_board, board)) { for (int i = 0; i < _aims.Length; i++) { _aims[i] = 2; _autoAims[i] = -1; _autoAimedShots[i] = -1; } _board = board; }
            // Auto-aim runs only when the player's shot count differs from the one last
            // auto-aimed. A manual aim therefore survives repeated SetBoard calls within one turn.
            // For example, with 0 shots and a stored -1, Opening is picked; the next call with 0
            // shots leaves the aim alone.
            if (_autoAimedShots[player] != board.ShotsTaken(player))
            {
                _autoAimedShots[player] = board.ShotsTaken(player);
                _aims[player] = _autoAims[player] = board.ShotsTaken(player) == 0 ? BlastAutoAim.Opening(board) : BlastAutoAim.Pick(board, player, _aims[player]);
            }
            RangeGameProps.LineToTarget(_range, target, out Vector3 origin, out Vector3 aim, out _);
            // The arena centre is pushed out along the aim line by the player's board distance,
            // then dropped onto the terrain height at that point.
            Vector3 center = origin + aim * (float)board.Distance(player);
            center.y = RangeGameProps.GroundHeight(_range, center.x, center.z);
            Field = new BlockBlastField(board, player, VectorConversions.ToVec3(center), VectorConversions.ToVec3(aim));
            SelectAim(_aims[player]);
            _root.transform.SetPositionAndRotation(center, Quaternion.LookRotation(aim));
            // Every piece is returned to its layout position and unrotated, and is shown only if
            // the rules say it is still standing for this player.
            for (int i = 0; i < _pieces.Length; i++)
            {
                Transform block = _pieces[i];
                block.localPosition = VectorConversions.ToUnity(_board.PieceCenter(i)); block.localRotation = Quaternion.identity; block.localScale = Vector3.one; block.gameObject.SetActive(board.Standing(player, i));
            }
            _root.SetActive(true);
            _range.SetGameObstacles(Field);
            UpdateLauncher();
            _presentation.Show(_range, _root.transform, BlastIslandTheme.For(board.Layout.Index));
            _debris.Reset(center, _root.transform.rotation, board, player);
            // Per-shot state is cleared so that no reveal, fracture or knockout from the previous
            // shot carries over.
            System.Array.Clear(_fractured, 0, _fractured.Length); System.Array.Clear(_revealed, 0, _revealed.Length); _impact = null; _fired = false; _judged = false; _animation = -1f; _down.Clear(); _crushed.Clear();
            _loadedBall = board.LoadedBall(player);
            DressBall();
            for (int i = 0; i < _pickups.Length; i++) if (_pickups[i] != null) _pickups[i].gameObject.SetActive(board.Standing(player, i));
        }
        void PrepareLayout(BlastLevel layout)
        {
            // Pieces, pickups and scenery are rebuilt only when the layout object changes; the
            // same layout reuses them.
            if (ReferenceEquals(_layout, layout)) return;
            // Objects are deactivated before Destroy because Unity destroys them at the end of the
            // frame, and they would otherwise still render this frame.
            foreach (Transform old in _pieces) { old.gameObject.SetActive(false); Object.Destroy(old.gameObject); }
            foreach (Transform oldPickup in _pickups) if (oldPickup != null) Object.Destroy(oldPickup.gameObject);
            if (_scenery != null) { _scenery.gameObject.SetActive(false); Object.Destroy(_scenery.gameObject); }
            _layout = layout; _pieces = new Transform[layout.Pieces.Count]; _fractured = new bool[_pieces.Length]; _lives = new BlastCharacterLife[_pieces.Length]; _art.ApplyTheme(BlastIslandTheme.For(layout.Index)); _revealed = new bool[_pieces.Length];
            for (int i = 0; i < _pieces.Length; i++)
            {
                _pieces[i] = _art.BuildPiece(_root.transform, layout.Pieces[i], layout.ArtIds[i]);
                // Only target pieces carry a character life component, so other slots in _lives
                // stay null.
                if (layout.Pieces[i].Material == BlastMaterial.Target) _lives[i] = _pieces[i].GetComponentInChildren<BlastCharacterLife>(true);
            }
            _pickups = new Transform[_pieces.Length];
            // A throwaway rules instance is created only to ask which pieces carry power pickups.
            var preview = new BlockBlastRules(1, null, layout.Index);
            for(int i=0;i<_pieces.Length;i++)
            {
                var b = preview.PickupAt(i);
                if (b == BlastBall.Standard) continue;
                // The pickup is placed just in front of the piece, half its depth plus 0.25 back
                // along -forward, facing the launcher.
                var node = new GameObject("Power pickup " + i).transform; node.SetParent(_root.transform, false); node.localPosition = VectorConversions.ToUnity(layout.Pieces[i].Center) - Vector3.forward*((float)layout.Pieces[i].HalfSize.Z+0.25f);
                // Any pickup other than a fireball is labelled SHOCK.
                var mat = PowerMaterial(b); RangeGameProps.Part(node, "Pickup halo", _powerRing, mat); BlastCastleArt.Ball(node, "Power capsule", Vector3.zero, Vector3.one * 0.55f, mat); BlastCastleArt.Label(node, b == BlastBall.Fireball ? "FIRE" : "SHOCK", new Vector3(0,0.75f,-0.12f), 0.28f, Color.white); _pickups[i]=node;
            }
            _scenery = new GameObject("Level garden").transform; _scenery.SetParent(_root.transform, false); _art.Scenery(_scenery, layout);
        }
        public void BeginShot(ShotResult result)
        {
            _sling.Release();
            // The impact is reset to an empty one before the early return. Because of this,
            // PendingHit reports -1 until the ball strikes a piece.
            ClearEffects(); _trail.Clear(); _impact = new BlastImpact(); _fired = false; _judged = false; _animation = -1f; _popups = 0; _down.Clear(); _crushed.Clear();
            if (Field == null || result == null) return;
            foreach (var e in result.Events) if (e.Type == TrajectoryEventType.Obstacle)
            {
                int hit = Field.HitAt(e.Position);
                // Only the first strike on a piece counts. Later strikes are
                // ignored.
                if (hit >= 0) { _impact = Field.Board.Preview(Field.Player, hit); _impactTime = e.Time; return; }
            }
        }
        public void SelectAim(int section)
        {
            // Sections outside the layout's aim pieces are ignored, and the previous aim stays.
            if (Field == null || section < 0 || section >= Field.Board.Layout.AimPieces.Count) return;
            Field.SelectAim(section); _aims[Field.Player] = Field.AimSection; var rel = Field.AimPoint - Field.Origin;
            // The marker is placed in arena-local space by projecting the aim point onto the
            // field's right and forward axes, and lifted 0.08 above the floor.
            _aimMarker.localPosition = new Vector3((float)Vec3.Dot(rel, Field.Right), StageSeconds, (float)Vec3.Dot(rel, Field.Forward)); UpdateLauncher();
        }
        void UpdateLauncher()
        {
            if (Field == null) return;
            // Without a tee, the slingshot pivots on the range's own position.
            Vector3 pivot = _range.Tee != null ? _range.Tee.position : _range.transform.position;
            // The direction is flattened so that the slingshot only turns about the vertical axis.
            Vector3 toward = VectorConversions.ToUnity(Field.AimPoint) - pivot; toward.y = 0f;
            _sling.Place(pivot, toward.normalized);
        }
        Material PowerMaterial(BlastBall power)
        {
            if (power == BlastBall.Fireball) return _art.Red;
            // Fireball uses red, Shockwave uses glass, and the standard ball falls through to
            // gold.
            return power == BlastBall.Shockwave ? _art.Glass : _art.Gold;
        }
        void DressBall()
        {
            _projectile.GetComponent<Renderer>().sharedMaterial = PowerMaterial(_loadedBall); _trail.sharedMaterial = PowerMaterial(_loadedBall); _ballBands.gameObject.SetActive(_loadedBall != BlastBall.Standard);
        }
        public void Tick(BallPlayback ball, bool moving)
        {
            // Nothing runs while the arena is hidden, including debris simulation.
            if (!_root.activeSelf) return;
            _presentation.HideBall(ball);
            _debris.Tick(Time.deltaTime);
            _range.GameSettling = Settling;
            // On the frame the ball stops, the slingshot reloads. If no impact was fired, the shot
            // missed and the creatures laugh.
            if (!moving && _wasMoving) { _sling.Reload(); if (!_fired) Taunt(); }
            _wasMoving = moving;
            _projectile.SetActive(ball != null); _trail.emitting = moving;
            if (ball != null)
            {
                // During flight the power bands appear only after the ball is more than 1.2 units
                // ahead of the slingshot along its local z.
                _projectile.transform.position = moving ? _sling.FlightPosition(ball.ContactPoint, ball.PlaybackTime) : _sling.LoadedPosition; _ballBands.gameObject.SetActive(_loadedBall != BlastBall.Standard && moving && _sling.Root.InverseTransformPoint(_projectile.transform.position).z > 1.2f); _sling.Tick(moving ? (Vector3?)_projectile.transform.position : null);
                if (moving) _projectile.transform.Rotate(60 * Time.deltaTime, 150 * Time.deltaTime, 0);
                // The impact animation starts when playback time reaches the recorded strike, so
                // the castle reacts in sync with the visible ball.
                if (moving && !_fired && _impact != null && _impact.Hit >= 0 && ball.PlaybackTime >= _impactTime) Fire();
            }
            Vector3 look = ball != null ? _projectile.transform.position : _sling.LoadedPosition; foreach (var life in _lives) if (life != null) life.LookAt = look;
            // The rest of the method runs only after Fire has set _animation to 0.
            if (_animation < 0) return;
            _animation += Time.deltaTime;
            // Each destroyed piece is revealed once, when elapsed time passes its stage delay.
            // _revealed is keyed by piece id, so a duplicate id is handled only the first time.
            for (int i = 0; i < _impact.Destroyed.Length; i++)
            {
                int id = _impact.Destroyed[i]; float delay = Delay(_impact.Stages[i]);
                if (_animation >= delay && !_revealed[id]) { Reveal(i, delay); _revealed[id] = true; }
            }
            // The check runs once, after settling ends. If nothing went down, the creatures taunt.
            if (!_judged && !Settling)
            {
                _judged = true;
                if (_down.Count == 0) Taunt();
            }
            foreach (var e in _effects)
            {
                float age = _animation - e.Delay; e.Node.gameObject.SetActive(age >= 0 && age < e.Life);
                if (age < 0 || age >= e.Life) continue;
                // Effects fade over their last 0.35 s. With Life 1.5 and age 1.3, for example,
                // fade is 0.2/0.35 ≈ 0.57.
                float fade = Mathf.Clamp01((e.Life - age) / 0.35f); Vector3 pos = e.Origin + e.Velocity * age;
                // Fragments, which are neither puffs nor text, drop by 5.5·age² and stop at 0.12
                // above the floor. Puffs and text keep their straight-line drift.
                if (!e.Puff && !e.Text) pos.y = Mathf.Max(0.12f, pos.y - 5.5f * age * age); e.Node.localPosition = pos;
                // Puffs grow as they age (0.3 + 2·age) while fading, and other effects only shrink
                // with fade.
                e.Node.localScale = e.Size * fade * (e.Puff ? 0.3f + age * 2f : 1f);
                if (!e.Puff && !e.Text) e.Node.Rotate(130 * Time.deltaTime, 60 * Time.deltaTime, 100 * Time.deltaTime);
            }
        }
        void Fire()
        {
            _fired = true; _animation = 0f; ImpactShown?.Invoke(_impact.Bombs > 0);
            // The settle window is the latest stage delay plus 1.2 s; a highest stage of 5 gives
            // 0.4 + 1.2 = 1.6 s.
            int last = 0; foreach (int n in _impact.Stages) last = Mathf.Max(last, n); _settleAt = Delay(last) + 1.2f; Vector3 hit = VectorConversions.ToUnity(_board.PieceCenter(_impact.Hit));
            // Only active creatures whose piece centre lies within 9 units of the struck piece
            // flinch.
            for (int i = 0; i < _lives.Length; i++) if (_lives[i] != null && _lives[i].isActiveAndEnabled && (VectorConversions.ToUnity(_board.PieceCenter(i)) - hit).magnitude < 9f) _lives[i].Flinch();
            if (_impact.Ball != BlastBall.Standard)
            {
                if (_impact.Ball == BlastBall.Fireball) _cartoonFx.Play("Explosion", _root.transform, hit, 1.5f);
                // Special balls add an expanding ring: size 7 for shockwave and 5 otherwise.
                Transform ring = RangeGameProps.Part(_root.transform, "Special ball shock ring", _powerRing, PowerMaterial(_impact.Ball)); ring.localRotation = Quaternion.Euler(90,0,0); _effects.Add(new Effect { Node = ring, Origin = hit, Size = Vector3.one * (_impact.Ball==BlastBall.Shockwave ? 7 : 5), Life = 0.9f, Puff = true });
            }
        }
        void Reveal(int index, float delay)
        {
            int id = _impact.Destroyed[index]; BlastPiece piece = _board.Layout.Pieces[id];
            // A destroyed piece that held a pickup hides the capsule and floats a collected label.
            if (_pickups[id] != null)
            {
                _pickups[id].gameObject.SetActive(false);
                var label = BlastCastleArt.Label(_root.transform, BlockBlastRules.BallName(_board.PickupAt(id)) + "\nCOLLECTED", VectorConversions.ToUnity(piece.Center)+Vector3.up, 0.45f, Color.white);
                _effects.Add(new Effect{ Node=label, Origin=label.localPosition, Velocity=Vector3.up*1.2f, Size=Vector3.one, Delay=delay, Life=2f, Text=true });
            }
            Vector3 at = VectorConversions.ToUnity(piece.Center);
            var support = _root.transform.TransformPoint(VectorConversions.ToUnity(_board.PieceCenter(_impact.Hit)));
            // Shattered, BlastFrom and Falls may be shorter than Destroyed. Missing entries mean
            // not shattered, no blast source and a forward fall.
            bool shattered = index < _impact.Shattered.Length && _impact.Shattered[index];
            int fallFrom = index < _impact.BlastFrom.Length ? _impact.BlastFrom[index] : -1;
            Vector3 fall = index < _impact.Falls.Length ? VectorConversions.ToUnity(_impact.Falls[index]) : Vector3.forward;
            if (piece.Material == BlastMaterial.Target)
            {
                // A creature that is already down, from an earlier fall or crush, is not handled
                // again.
                if (_down.Contains(id)) return;
                // A creature that was not hit directly, not shattered and not blasted is handed to
                // the debris simulation to fall from the struck piece. If debris declines it, the
                // creature is knocked out instead.
                if (id != _impact.Hit && !shattered && fallFrom < 0 && _debris.FallCreature(id, _pieces[id], support))
                {
                    _down.Add(id);
                    return;
                }
                KnockOut(id, at, delay);
                return;
            }
            // Removing support lets the debris simulation react to the piece's loss.
            _debris.RemoveSupport(id);
            bool bomb = piece.Material == BlastMaterial.Bomb;
            Material fragment = piece.Material == BlastMaterial.Glass ? _art.Glass : piece.Material == BlastMaterial.Wood ? _art.Wood : _art.Stone;
            // Bombs always vanish and count as fractured. Other pieces try, in order, shattering,
            // being blasted away from their BlastFrom piece, or toppling along their fall
            // direction.
            if (bomb) { _pieces[id].gameObject.SetActive(false); _fractured[id] = true; }
            else if (shattered && _debris.Break(id, _pieces[id], fragment, support, true)) _fractured[id] = true;
            else if (fallFrom >= 0) _fractured[id] = _debris.Fall(id, _pieces[id], _root.transform.TransformPoint(VectorConversions.ToUnity(_board.PieceCenter(fallFrom))), 7f, 4.5f);
            else _fractured[id] = _debris.Topple(id, _pieces[id], fall);
            // If debris did not take the piece over, the static piece is hidden so it does not
            // stay standing.
            if (!_fractured[id] && !bomb) _pieces[id].gameObject.SetActive(false);
            bool eventReadable = bomb || id == _impact.Hit || shattered;
            bool clip = eventReadable && _cartoonFx.Play(bomb ? "Explosion" : "Hit", _root.transform, at, bomb ? 1.15f : 0.4f);
            // Fallback fragments spawn only when neither debris nor an effect clip showed the
            // event: 8 for a bomb, 3 otherwise.
            int count = _fractured[id] || clip ? 0 : bomb ? 8 : 3;
            for (int n = 0; n < count; n++)
            {
                // Fragment directions come from the piece id and the fragment number; id 2, n 1
                // gives 142 + 137 = 279°.
                float angle = (id * 71 + n * 137) * Mathf.Deg2Rad;
                var shard = new Vector3(Mathf.Cos(angle) * 3f, 3f + n % 3, Mathf.Sin(angle) * 3f);
                var frag = bomb ? BlastCastleArt.Ball(_root.transform, "Cartoon blast", at, Vector3.one, n % 2 == 0 ? _art.Gold : _art.Red) : _art.Box(_root.transform, "Flying fragment", at, Vector3.one, fragment);
                _effects.Add(new Effect { Node=frag, Origin=at, Velocity=shard, Size=Vector3.one * (bomb ? 1.1f : 0.25f + n * 0.12f), Delay=delay, Life=bomb ? 0.65f : 1.5f, Puff = bomb });
            }
            // A readable event without a clip gets a delayed smoke puff. With a clip, only bombs
            // and every third index add a dust clip.
            if (!clip && eventReadable)
            {
                var dust = BlastCastleArt.Ball(_root.transform, "Collapse dust", at, Vector3.one, _art.Smoke);
                _effects.Add(new Effect { Node=dust, Origin=at, Velocity=new Vector3(0.25f,0.8f,0f), Size=Vector3.one * 0.7f, Delay=delay+0.12f, Life=1.1f, Puff=true });
            }
            else if (eventReadable && (bomb || index % 3==0)) _cartoonFx.Play("Dust", _root.transform, at, 0.65f);
            // Bomb scores are always shown. Other piece scores stop after the first BlockPopups
            // (8) labels of the shot.
            if (bomb) Score(at, "+" + piece.Value.ToString("N0"), 0.6f, delay);
            else if (_popups++ < BlockPopups) Score(at, "+" + piece.Value.ToString("N0"), 0.38f, delay);
        }
        void KnockOut(int id, Vector3 at, float delay)
        {
            _down.Add(id); _debris.RemoveSupport(id);
            // An already popped creature is only recorded as down; it gets no second poof or
            // score.
            if (_lives[id] != null && _lives[id].Popped) return;
            // The pop animation plays when the creature's life component is active; otherwise the
            // piece is simply hidden.
            if (_lives[id] != null && _lives[id].isActiveAndEnabled) _lives[id].Pop(); else _pieces[id].gameObject.SetActive(false);
            Poof(id, at, delay);
        }
        void Poof(int id, Vector3 at, float delay)
        {
            BlastPiece piece = _board.Layout.Pieces[id];
            // When the Target clip cannot play, a cream smoke puff stands in for it.
            if (!_cartoonFx.Play("Target", _root.transform, at, 0.75f))
            {
                var smoke = BlastCastleArt.Ball(_root.transform, "Knockout smoke", at, Vector3.one, _art.Cream);
                _effects.Add(new Effect { Node = smoke, Origin = at, Velocity = Vector3.up * 0.5f, Size = Vector3.one * 1.4f, Delay = delay, Life = 0.7f, Puff = true });
            }
            _cartoonFx.Play("Dust", _root.transform, at, 0.55f);
            Score(at, BlastCharacters.Name(piece.CharacterTier).ToUpperInvariant()+"\n+"+piece.Value.ToString("N0"), 0.6f, delay);
            CreatureDown?.Invoke();
        }
        void Score(Vector3 at, string text, float size, float delay)
        {
            var n = BlastCastleArt.Label(_root.transform, text, at + new Vector3(0, 1f, -1.5f), size, new Color(1f, 0.85f, 0.16f));
            _effects.Add(new Effect { Node=n, Origin=n.localPosition, Velocity=Vector3.up*1.8f, Size=Vector3.one, Delay=delay, Life=1.6f, Text=true });
        }
        void OnCrushed(int id)
        {
            // Crushes are ignored without a board or field, for out-of-range ids, for creatures
            // already down and for pieces the rules no longer count as standing.
            if (_board == null || Field == null || id < 0 || id >= _pieces.Length || _down.Contains(id) || !_board.Standing(Field.Player, id)) return;
            // The delay is the current animation time, or 0 before Fire, so the knockout shows at
            // once instead of waiting for a cascade stage.
            _crushed.Add(id); KnockOut(id, VectorConversions.ToUnity(_board.PieceCenter(id)), Mathf.Max(0f, _animation));
        }
        void OnLanded(int id, Vector3 world)
        {
            if (_board == null || id < 0 || id >= _pieces.Length) return;
            // The landing point is converted into arena-local space for the poof. The id is not
            // added to _down again, because Reveal already did that when the fall began.
            Poof(id, _root.transform.InverseTransformPoint(world), Mathf.Max(0f, _animation));
        }
        /// <summary>
        /// Dust is only shown while the arena is visible.
        /// </summary>
        void OnVanished(Vector3 world) { if (_root.activeSelf) _cartoonFx.Play("Dust", _root.transform, _root.transform.InverseTransformPoint(world), 0.3f); }
        void Taunt() { foreach (var life in _lives) if (life != null && life.isActiveAndEnabled) life.Laugh(); }
        void ClearEffects() { _cartoonFx.Clear(); foreach (var e in _effects) if (e.Node != null) Object.Destroy(e.Node.gameObject); _effects.Clear(); }
        /// <summary>
        /// SetBoard passes false because it resets the debris itself right afterwards.
        /// </summary>
        public void Hide(bool clearDebris = true) { if(Field!=null)_range.ClearGameObstacles(Field); _range.GameSettling = false; _root.SetActive(false); _projectile.SetActive(false); _trail.Clear(); ClearEffects(); _sling.Hide(); if(clearDebris)_debris.Clear(); _presentation.Hide(); }
        /// <summary>
        /// Meshes and materials collected in _owned are destroyed as well, so they do not outlive
        /// this object.
        /// </summary>
        public void Dispose(){Hide();_debris.Dispose();_sling.Dispose();Object.Destroy(_root);Object.Destroy(_projectile);foreach(var o in _owned)Object.Destroy(o);}
        /// <summary>
        /// Puff and Text select how Tick animates an entry. Both false means a tumbling fragment
        /// that falls under gravity.
        /// </summary>
        sealed class Effect { public Transform Node; public Vector3 Origin; public Vector3 Velocity; public Vector3 Size; public float Delay; public float Life; public bool Puff; public bool Text; }
    }
}
