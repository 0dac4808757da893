/*
 * An undoable editing session over one golfer outfit and its saved-look list. Every change goes
 * through Edit, which snapshots both first, restores them if the change throws, and records the
 * snapshot for undo only when something differs, clearing redo. Undo and Redo trade the current
 * state for the top of the other stack. Restore copies into the live objects rather than replacing
 * them, so anything holding Outfit or Looks sees the result.
 */
using System;
using System.Collections.Generic;

namespace LannoRex.Core
{
    public sealed class OutfitEditSession
    {
        /// <summary>The live outfit being edited.</summary>
        public GolferOutfit Outfit { get; }
        /// <summary>A copy of the outfit as the session was opened with it.</summary>
        public GolferOutfit OriginalOutfit { get; }
        /// <summary>The live saved-look list, edited in place.</summary>
        public List<GolferLook> Looks { get; }

        public bool ShowingLooks { get; set; }
        public string LookName { get; set; } = string.Empty;
        public bool ShowPalettes { get; set; }
        public OutfitCategory Category { get; set; }
        public int ClothingSlot { get; set; }
        public bool CanUndo { get { return _undo.Count > 0; } }
        public bool CanRedo { get { return _redo.Count > 0; } }

        /// <summary>
        /// Holds deep copies, an outfit clone and each look cloned, so later edits to the live
        /// objects cannot alter history.
        /// </summary>
        private sealed class Snapshot { public GolferOutfit Outfit; public List<GolferLook> Looks; }
        private const int HistoryLimit = 50;
        private readonly List<Snapshot> _undo = new List<Snapshot>();
        private readonly List<Snapshot> _redo = new List<Snapshot>();
        private readonly HashSet<OutfitCategory> _locks = new HashSet<OutfitCategory>();

        public OutfitEditSession(GolferOutfit outfit, List<GolferLook> looks = null)
        {
            Outfit = outfit ?? throw new ArgumentNullException("outfit");
            OriginalOutfit = outfit.Clone();
            Looks = looks ?? new List<GolferLook>();
        }

        public bool IsLocked(OutfitCategory category) { return _locks.Contains(category); }
        public void ToggleLock(OutfitCategory category) { if (!_locks.Remove(category)) _locks.Add(category); }
        public void Edit(Action<GolferOutfit> change)
        {
            Snapshot before = Capture();
            try { change(Outfit); }
            catch { Restore(before); throw; }
            // A change that alters nothing adds no undo step and keeps the redo list intact.
            if (Unchanged(before)) return;
            _undo.Add(before);
            // With a limit of 50, the 51st entry pushes out the oldest, so at most 50 steps can be
            // undone.
            if (_undo.Count > HistoryLimit) _undo.RemoveAt(0);
            _redo.Clear();
        }
        public void Undo() { Move(_undo, _redo); }
        public void Redo() { Move(_redo, _undo); }

        private void Move(List<Snapshot> from, List<Snapshot> to)
        {
            if (from.Count == 0) return;
            // The current state goes onto the other stack before restoring, so Undo then Redo
            // lands back where it started.
            to.Add(Capture()); Restore(from[from.Count - 1]); from.RemoveAt(from.Count - 1);
        }

        private Snapshot Capture()
        {
            return new Snapshot { Outfit = Outfit.Clone(), Looks = Looks.ConvertAll(l => l.Clone()) };
        }

        private void Restore(Snapshot snapshot)
        {
            Outfit.CopyFrom(snapshot.Outfit);
            Looks.Clear();
            // The restored looks are fresh clones and share no objects with the snapshot.
            Looks.AddRange(snapshot.Looks.ConvertAll(l => l.Clone()));
        }

        private bool Unchanged(Snapshot snapshot)
        {
            if (snapshot.Outfit.Key != Outfit.Key || snapshot.Looks.Count != Looks.Count) return false;
            for (int i = 0; i < Looks.Count; ++i)
            {
                // Looks are compared by position, name and Key, which covers every outfit field,
                // so reordering counts as a change.
                if (snapshot.Looks[i].name != Looks[i].name || snapshot.Looks[i].outfit.Key != Looks[i].outfit.Key) return false;
            }
            return true;
        }

        public string AddLook(string name)
        {
            string clean = GolferLook.CleanName(name);
            // Returns a message for the player on refusal, or null on success.
            if (clean.Length == 0) return "Give your look a name first.";
            if (Looks.Exists(l => string.Equals(l.name, clean, StringComparison.OrdinalIgnoreCase)))
                return "That name is already in your looks. Use Update on that look, or choose a new name.";
            // Twelve matches the look cap that PlayerProfile.Sanitize enforces.
            if (Looks.Count >= 12) return "Your look library is full. Remove a look to make room.";
            // The look keeps a clone, so later outfit edits do not reach it, and the addition can
            // be undone.
            Edit(o => Looks.Add(new GolferLook { name = clean, outfit = o.Clone() }));
            LookName = string.Empty;
            return null;
        }

        public void ApplyLook(int index, Action<GolferOutfit> fit)
        {
            if (index < 0 || index >= Looks.Count) return;
            // fit runs inside Edit, so if it throws, the outfit and looks go back to their state
            // before the call.
            Edit(o => { o.CopyFrom(Looks[index].outfit); fit(o); });
        }

        public void UpdateLook(int index) { if (index >= 0 && index < Looks.Count) Edit(o => Looks[index].outfit = o.Clone()); }

        public void RemoveLook(int index) { if (index >= 0 && index < Looks.Count) Edit(o => Looks.RemoveAt(index)); }

        public void RandomizeCoordinated(Action<GolferOutfit> shuffle, Random random)
        {
            // The palette is applied after the shuffle, so its colours win, but the locked
            // categories and the body are still restored afterwards.
            Randomize(o => { shuffle(o); OutfitPalette.All[random.Next(OutfitPalette.All.Count)].Apply(o, true, true); });
        }

        public void Randomize(Action<GolferOutfit> shuffle)
        {
            GolferOutfit shuffled = Outfit.Clone();
            shuffle(shuffled);
            // For example, with Hair locked, hair, hairColor and facialHair keep their current
            // values whatever the shuffle chose.
            foreach (OutfitCategory locked in _locks) CopyCategory(Outfit, shuffled, locked);
            shuffled.body = Outfit.body;
            Edit(o => o.CopyFrom(shuffled));
        }

        public void ResetCategory(Action<GolferOutfit> fit)
        {
            // The defaults keep the current body, so fit adjusts them for that body, and only the
            // fields of the selected Category are copied.
            GolferOutfit defaults = new GolferOutfit { body = Outfit.body };
            fit(defaults);
            Edit(o => CopyCategory(defaults, o, Category));
        }

        private static void CopyCategory(GolferOutfit from, GolferOutfit to, OutfitCategory category)
        {
            switch (category)
            {
                case OutfitCategory.Appearance: to.skin = from.skin; break;
                case OutfitCategory.Hair: to.hair = from.hair; to.hairColor = from.hairColor; to.facialHair = from.facialHair; break;
                case OutfitCategory.Clothing: to.top = from.top; to.topColor = from.topColor; to.bottom = from.bottom; to.bottomColor = from.bottomColor; to.shoes = from.shoes; to.shoesColor = from.shoesColor; break;
                // Any other category copies nothing, and body belongs to none of them.
                case OutfitCategory.Accessories: to.hat = from.hat; to.hatColor = from.hatColor; break;
            }
        }
    }
}
