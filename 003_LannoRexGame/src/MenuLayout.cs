using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;

namespace LannoRex.Game
{
    /// <summary>
    /// The menu as a shape. MenuView owns behaviour; this owns what the menu looks
    /// like and how it is put together.
    /// </summary>
    ///
    /// Nothing here removes a button. Every button MenuView puts into the menu is
    /// kept: buttons this layout does not place are added to the utilities at the
    /// end, each one logged.
    public static class MenuLayout
    {
        // The buttons each group of the menu takes, by name.
        public static readonly string[] Round = { "menu-end-activity", "menu-mulligan", "menu-restart", "menu-quit-drill", "menu-stop-watching" };
        public static readonly string[] Play = { "menu-course" };

        public static readonly string[] Practice =
            { "menu-range", "menu-shortgame", "menu-skills", "menu-stats", "menu-showcase" };

        public static readonly string[] Compete =
            { "menu-tour", "menu-online", "menu-rounds", "menu-leaderboards", "menu-matches", "menu-friends" };

        public static readonly string[] Utility = { "menu-conditions", "menu-settings", "menu-help" };

        // PLAY, PRACTICE and COMPETE are tiles; PRACTICE and COMPETE open pages of
        // their own.
        public const string PracticeTile = "menu-tile-practice";
        public const string CompeteTile = "menu-tile-compete";
        public const string PracticePage = "nav-group-practice";
        public const string CompetePage = "nav-group-online";

        // The text a button gets when the layout takes it.
        static readonly Dictionary<string, string> s_labels = new Dictionary<string, string>
        {
            { "menu-mulligan", "MULLIGAN" }, { "menu-showcase", "SHOWCASE HOLE" }, { "menu-help", "HELP" }, { "menu-quit", "QUIT GAME" }
        };

        public static readonly Dictionary<string, string> Descriptions = new Dictionary<string, string>
        {
            { "menu-course", "Built-in, designed and real courses, for 1 to 4 players." },
            { PracticeTile, "The range, the short game, skills games and your statistics." },
            { CompeteTile, "Tour Week, online play, leaderboards, matches and friends." },
            { "menu-range", "Practice freely with full shot data." },
            { "menu-showcase", "Play a signature par 3 over water, with the gallery out." },
            { "menu-shortgame", "Putting, chipping and bunker shots from the distances you choose." },
            { "menu-skills", "Games and drills on the range and the practice ground." },
            { "menu-stats", "Dispersion, gapping and carries from your sessions." },
            { "menu-tour", "Play one round a day in a new weekly event." },
            { "menu-rounds", "Your rounds and your handicap index." },
            { "menu-leaderboards", "The best scores on each course." },
            { "menu-matches", "Private matches with your friends." },
            { "menu-online", "Play a round live with friends at their own simulators." },
            { "menu-friends", "Friend codes and requests." }
        };

        // Each tile's title, picture asset and the line naming what it holds.
        static readonly Dictionary<string, (string title, string asset, string hold)> s_tiles =
            new Dictionary<string, (string title, string asset, string hold)>
            {
                { "menu-course", ("PLAY", "play", "CHOOSE A COURSE") },
                { PracticeTile, ("PRACTICE", "practice", "RANGE · SHORT GAME · SKILLS GAMES") },
                { CompeteTile, ("COMPETE", "compete", "TOUR WEEK · PLAY ONLINE · FRIENDS") }
            };

        /// <summary>True while an event is being entered, so its rules stay as
        /// they are.</summary>
        public static bool EventRulesLocked => TourWeekEntry.IsEntering;

        /// <summary>Disables the shared rule controls, which are the same elements
        /// whichever event is being entered.</summary>
        public static void LockEventRules(VisualElement root, bool locked)
        {
            // With no root there is nothing to lock, and the call does nothing.
            if (root == null)
                return;
            // Controls missing from the tree are skipped. Passing false enables every one of them
            // again.
            foreach (string name in EventRuleControls)
                root.Q(name)?.SetEnabled(!locked);
        }

        public static readonly string[] EventRuleControls =
        {
            "lies-on", "lies-off", "uneven-on", "uneven-off",
            "air-course", "air-mine",
            "wind-calm", "wind-light", "wind-breezy", "wind-strong", "setting-gimme", "setting-temperature",
            "sky-live", "sky-clear", "sky-cloudy", "sky-overcast", "sky-rain", "sky-fog",
            "time-morning", "time-midday", "time-afternoon", "time-evening", "time-golden",
            "greens-slow", "greens-medium", "greens-fast", "greens-tour",
            "firm-soft", "firm-normal", "firm-firm", "pins-usual", "pins-daily", "pins-easy", "pins-medium", "pins-hard"
        };

        /// <summary>Builds the menu, once. False while the document is not ready.</summary>
        public static bool Build(VisualElement root)
        {
            // All three elements must exist before anything is changed. A false return leaves the
            // tree untouched, so the caller can try again later.
            VisualElement overlay = root.Q("menu-overlay");
            VisualElement panel = root.Q("menu-panel");
            VisualElement main = root.Q("menu-main");
            if (overlay == null || panel == null || main == null)
                return false;

            // Built already: this is checked before anything is taken apart, so a
            // repeat build is harmless.
            if (main.ClassListContains("nav"))
                return true;

            main.AddToClassList("nav");

            // The scrim ignores picking so it never takes clicks meant for the menu.
            VisualElement scrim = new VisualElement { name = "menu-scrim", pickingMode = PickingMode.Ignore };
            scrim.style.backgroundImage = new StyleBackground(MenuTextures.Scrim);
            // Index 0 puts the scrim behind everything else in the overlay.
            overlay.Insert(0, scrim);

            BuildBrand(panel);

            var buttons = new Dictionary<string, Button>();
            foreach (var child in main.Children().OfType<Button>())
                buttons[child.name] = child;
            // The buttons were collected into the dictionary first, so clearing main only detaches
            // them. The same Button objects, with their existing handlers, are added back below.
            main.Clear();

            Button resume = Take("menu-resume");
            // A missing resume button leaves the menu without a hero item.
            if (resume != null)
                main.Add(NavItem(resume, "hero"));

            // The middle of the menu scrolls.
            var scroll = new ScrollView(ScrollViewMode.Vertical)
            {
                name = "menu-nav-scroll",
                horizontalScrollerVisibility = ScrollerVisibility.Hidden
            };
            scroll.AddToClassList("nav-scroll");
            main.Add(scroll);
            ScrollFade.Attach(scroll, MenuTextures.Surface, 8f);

            // Round is the controls for the activity already on screen.
            VisualElement round = Group(scroll, "nav-group-round", "THIS ROUND");
            round.AddToClassList("hub-round");
            foreach (string name in Round)
            {
                Button b = Take(name);
                // A round control that MenuView did not build is skipped, so the group shows only
                // those present.
                if (b != null)
                    round.Add(NavItem(b, "minor"));
            }

            // The picture tiles: PLAY keeps the course chooser's button, PRACTICE
            // and COMPETE open their pages.
            VisualElement tiles = Group(scroll, "nav-group-play", null);
            tiles.AddToClassList("hub-tiles");
            foreach (string name in Play)
            {
                Button b = Take(name);
                if (b != null)
                    tiles.Add(Tile(b));
            }
            // The PRACTICE and COMPETE tiles are new buttons that MenuView never built. Their
            // names must be keys of both s_tiles and Descriptions, or Tile throws.
            tiles.Add(Tile(new Button { name = PracticeTile }));
            tiles.Add(Tile(new Button { name = CompeteTile }));

            // Take is passed as a delegate so the page items come out of the same pool as the rest
            // of the menu. A button taken here can no longer end up among the orphans.
            BuildPage(scroll, PracticePage, "PRACTICE", Practice, Take);
            BuildPage(scroll, CompetePage, "COMPETE", Compete, Take);

            // The bar under the scroll: profile, launch monitor status and utilities.
            VisualElement bar = new VisualElement { name = "menu-hub-bar" };
            bar.AddToClassList("nav-reveal");
            main.Add(bar);
            // Either profile button may be null, and BuildProfile then leaves its part of the
            // profile out.
            bar.Add(BuildProfile(Take("menu-players"), Take("menu-account")));
            bar.Add(BuildStatus());

            VisualElement utility = new VisualElement { name = "menu-utility" };
            utility.AddToClassList("nav-reveal");
            bar.Add(utility);
            foreach (string name in Utility)
            {
                Button b = Take(name);
                if (b != null)
                    utility.Add(Chip(b, false));
            }

            // Anything MenuView builds that is not placed here is kept with the
            // utilities, and reported.
            Button quit = Take("menu-quit");
            // After every Take above, only buttons no group names are left here. Each is logged
            // and still placed, so no button MenuView added is lost. Build marks the menu as
            // built, so each warning appears once per menu.
            foreach (Button orphan in buttons.Values.ToList())
            {
                Debug.LogWarning($"[LannoRex:UI] The menu's layout does not know the button '{orphan.name}': it is kept with the utilities.");
                utility.Add(Chip(orphan, false));
            }

            // The spacer takes no clicks.
            var spacer = new VisualElement { pickingMode = PickingMode.Ignore };
            spacer.AddToClassList("nav-spacer");
            utility.Add(spacer);

            // The quiet chip style sets quit apart from the other utilities.
            if (quit != null)
                utility.Add(Chip(quit, true));

            main.Add(BuildHints());
            return true;

            // Takes a button out of the ones still to be placed, giving it its
            // label if it has one.
            Button Take(string name)
            {
                // An unknown or already taken name gives null, and every caller skips a null.
                if (!buttons.TryGetValue(name, out Button button))
                    return null;
                buttons.Remove(name);
                // Only names in s_labels are relabelled; every other button keeps the text
                // MenuView gave it.
                if (s_labels.TryGetValue(name, out string label))
                    button.text = label;
                return button;
            }
        }

        // A picture tile. Only the name decides what it shows; the underlying
        // button does exactly what it always did.
        static Button Tile(Button button)
        {
            // The indexer throws KeyNotFoundException for a name without a tile entry. Every name
            // in Play, and both tile constants, need entries here and in Descriptions.
            var (title, asset, hold) = s_tiles[button.name];

            // NavItem runs first so the bar, tag and description are added at the end. The Insert
            // calls below then put the picture, shade and title in front of them.
            NavItem(button, "major", Descriptions[button.name]);
            // The title label shows the name, so the button's own text is cleared to stop it
            // drawing twice.
            button.text = string.Empty;
            button.AddToClassList("hub-tile");

            var picture = new VisualElement { name = button.name + "-picture", pickingMode = PickingMode.Ignore };
            picture.AddToClassList("hub-tile__picture");
            // A missing texture leaves the picture without a background rather than failing the
            // build.
            var art = Resources.Load<Texture2D>("LannoRex/Home/" + asset);
            if (art != null)
                picture.style.backgroundImage = new StyleBackground(art);
            // Index 0 puts the picture at the back of the tile's draw order, with the shade above
            // it at 1 and the title above both at 2.
            button.Insert(0, picture);

            var shade = new VisualElement { pickingMode = PickingMode.Ignore };
            shade.AddToClassList("hub-tile__shade");
            shade.style.backgroundImage = new StyleBackground(MenuTextures.TileShade);
            button.Insert(1, shade);

            var text = new Label(title) { name = button.name + "-title", pickingMode = PickingMode.Ignore };
            text.AddToClassList("hub-tile__title");
            button.Insert(2, text);

            var holds = new Label(hold) { name = button.name + "-holds", pickingMode = PickingMode.Ignore };
            holds.AddToClassList("hub-tile__holds");
            // The holds line is appended, so it comes after everything NavItem added.
            button.Add(holds);

            return button;
        }

        /// <summary>The page for one of the destinations: the group's items move
        /// onto a page led by its title and a BACK button, as cards.</summary>
        static void BuildPage(VisualElement parent, string name, string title,
            string[] items, System.Func<string, Button> take)
        {
            VisualElement group = Group(parent, name, null);
            group.AddToClassList("hub-page");

            var head = new VisualElement { pickingMode = PickingMode.Ignore };
            head.AddToClassList("hub-page__head");
            var back = new Button { name = name + "-back", text = "BACK" };
            back.AddToClassList("nav-chip");
            back.AddToClassList("hub-page__back");
            head.Add(back);
            var label = new Label(title) { pickingMode = PickingMode.Ignore };
            label.AddToClassList("hub-page__title");
            head.Add(label);
            group.Add(head);

            VisualElement cards = new VisualElement { name = name + "-cards" };
            cards.AddToClassList("hub-cards");
            group.Add(cards);

            foreach (string itemName in items)
            {
                Button b = take(itemName);
                if (b != null)
                {
                    // Items without a description get an empty sub-line that is marked with the
                    // none class.
                    NavItem(b, "minor",
                        Descriptions.TryGetValue(itemName, out string description) ? description : null);
                    b.AddToClassList("hub-card");
                    cards.Add(b);
                }
            }
        }

        /// <summary>The mark in the header brand, or null before Build has run.</summary>
        public static BrandMark HeaderMark(VisualElement root)
        {
            // The mark is found by class, and its BrandMark lives in userData, set by BuildBrand
            // during Build.
            return root.Q<VisualElement>(null, "menu-brand-mark")?.userData as BrandMark;
        }

        /// <summary>A navigation item: content aligned left, and a left accent bar.
        /// The bar, tag and sub-line are children of the button itself, so every
        /// existing behaviour still reaches it; the tier class styles them.</summary>
        public static Button NavItem(Button button, string tier, string description = null)
        {
            button.RemoveFromClassList("menu-button");
            button.RemoveFromClassList("menu-button--primary");
            button.RemoveFromClassList("menu-button--quiet");
            button.AddToClassList("nav-item");
            button.AddToClassList("nav-item--" + tier);
            button.AddToClassList("nav-reveal");

            // The tag starts hidden and empty, for a short state set later.
            if (button.Q(null, "nav-item__bar") == null)
            {
                var bar = new VisualElement { pickingMode = PickingMode.Ignore };
                bar.AddToClassList("nav-item__bar");
                button.Add(bar);
                var tag = new Label { name = button.name + "-tag", pickingMode = PickingMode.Ignore };
                tag.AddToClassList("nav-item__tag");
                tag.style.display = DisplayStyle.None;
                button.Add(tag);
                // A null description becomes an empty label rather than a missing one, so the
                // "-desc" element always exists for later updates.
                var desc = new Label(description ?? string.Empty) { name = button.name + "-desc", pickingMode = PickingMode.Ignore };
                desc.AddToClassList("nav-item__desc");
                if (string.IsNullOrEmpty(description))
                    desc.AddToClassList("nav-item__desc--none");
                button.Add(desc);
            }
            return button;
        }

        /// <summary>Sets a nav item's small badge, hiding it when empty.
        /// A missing button or tag is left alone.</summary>
        public static void SetTag(Button button, string text)
        {
            // The tag is found as name + "-tag", which only exists after NavItem has run on this
            // button.
            var tag = button?.Q<Label>(button.name + "-tag");
            if (tag == null)
                return;
            tag.text = text ?? string.Empty;
            // Null and empty text both hide the badge, and any other text shows it.
            tag.style.display = string.IsNullOrEmpty(text) ? DisplayStyle.None : DisplayStyle.Flex;
        }

        /// <summary>A utility chip - not a hierarchy item: smaller, and quieter
        /// when asked to be.</summary>
        public static Button Chip(Button button, bool quiet)
        {
            button.RemoveFromClassList("menu-button");
            button.RemoveFromClassList("menu-button--primary");
            button.RemoveFromClassList("menu-button--quiet");
            button.AddToClassList("nav-chip");
            if (quiet)
                button.AddToClassList("nav-chip--quiet");
            return button;
        }

        // A group of the menu, with a label above it when one is given.
        static VisualElement Group(VisualElement parent, string name, string label)
        {
            var group = new VisualElement { name = name };
            group.AddToClassList("nav-group");
            if (label != null)
            {
                var heading = new Label(label) { pickingMode = PickingMode.Ignore };
                heading.AddToClassList("nav-group-label");
                heading.AddToClassList("nav-reveal");
                group.Add(heading);
            }
            parent.Add(group);
            return group;
        }

        // The brand row at the top of the panel: its mark gets a BrandMark, and
        // the brand reads HOME with a light NINE after it.
        static void BuildBrand(VisualElement panel)
        {
            VisualElement row = panel.Q(null, "menu-brand-row");
            // Without a brand row the brand is left as it is.
            if (row == null)
                return;

            VisualElement mark = row.Q(null, "menu-brand-mark");
            // An existing BrandMark is kept rather than replaced.
            if (mark != null && !(mark.userData is BrandMark))
                mark.userData = new BrandMark(mark);

            var brand = row.Q<Label>(null, "menu-brand");
            if (brand != null)
            {
                brand.text = "HOME";
                var light = new Label("NINE") { pickingMode = PickingMode.Ignore };
                light.AddToClassList("menu-brand");
                light.AddToClassList("menu-brand--light");
                // The light label goes directly after the brand label so the two read as one word.
                // Build only runs this once, which keeps NINE from being added twice.
                row.Insert(row.IndexOf(brand) + 1, light);
            }
        }

        // The key hints, with the version beside them so a bug report can say
        // which build it is.
        static VisualElement BuildHints()
        {
            var hints = new VisualElement { name = "menu-hints", pickingMode = PickingMode.Ignore };
            hints.AddToClassList("nav-reveal");

            var keys = new VisualElement { name = "menu-hint-keys", pickingMode = PickingMode.Ignore };
            // The caps follow the device in use.
            KeyCaps.Follow(AddKey(keys, "ARROWS", "MOVE"), "ARROWS", "D-PAD");
            // Enter follows fixed keyboard and gamepad bindings, while Escape follows whatever is
            // bound to the Back action.
            KeyCaps.FollowFixed(AddKey(keys, "ENTER", "SELECT"), KeyStyle.Upper,
                "<Keyboard>/enter", "<Gamepad>/buttonSouth");
            KeyCaps.Follow(AddKey(keys, "ESC", "RESUME", "menu-hint-resume"), KeyStyle.Upper,
                new GameAction[] { GameAction.Back });

            // Application.version is the version set for the build, shown with a leading V.
            var version = new Label("V" + Application.version) { name = "menu-hint-version", pickingMode = PickingMode.Ignore };
            keys.Add(version);

            hints.Add(keys);
            return hints;
        }

        // The launch monitor's status row: label, dot, value and action, painted
        // later as the state changes.
        static VisualElement BuildStatus()
        {
            var status = new Button { name = "menu-status" };
            // The row's own text is cleared, so only its child labels show.
            status.text = string.Empty;
            status.tooltip = "The launch monitor. Press to set it up.";
            status.AddToClassList("nav-reveal");

            var label = new Label("LAUNCH MONITOR") { pickingMode = PickingMode.Ignore };
            label.AddToClassList("menu-status-label");
            status.Add(label);

            var dot = new VisualElement { name = "menu-status-dot", pickingMode = PickingMode.Ignore };
            // The dot starts in the neutral state, before any launch monitor state has been
            // painted.
            dot.AddToClassList(new CheckState(CheckTone.Neutral, null, null).DotClass);
            status.Add(dot);

            var value = new Label { name = "menu-status-value", pickingMode = PickingMode.Ignore };
            status.Add(value);

            var action = new Label("SET UP") { name = "menu-status-action", pickingMode = PickingMode.Ignore };
            status.Add(action);

            return status;
        }

        // The profile column: the players button with its bar, avatars and text,
        // a divider, then the account button with its pill and dot.
        static VisualElement BuildProfile(Button players, Button account)
        {
            var profile = new VisualElement { name = "menu-profile" };
            profile.AddToClassList("nav-reveal");

            if (players != null)
            {
                players.text = string.Empty;
                players.RemoveFromClassList("menu-button");
                players.AddToClassList("profile-players");
                var teal = new VisualElement { pickingMode = PickingMode.Ignore };
                teal.AddToClassList("nav-item__bar");
                players.Add(teal);
                var avatar = new VisualElement { name = "menu-profile-avatars", pickingMode = PickingMode.Ignore };
                players.Add(avatar);
                var text = new VisualElement { name = "menu-profile-text", pickingMode = PickingMode.Ignore };
                text.Add(new Label { name = "menu-profile-name", pickingMode = PickingMode.Ignore });
                text.Add(new Label { name = "menu-profile-detail", pickingMode = PickingMode.Ignore });
                players.Add(text);
                profile.Add(players);
            }

            // The divider is added even when one or both profile buttons are missing.
            var divider = new VisualElement { pickingMode = PickingMode.Ignore };
            divider.AddToClassList("profile-divider");
            profile.Add(divider);

            if (account != null)
            {
                account.text = string.Empty;
                account.RemoveFromClassList("menu-button");
                account.AddToClassList("profile-account");
                var pill = new Label("SIGN IN") { name = "menu-account-pill", pickingMode = PickingMode.Ignore };
                account.Add(pill);
                var detail = new VisualElement { name = "menu-account-detail", pickingMode = PickingMode.Ignore };
                var dot = new VisualElement { name = "menu-account-dot", pickingMode = PickingMode.Ignore };
                // The account dot starts in its none state, with SIGN IN on the pill.
                dot.AddToClassList("account-dot--none");
                detail.Add(dot);
                detail.Add(new Label("PLAY ONLINE") { name = "menu-account-note", pickingMode = PickingMode.Ignore });
                account.Add(detail);
                profile.Add(account);
            }

            return profile;
        }

        /// <summary>One entry of the key legend: the key's cap, then its action
        /// word. Returns the cap.</summary>
        static Label AddKey(VisualElement row, string key, string action, string name = null)
        {
            // A null name leaves the entry unnamed. Only the resume hint is given a name.
            var entry = new VisualElement { name = name, pickingMode = PickingMode.Ignore };
            entry.style.flexDirection = FlexDirection.Row;
            entry.style.alignItems = Align.Center;
            var cap = new Label(key) { pickingMode = PickingMode.Ignore };
            cap.AddToClassList("keycap");
            var word = new Label(action) { pickingMode = PickingMode.Ignore };
            word.AddToClassList("keycap-label");
            entry.Add(cap);
            entry.Add(word);
            row.Add(entry);
            return cap;
        }
    }
}
