/*
 * Builds a small UI Toolkit card inside a dock element found under a "hud-root" element on any
 * active UIDocument in the scene, and drives its texts and visibility. Build must succeed before
 * Show has any effect. It creates the panel hidden, with three labels and a row of two buttons
 * whose clicks run the callbacks given to the constructor. Show fills the texts and reveals the
 * panel, Hide only hides it, and Remove detaches it so the next Build searches the documents again
 * and creates it anew.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;

namespace LannoRex.Game
{
    /// <summary>
    /// The Practice view's own controls - a title, the current spot, the last record and two
    /// actions - placed in the hole-info dock (#hole-dock) beside #hole-panel.
    /// </summary>
    internal sealed class PracticeStrip
    {
        private const string HudName = "hud-root";
        private const string DockName = "hole-dock";
        private const string StripName = "practice-panel";

        /// <summary>
        /// Run by the first and second buttons; a null callback makes that button do nothing.
        /// </summary>
        private readonly Action _first;
        private readonly Action _second;

        /// <summary>
        /// Null before Build and after Remove; the label and button fields are set in the same
        /// Build.
        /// </summary>
        private VisualElement _panel;
        private Label _title;
        private Label _spot;
        private Label _record;
        private Button _firstButton;
        private Button _secondButton;

        public PracticeStrip(Action first, Action second)
        {
            _first = first;
            _second = second;
        }

        /// <summary>
        /// An element whose panel property is null is no longer attached to any document, so a
        /// detached card counts as not showing even if its display is still Flex.
        /// </summary>
        public bool IsShowing => _panel != null && _panel.panel != null
            && _panel.style.display == DisplayStyle.Flex;

        /// <summary>
        /// Find the dock on whichever document owns it and build our panel, once.
        /// </summary>
        public bool Build()
        {
            // If the card was detached by other code, the old element is left behind and a fresh
            // one is built.
            if (_panel != null && _panel.panel != null) return true;

            VisualElement dock = null;
            // Documents come back in no set order; the first active one whose hud-root contains a
            // hole-dock is used.
            foreach (var doc in UnityEngine.Object.FindObjectsByType<UIDocument>(FindObjectsSortMode.None))
            {
                // An inactive or destroyed document gives no root, so the null-conditional chain
                // leaves dock null and the loop moves on.
                var root = doc != null && doc.isActiveAndEnabled ? doc.rootVisualElement : null;
                var hud = root?.Q<VisualElement>(HudName);
                dock = hud?.Q<VisualElement>(DockName);
                if (dock != null) break;
            }
            // Nothing has been created yet, so a later Build can try again once the dock exists.
            if (dock == null) return false;

            // Picking is ignored on the panel and labels, so only the buttons take pointer input.
            _panel = new VisualElement { name = StripName, pickingMode = PickingMode.Ignore };
            _panel.AddToClassList("card");
            _panel.AddToClassList("drill-panel");
            _panel.style.display = DisplayStyle.None;

            _title = AddLabel("practice-title", "tile-label", "drill-title");
            _spot = AddLabel("practice-spot", "tile-value", "tile-value--accent", "drill-station");
            _record = AddLabel("practice-record", "drill-last");
            _record.style.marginTop = 0f;

            var buttons = new VisualElement { name = "practice-actions", pickingMode = PickingMode.Ignore };
            buttons.style.flexDirection = FlexDirection.Row;
            buttons.style.marginTop = 8f;
            // The lambdas read the callback fields at click time, and the null-conditional stops a
            // null callback from throwing.
            _firstButton = AddButton(buttons, "practice-first", () => _first?.Invoke());
            _secondButton = AddButton(buttons, "practice-second", () => _second?.Invoke());
            // AddButton gives every button a right margin of 6; clearing it on the last one keeps
            // the row flush with the card's edge.
            _secondButton.style.marginRight = 0f;
            _panel.Add(buttons);

            // Ahead of #hole-panel when it is a direct child of the dock; otherwise at the end.
            var holePanel = dock.Q<VisualElement>("hole-panel");
            // A hole-panel nested deeper in the dock gives no usable index, because Insert
            // positions among the dock's own children.
            if (holePanel != null && holePanel.parent == dock)
                dock.Insert(dock.IndexOf(holePanel), _panel);
            else
                dock.Add(_panel);
            return true;
        }

        public void Show(string title, string spot, string record, string first, string second, bool secondOn)
        {
            // Before a successful Build, or after Remove, Show does nothing.
            if (_panel == null) return;
            SetText(_title, title);
            SetText(_spot, spot);
            SetText(_record, record);
            // A null or empty record hides its label instead of leaving a blank line.
            _record.style.display = string.IsNullOrEmpty(record) ? DisplayStyle.None : DisplayStyle.Flex;
            _firstButton.text = first;
            _secondButton.text = second;
            _secondButton.SetEnabled(secondOn);
            _panel.style.display = DisplayStyle.Flex;
        }

        public void Hide()
        {
            if (_panel != null) _panel.style.display = DisplayStyle.None;
        }

        /// <summary>Forget the live element, so the next Build makes a fresh one.</summary>
        public void Remove()
        {
            _panel?.RemoveFromHierarchy();
            _panel = null;
        }

        private Label AddLabel(string name, params string[] classes)
        {
            // Rich text is off, so markup characters in the shown strings appear literally.
            var label = new Label { name = name, pickingMode = PickingMode.Ignore, enableRichText = false };
            foreach (var c in classes) label.AddToClassList(c);
            _panel.Add(label);
            return label;
        }

        private static Button AddButton(VisualElement row, string name, Action clicked)
        {
            var b = new Button(clicked) { name = name, focusable = false };
            // Grow 1 with basis 0 splits the row's width equally between the two buttons.
            b.style.flexGrow = 1;
            b.style.flexBasis = 0;
            b.style.minHeight = 0;
            b.style.height = 30;
            b.style.marginLeft = 0;
            b.style.marginRight = 6;
            b.style.paddingLeft = 8;
            b.style.paddingRight = 8;
            b.style.fontSize = 11;
            b.style.letterSpacing = 1;
            b.style.unityFontStyleAndWeight = FontStyle.Bold;
            b.style.whiteSpace = WhiteSpace.NoWrap;
            row.Add(b);
            return b;
        }

        private static void SetText(Label label, string text)
        {
            if (label != null) label.text = text ?? string.Empty;
        }
    }
}
