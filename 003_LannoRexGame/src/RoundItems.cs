/*
 * Builds and refreshes the pause-menu buttons for in-round player actions, reading the current
 * PlayerTurns through a delegate on each use and a CoursePlayer found once in the scene. Bind must
 * run first: the mulligan button it looks up is the anchor that the lazily created unplayable,
 * concession and tees buttons are inserted after. The refresh methods create each extra button
 * only once its action first becomes available, then just toggle its visibility, and they hide all
 * of these extra items while PauseMenu.HomePending is set.
 */
using UnityEngine;
using UnityEngine.UIElements;

namespace LannoRex.Game
{
    // Player actions of the pause menu: MULLIGAN, UNPLAYABLE, CONCEDE PUTT,
    // CONCEDE HOLE and the CHANGE TEES round control.
    internal sealed class RoundItems : MenuPart
    {
        const string ConcedeHoleLabel = "CONCEDE HOLE";

        /// <summary>
        /// Called on every use instead of being cached, so each press and refresh sees whatever
        /// turn object exists now, which may be null.
        /// </summary>
        readonly System.Func<PlayerTurns> _turns;
        Button _mulligan;
        Button _unplayable;
        Button _concedePutt;
        Button _concedeHole;
        bool _concedeHoleArmed;
        Button _teesButton;
        CoursePlayer _coursePlayer;
        bool _lookedForCourse;

        CoursePlayer CoursePlayerHere
        {
            get
            {
                // The lookup runs once, and a null result is cached too, so a CoursePlayer that
                // appears later is not found.
                if (!_lookedForCourse) { _coursePlayer = Object.FindFirstObjectByType<CoursePlayer>(); _lookedForCourse = true; }
                return _coursePlayer;
            }
        }

        public RoundItems(PauseMenuContext menu, System.Func<PlayerTurns> turns) : base(menu) { _turns = turns; }

        public void Bind(VisualElement root)
        {
            _mulligan = root.Q<Button>("menu-mulligan");
            SetVisible(_mulligan, false);
            Bind(_mulligan, () =>
            {
                PlayerTurns t = _turns();
                if (t != null) t.Mulligan();
                // The menu closes even when no turn object exists.
                Menu.SetOpen(false);
            });
        }

        public void RefreshMulligan()
        {
            PlayerTurns t = _turns();
            SetVisible(_mulligan, t != null && t.CanMulligan);
            RefreshUnplayable(t);
            RefreshConcessions(t);
        }

        // Both concessions in one place, inserted right under MULLIGAN.
        // CONCEDE HOLE asks for a second press before it concedes.
        void RefreshConcessions(PlayerTurns turns)
        {
            bool putt = turns != null && !PauseMenu.HomePending && turns.CanConcedePutt;
            bool hole = turns != null && !PauseMenu.HomePending && turns.CanConcedeHole;
            if (_concedePutt == null && putt)
            {
                _concedePutt = MenuLayout.NavItem(
                    new Button(ConcedePutt) { name = "menu-concede-putt", text = "CONCEDE PUTT" }, "minor");
            }
            if (_concedeHole == null && hole)
            {
                _concedeHole = MenuLayout.NavItem(
                    new Button(ConcedeHole) { name = "menu-concede-hole", text = ConcedeHoleLabel }, "minor");
                _concedeHole.RegisterCallback<FocusOutEvent>(_ => DisarmConcedeHole());
            }
            // Every refresh disarms CONCEDE HOLE, so an armed first press is lost whenever the
            // menu refreshes.
            DisarmConcedeHole();
            foreach (Button item in new[] { _concedeHole, _concedePutt })
            {
                // Each button goes directly after MULLIGAN, and buttons already under that parent
                // are not moved. On a refresh that creates everything at once, UNPLAYABLE is
                // inserted first, then hole, then putt, giving MULLIGAN, CONCEDE PUTT, CONCEDE
                // HOLE, UNPLAYABLE.
                if (item != null && _mulligan != null && _mulligan.parent != null && item.parent != _mulligan.parent)
                    _mulligan.parent.Insert(_mulligan.parent.IndexOf(_mulligan) + 1, item);
            }
            SetVisible(_concedePutt, putt);
            SetVisible(_concedeHole, hole);
        }

        void ConcedePutt()
        {
            PlayerTurns t = _turns();
            Menu.SetOpen(false);
            if (t != null) t.ConcedePutt();
        }

        // Two presses: the first arms the question on the button, the second
        // concedes the hole. Focus leaving the button disarms it.
        void ConcedeHole()
        {
            PlayerTurns t = _turns();
            // If the hole can no longer be conceded, the press skips arming: it closes the menu
            // and still forwards ConcedeHole to the turn object when one exists.
            if (t == null || !t.CanConcedeHole)
            {
                DisarmConcedeHole();
                Menu.SetOpen(false);
                t?.ConcedeHole();
                return;
            }
            if (!_concedeHoleArmed)
            {
                _concedeHoleArmed = true;
                // The question text shows the current hole number; DisarmConcedeHole restores the
                // plain label and clears the tag.
                _concedeHole.text = HouseRulesText.ConcedeHoleQuestion(t.HoleNumber);
                MenuLayout.SetTag(_concedeHole, "PRESS AGAIN");
                return;
            }
            DisarmConcedeHole();
            Menu.SetOpen(false);
            t.ConcedeHole();
        }

        void DisarmConcedeHole()
        {
            _concedeHoleArmed = false;
            if (_concedeHole == null) return;
            _concedeHole.text = ConcedeHoleLabel;
            MenuLayout.SetTag(_concedeHole, null);
        }

        void RefreshUnplayable(PlayerTurns turns)
        {
            bool can = turns != null && !PauseMenu.HomePending && turns.CanDeclareUnplayable;
            if (_unplayable == null)
            {
                // Nothing is created until the action is first available; after that the button
                // stays in the menu and is only hidden.
                if (!can) return;
                _unplayable = MenuLayout.NavItem(
                    new Button(DeclareUnplayable) { name = "menu-unplayable", text = "UNPLAYABLE" }, "minor");
            }
            if (_mulligan != null && _mulligan.parent != null && _unplayable.parent != _mulligan.parent)
                _mulligan.parent.Insert(_mulligan.parent.IndexOf(_mulligan) + 1, _unplayable);
            SetVisible(_unplayable, can);
        }

        void DeclareUnplayable()
        {
            PlayerTurns t = _turns();
            Menu.SetOpen(false);
            if (t != null) t.DeclareUnplayable();
        }

        public void RefreshTeesButton()
        {
            CoursePlayer cp = CoursePlayerHere;
            // Also needs a CourseMenu to open the tees screen, which OpenTees checks again at
            // press time.
            bool available = cp != null && Menu.CourseMenu != null && !PauseMenu.HomePending && cp.CanChangeTees;
            if (_teesButton == null)
            {
                if (!available) return;
                _teesButton = MenuLayout.NavItem(
                    new Button(OpenTees) { name = "menu-tees", text = "CHANGE TEES" }, "minor");
            }
            if (_mulligan != null && _mulligan.parent != null && _teesButton.parent != _mulligan.parent)
                _mulligan.parent.Insert(_mulligan.parent.IndexOf(_mulligan) + 1, _teesButton);
            SetVisible(_teesButton, available);
        }

        void OpenTees()
        {
            CoursePlayer cp = CoursePlayerHere;
            CourseMenu cm = Menu.CourseMenu;
            if (cp == null || cm == null) return;
            // Menu focus is blurred before the tees screen opens and is restored through the
            // callback once that screen is done.
            Menu.Rail.BlurMenuFocus();
            cm.OpenTeesDuringRound(cp, () => Menu.Rail.RestoreFocus(50));
        }
    }
}
