/*
 * Drives a UI Toolkit club card and club picker from a ClubSelection. OnEnable looks up the named
 * elements, adds the picker hints once, and subscribes the buttons, the selection's Changed event
 * and the app's SettingsChanged event; OnDisable removes those subscriptions again. Every update
 * goes through Refresh, which rewrites the card and picker labels from the current club and the
 * distance unit taken from the controller, and Start runs the first one. Other components switch
 * the cinematic, picker and black-screen states through class toggles on named elements.
 */
using LannoRex.Core;
using UnityEngine;
using UnityEngine.UIElements;

namespace LannoRex.Game
{
    [RequireComponent(typeof(UIDocument))]
    public sealed class ClubHudPanel : MonoBehaviour
    {
        /// <summary>
        /// Added when the picker should be hidden, so SetPickerVisible passes the inverse of its
        /// argument.
        /// </summary>
        private const string PickerHiddenClass = "club-picker--hidden";
        private const string CinematicClass = "hud--cinematic";
        /// <summary>
        /// Added on every club change and removed 110 ms later, so the name label briefly takes
        /// this style.
        /// </summary>
        private const string PopClass = "club-name--pop";

        [SerializeField] private ClubSelection clubs;
        [SerializeField] private ShotController controller;
        [Tooltip("Optional: the bag button opens it.")]
        [SerializeField] private BagView bagView;

        private VisualElement _root;
        private VisualElement _card;
        private Label _name;
        private Label _detail;
        private Button _bagButton;
        private VisualElement _picker;
        private Label _pickerName;
        private Label _pickerDetail;
        private Label _pickerPrevious;
        private Label _pickerNext;

        private void OnEnable()
        {
            var document = GetComponent<UIDocument>();
            _root = document.rootVisualElement;
            // With no root, the method returns before any lookup or subscription, and OnDisable's
            // null checks then have nothing to remove.
            if (_root == null)
            {
                return;
            }

            // Each lookup returns null when the layout has no element of that name and type, which
            // is why every later use of these fields checks for null.
            _card = _root.Q<VisualElement>("club-card");
            _name = _root.Q<Label>("club-name");
            _detail = _root.Q<Label>("club-detail");
            _bagButton = _root.Q<Button>("club-bag");
            _picker = _root.Q<VisualElement>("club-picker");
            _pickerName = _root.Q<Label>("picker-name");
            _pickerDetail = _root.Q<Label>("picker-detail");
            _pickerPrevious = _root.Q<Label>("picker-previous");
            _pickerNext = _root.Q<Label>("picker-next");

            if (_card != null)
            {
                // Without a ClubSelection, Refresh returns at once and writes nothing, so the
                // whole card is hidden instead of being shown empty.
                _card.style.display = clubs != null ? DisplayStyle.Flex : DisplayStyle.None;
            }

            var hints = _root.Q<VisualElement>("picker-hints");
            // Hints are only added to an empty container, so an enable that finds the earlier
            // hints still present does not add them twice.
            if (hints != null && hints.childCount == 0)
            {
                HudText.AddHint(hints, KeyStyle.Title, "Choose",
                    GameAction.BagPrevious, GameAction.BagNext);
                HudText.AddHint(hints, KeyStyle.Title, "Take it", GameAction.Confirm);
                HudText.AddHint(hints, KeyStyle.Title, "Back", GameAction.Back);
            }

            // Disable removes these handlers again, so a button steps once however often the
            // component was enabled.
            Bind("club-previous", StepBack);
            Bind("club-next", StepOn);
            if (_bagButton != null)
            {
                _bagButton.clicked += OpenBag;
                // The button is only shown when a BagView is assigned, since OpenBag does nothing
                // without one.
                _bagButton.style.display = bagView != null ? DisplayStyle.Flex : DisplayStyle.None;
            }

            if (clubs != null)
            {
                clubs.Changed += HandleChanged;
            }
            if (controller != null && controller.App != null)
            {
                // Settings changes refresh the labels so that distances follow the current unit
                // setting.
                controller.App.SettingsChanged += Refresh;
            }
        }

        /// <summary>
        /// Disable undoes the button, change and settings subscriptions made in OnEnable.
        /// </summary>
        private void OnDisable()
        {
            // The step buttons were never cached, so they are found again by name; the
            // null-conditional covers an enable that returned before assigning a root.
            var previous = _root?.Q<Button>("club-previous");
            if (previous != null) previous.clicked -= StepBack;
            var next = _root?.Q<Button>("club-next");
            if (next != null) next.clicked -= StepOn;
            if (_bagButton != null) _bagButton.clicked -= OpenBag;
            if (clubs != null)
            {
                clubs.Changed -= HandleChanged;
            }
            if (controller != null && controller.App != null)
            {
                controller.App.SettingsChanged -= Refresh;
            }
        }

        private void Start()
        {
            // This is the first fill of the labels; after it, only Changed and SettingsChanged
            // events refresh them.
            Refresh();
        }

        private void StepBack()
        {
            if (clubs != null) clubs.Step(-1);
        }

        private void StepOn()
        {
            if (clubs != null) clubs.Step(1);
        }

        private void Bind(string buttonName, System.Action action)
        {
            var button = _root.Q<Button>(buttonName);
            if (button != null)
            {
                button.clicked += action;
            }
        }

        private void OpenBag()
        {
            if (bagView != null)
            {
                bagView.Open();
            }
        }

        /// <summary>
        /// The club argument is unused; Refresh reads clubs.Current again.
        /// </summary>
        private void HandleChanged(Club club)
        {
            Refresh();
            if (_name == null)
            {
                return;
            }
            _name.AddToClassList(PopClass);
            // The removal runs on the label's own scheduler. Rapid changes each schedule their own
            // removal: a change at 0 ms and another at 50 ms both lose the class at 110 ms.
            _name.schedule.Execute(() => _name.RemoveFromClassList(PopClass)).ExecuteLater(110);
        }

        private void Refresh()
        {
            if (clubs == null)
            {
                return;
            }

            var unit = HudText.UnitsOf(controller);
            var club = clubs.Current;
            if (_name != null)
            {
                _name.text = club.Name.ToUpperInvariant();
            }
            if (_detail != null)
            {
                _detail.text = Describe(club, unit);
            }
            if (_pickerName != null)
            {
                _pickerName.text = club.Name.ToUpperInvariant();
            }
            if (_pickerDetail != null)
            {
                // The picker line adds the loft with at most one decimal, so a loft of 10.5 shows
                // "10.5° LOFT" and a loft of 46 shows "46° LOFT".
                _pickerDetail.text = Describe(club, unit).ToUpperInvariant()
                    + "   ·   " + club.LoftDeg.ToString("0.#") + "° LOFT";
            }
            var count = ClubSet.Standard.Count;
            if (_pickerPrevious != null)
            {
                // Neighbours wrap around ClubSet.Standard. With 14 clubs and index 0, previous is
                // (0 − 1 + 14) % 14 = 13, the last club. Adding count first keeps C#'s remainder
                // from going negative.
                var previous = (clubs.CurrentIndex - 1 + count) % count;
                _pickerPrevious.text = ClubSet.Standard[previous].Name.ToUpperInvariant();
            }
            if (_pickerNext != null)
            {
                // At the last index, for example 13 of 14, (13 + 1) % 14 = 0 wraps back to the
                // first club.
                var next = (clubs.CurrentIndex + 1) % count;
                _pickerNext.text = ClubSet.Standard[next].Name.ToUpperInvariant();
            }
        }

        private string Describe(Club club, DistanceUnit unit)
        {
            // Carries and the swing in hand come from the selection; without one, the text is
            // built from no carries and a full swing.
            return ClubCardText.Detail(club,
                clubs != null ? clubs.Carries : null,
                clubs != null ? clubs.SwingInHand : SwingLength.Full,
                unit);
        }

        public void SetCinematic(bool cinematic)
        {
            // The element is found again on each call. The call does nothing until OnEnable has
            // set a root, or when there is no "hud-root" element.
            var hud = _root != null ? _root.Q<VisualElement>("hud-root") : null;
            if (hud != null)
            {
                hud.EnableInClassList(CinematicClass, cinematic);
            }
        }

        public void SetPickerVisible(bool visible)
        {
            if (_picker != null)
            {
                // Showing the picker removes the hidden class, and hiding it adds the class.
                _picker.EnableInClassList(PickerHiddenClass, !visible);
            }
        }

        public void SetScreenBlack(bool black)
        {
            var fade = _root != null ? _root.Q<VisualElement>("screen-fade") : null;
            if (fade != null)
            {
                // The fade element only switches a class, so any transition comes from the
                // stylesheet.
                fade.EnableInClassList("screen-fade--black", black);
            }
        }
    }
}
