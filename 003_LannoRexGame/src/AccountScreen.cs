/*
 * Builds and runs the account menu screen for one player slot: signing in, creating an account
 * with an emailed code, signing out, the license and buy buttons, syncing, moving the account to
 * another player, and switching the game online or offline. Bind runs once. It finds the layout's
 * elements, creates the extra controls and wires the buttons. Then ArrangeCards, BuildCodeStep and
 * ArrangeAuth regroup those same elements into cards and a tabbed form. Open picks the slot and
 * shows the screen. ShowState recomputes every text and visibility from the slot's seat, the cloud
 * configuration and the license. Update polls the background tasks the buttons start and writes
 * each outcome into the note line, so nothing on the menu waits on the network.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using LannoRex.Cloud;
using LannoRex.Core;
using UnityEngine;
using UnityEngine.UIElements;

namespace LannoRex.Game
{
    /// <summary>
    /// The menu screen for the account signed into a player: who it is, its plan and
    /// handicap, the license, and signing in, creating an account and signing out.
    ///
    /// It only talks to the game server, and does nothing online when none is configured.
    /// </summary>
    internal sealed class AccountScreen : MenuPart
    {
        /// <summary>
        /// Shown whenever the cloud is not configured: on opening, and when a sign-in or password
        /// reset is attempted offline.
        /// </summary>
        public const string ConnectNote = "The game is offline. Select GO ONLINE below, then sign in.";

        VisualElement _avatar;
        Label _avatarText;
        Label _badge;
        VisualElement _statsRow;
        VisualElement _stayRow;
        VisualElement _signedInLinks;
        VisualElement _offlineFoot;
        VisualElement _accountSection;
        VisualElement _accountSignedOut;
        Button _accountKeep;
        VisualElement _accountKeepRow;
        Button _accountSync;
        Button _accountMove;
        VisualElement _accountMoveChoices;
        /// <summary>
        /// True while MoveTo awaits the server. It blocks a second move and stops the choices from
        /// being rebuilt mid-move.
        /// </summary>
        bool _moving;
        Button _accountStay;
        /// <summary>
        /// The last sync started. A new one starts only once this has completed.
        /// </summary>
        Task<string> _syncing;
        VisualElement _accountSignedIn;
        Label _accountWho;
        Label _accountPlan;
        Label _accountNote;
        Label _accountMonitor;
        Label _accountMonitorSteps;
        TextField _accountEmail;
        TextField _accountPassword;
        VisualElement _accountVerify;
        Label _accountVerifyNote;
        Label _accountLicense;
        VisualElement _accountLicenseActions;
        Button _accountBuy;
        Button _accountCheck;
        Button _accountConnect;
        /// <summary>
        /// The license refresh started by CHECK AGAIN. Update clears it when it finishes and
        /// reports the outcome. While it runs, the check button stays disabled.
        /// </summary>
        Task _checking;
        /// <summary>
        /// Index into App.Settings.players of the player whose account is shown. Open clamps it,
        /// and MoveTo can change it to follow a moved account.
        /// </summary>
        int _accountSlot;
        Action _accountBack;
        /// <summary>
        /// When set, the signed-out title reads SIGN IN and the plan line names what signing in
        /// leads to. Back clears it.
        /// </summary>
        string _reason;
        /// <summary>
        /// Index into LaunchMonitors.All. It is clamped wherever it is read, because the list size
        /// is not checked here.
        /// </summary>
        int _monitorChoice;
        /// <summary>
        /// Course list request. Update polls it, clears it and turns the outcome into a note.
        /// </summary>
        Task<CloudValue<CloudCourseList>> _loadingCourses;
        SiteInfo _site;
        /// <summary>
        /// Set when the site request starts. Update resets it to false if the fetch fails, so the
        /// next Open or connect asks again.
        /// </summary>
        bool _siteAsked;
        Task<CloudValue<SiteInfo>> _loadingSite;
        /// <summary>
        /// At most one email request (verification resend or password reset) runs at a time.
        /// _mailingSaid is the note shown if it succeeds.
        /// </summary>
        Task<CloudResult> _mailing;
        string _mailingSaid;
        VisualElement _codeStep;
        Label _codeNote;
        TextField _accountCode;
        Label _signInTitle;
        /// <summary>
        /// A registration that is waiting for its emailed code. While non-null, the signed-out view
        /// shows the code step instead of the form.
        /// </summary>
        PendingAccount _pending;
        /// <summary>
        /// The registration in flight and the account it was started for. FinishRegistering uses
        /// the pair to discard answers that no longer apply.
        /// </summary>
        Task<CloudValue<RegisterPending>> _registering;
        PendingAccount _registeringFor;

        /// <summary>
        /// The cards that replace the account section's plain rows. Everything here only
        /// moves existing controls, and all of their wiring (binding, the sign-in code step)
        /// runs after it, so none of it has to be repeated.
        /// </summary>
        void ArrangeCards()
        {
            // The profile card's presence marks that the cards are already built, so a second call
            // moves nothing.
            if (_accountSection == null || _accountSection.Q("account-profile") != null)
            {
                return;
            }

            _accountSection.AddToClassList("menu-cards");
            var scroll = _accountSection.Q<ScrollView>();
            // The cards go into the scroll view's content when the section has one, otherwise
            // straight into the section.
            var content = scroll != null ? scroll.contentContainer : (VisualElement)_accountSection;

            var profile = Card("account-profile", null);

            var head = new VisualElement { name = "account-profile-head" };
            head.AddToClassList("account-profile__head");

            _avatar = new VisualElement { name = "account-avatar", pickingMode = PickingMode.Ignore };
            _avatar.AddToClassList("account-avatar");
            _avatarText = new Label { pickingMode = PickingMode.Ignore };
            _avatarText.AddToClassList("account-avatar__text");
            _avatar.Add(_avatarText);

            var who = new VisualElement { pickingMode = PickingMode.Ignore };
            who.AddToClassList("account-profile__who");
            if (_accountWho != null) who.Add(_accountWho);
            if (_accountPlan != null) who.Add(_accountPlan);

            _badge = new Label { name = "account-badge", pickingMode = PickingMode.Ignore };
            _badge.AddToClassList("account-badge");

            head.Add(_avatar);
            head.Add(who);
            head.Add(_badge);
            profile.Add(head);

            if (_accountLicense != null) profile.Add(_accountLicense);
            if (_accountLicenseActions != null) profile.Add(_accountLicenseActions);
            // Inserted at index 0 so the profile card sits above every existing row.
            content.Insert(0, profile);

            ArrangeSignIn();
            ArrangeSignedIn();

            // The launch-monitor rows are moved out of sight.
            var monitorRow = _accountSection.Q<Button>("account-monitor-prev")?.parent?.parent;
            var monitor = new VisualElement { name = "account-unused" };
            monitor.style.display = DisplayStyle.None;
            content.Add(monitor);
            if (monitorRow != null) monitor.Add(monitorRow);
            if (_accountMonitorSteps != null) monitor.Add(_accountMonitorSteps);

            var foot = new VisualElement { name = "account-server-foot" };
            foot.AddToClassList("account-server-foot");
            _offlineFoot = new VisualElement();
            _offlineFoot.AddToClassList("account-links");
            _offlineFoot.AddToClassList("account-links--end");
            // The connect button starts in the offline foot. ShowCards later moves it into the
            // signed-in links when a seat exists, and back again when there is none.
            if (_accountConnect != null) _offlineFoot.Add(Quiet(_accountConnect));
            foot.Add(_offlineFoot);
            content.Add(foot);

            // The note sits just above the back button's row.
            var back = _accountSection.Q<Button>("account-back")?.parent;
            // The note moves only when the back button's row has a parent. It is removed first and
            // then inserted at that row's index, which puts it directly above.
            if (_accountNote != null && back?.parent != null)
            {
                _accountNote.RemoveFromHierarchy();
                back.parent.Insert(back.parent.IndexOf(back), _accountNote);
                _accountNote.AddToClassList("settings-saved-note");
            }
            // Saving is hidden here. The launch-monitor choice it would save now sits in a hidden
            // container.
            SetVisible(_accountSection.Q<Button>("account-save"), false);

            var done = _accountSection.Q<Button>("account-back");
            if (done != null)
            {
                done.text = "DONE";
                done.RemoveFromClassList("menu-button--quiet");
            }

            // Dressed last, so the styling covers every element moved or created above.
            MenuCards.Dress(_accountSection);
        }

        /// <summary>The sign-in and create-account card (signed out).</summary>
        void ArrangeSignIn()
        {
            // Without the signed-out container there is no form to arrange.
            if (_accountSignedOut == null) return;

            _accountSignedOut.AddToClassList("setting-card");
            _accountSignedOut.AddToClassList("account-signin-card");

            // A card title above the form.
            var title = new Label("SIGN IN") { pickingMode = PickingMode.Ignore };
            title.AddToClassList("setting-card__title");
            // BuildCodeStep later takes the first card-title label in this container as the
            // heading it swaps, and this is that label.
            _accountSignedOut.Insert(0, title);

            // The keep row stops being a plain actions row. It gains a label and sentence, and its
            // button becomes a switch.
            if (_accountKeep != null && _accountKeepRow != null)
            {
                _accountKeepRow.RemoveFromClassList("setting-actions");
                _accountKeepRow.AddToClassList("setting-row");
                _accountKeepRow.Insert(0, RowText("KEEP ME SIGNED IN",
                    "Signs you in again each time the game starts."));
                AsSwitch(_accountKeep);
            }

            var signIn = _accountSignedOut.Q<Button>("account-signin");
            var register = _accountSignedOut.Q<Button>("account-register");
            var forgot = _accountSignedOut.Q<Button>("account-forgot");
            // The sign-in button's own row is the anchor the links are placed after. It is never
            // removed, even if it becomes empty.
            var actions = signIn?.parent;
            if (signIn != null)
            {
                signIn.RemoveFromClassList("player-account-action--primary");
                signIn.AddToClassList("menu-button--primary");
                signIn.AddToClassList("account-signin-button");
            }

            var links = new VisualElement { name = "account-signin-links" };
            links.AddToClassList("account-links");
            foreach (var link in new[] { register, forgot })
            {
                if (link == null) continue;
                var parent = link.parent;
                links.Add(Quiet(link));
                // A former parent is removed only once moving the link has emptied it, and only if
                // it is not the anchor row.
                if (parent != null && parent != actions && parent.childCount == 0)
                {
                    parent.RemoveFromHierarchy();
                }
            }
            if (actions != null)
            {
                // The links go directly after the sign-in row, or at the end when that row was not
                // found.
                _accountSignedOut.Insert(_accountSignedOut.IndexOf(actions) + 1, links);
            }
            else
            {
                _accountSignedOut.Add(links);
            }
        }

        /// <summary>The signed-in card: your profile, and your things.</summary>
        void ArrangeSignedIn()
        {
            if (_accountSignedIn == null) return;

            var yours = Card("account-card-yours", "YOUR ACCOUNT");
            // Bind builds the verify line at index 0, then BuildKeepAndSync inserts three rows at
            // 0, 1 and 2, which pushes verify to index 3. The card therefore lands at 4, just
            // after it. Without the verify line the card goes to the top.
            int at = _accountVerify != null && _accountVerify.parent == _accountSignedIn
                ? _accountSignedIn.IndexOf(_accountVerify) + 1 : 0;
            _accountSignedIn.Insert(at, yours);

            // BuildKeepAndSync put sync and stay in one row. The first RemoveIfEmpty leaves that
            // row while stay is still in it, and the second removes it.
            if (_accountSync != null)
            {
                var actions = _accountSync.parent;
                _accountSync.text = "SYNC NOW";
                _accountSync.RemoveFromClassList("setting-action");
                _statsRow = Row("account-stats-row", "YOUR STATS",
                    "Shots and stats are kept with your account, on every computer.", _accountSync);
                yours.Add(_statsRow);
                RemoveIfEmpty(actions);
            }

            if (_accountStay != null)
            {
                var actions = _accountStay.parent;
                AsSwitch(_accountStay);
                _stayRow = Row("account-stay-row", "STAY SIGNED IN",
                    "Signs you in again each time the game starts.", _accountStay);
                yours.Add(_stayRow);
                RemoveIfEmpty(actions);
            }

            var awards = _accountSignedIn.Q<Button>("account-awards");
            var locker = _accountSignedIn.Q<Button>("account-locker");
            var courses = _accountSignedIn.Q<Button>("account-courses");
            var signOut = _accountSignedIn.Q<Button>("account-signout");

            var things = new VisualElement();
            things.AddToClassList("account-row-buttons");
            foreach (var row in new[] { awards, locker, courses })
            {
                if (row == null) continue;
                var parent = row.parent;
                row.RemoveFromClassList("setting-action");
                row.AddToClassList("account-row-button");
                things.Add(row);
                // The sign-out button's row is kept even when empty, because the sign-out button
                // is moved out of it further down.
                if (parent != null && parent.childCount == 0 && parent != signOut?.parent)
                {
                    parent.RemoveFromHierarchy();
                }
            }
            if (courses != null)
            {
                courses.text = "COURSES";
            }
            yours.Add(Row("account-things-row", "YOUR THINGS",
                "Trophies, outfits and the courses kept online.", things));

            // The device list, built by AccountDevices, is restyled as its own card with a new
            // title. Its content is left as it is.
            var devices = _accountSignedIn.Q<VisualElement>("account-devices");
            if (devices != null)
            {
                devices.AddToClassList("setting-card");
                var title = devices.Q<Label>(className: "account-devices__title");
                if (title != null)
                {
                    title.text = "SIGNED IN ON";
                    title.RemoveFromClassList("setting-label");
                    title.AddToClassList("setting-card__title");
                }
            }

            var links = new VisualElement { name = "account-links" };
            links.AddToClassList("account-links");
            // Move and sign-out become quiet links. The move row built in BuildKeepAndSync is
            // emptied here and removed.
            foreach (var link in new[] { _accountMove, signOut })
            {
                if (link == null) continue;
                var parent = link.parent;
                links.Add(Quiet(link));
                RemoveIfEmpty(parent);
            }
            _accountSignedIn.Add(links);
            _signedInLinks = links;

            // The move choices go below the links.
            if (_accountMoveChoices != null)
            {
                _accountSignedIn.Add(_accountMoveChoices);
            }
        }

        /// <summary>Account text, badge and profile toggling, split out again.</summary>
        void ShowCards(CloudSeat seat, LicenseKind license)
        {
            // Called last from ShowState, so it can read the display state ShowState has just set
            // on the buttons.
            bool signedIn = seat != null;
            SetVisible(_avatar, signedIn);
            // Add moves the connect button, so it always lives in exactly one of the two link
            // rows. It goes to the signed-in links when there is a seat and the row exists,
            // otherwise to the offline foot.
            var links = signedIn && _signedInLinks != null ? _signedInLinks : _offlineFoot;
            if (_accountConnect != null && links != null && _accountConnect.parent != links)
            {
                links.Add(_accountConnect);
            }

            if (_avatarText != null)
            {
                // Initials of the display name when signed in, otherwise an empty circle (and the
                // avatar is hidden above).
                _avatarText.text = signedIn ? AccountText.Initials(seat.DisplayName) : string.Empty;
            }
            if (_badge != null)
            {
                // OWNED or TRIAL. Any other license kind gives an empty text, which hides the
                // badge below.
                _badge.text = license == LicenseKind.Owned
                    ? "OWNED" : license == LicenseKind.Trial ? "TRIAL" : string.Empty;
                _badge.EnableInClassList("account-badge--trial", license == LicenseKind.Trial);
                SetVisible(_badge, _badge.text.Length > 0);
            }

            // The buy button is the main action once someone is signed in, a quiet link before.
            _accountBuy?.EnableInClassList("menu-button--primary", signedIn);
            _accountBuy?.EnableInClassList("menu-button--quiet", !signedIn);

            // The keep switch shows the static preference, which is shared by every instance and
            // kept for the whole session.
            _accountKeep?.EnableInClassList("setting-switch--on", s_keepSignedIn);
            // seat.Session is read only when signedIn is true, because the && stops evaluation on
            // a null seat.
            _accountStay?.EnableInClassList("setting-switch--on", signedIn && seat.Session.Remembered);

            // Each card row follows the display state ShowState already set on the button inside
            // it, so a hidden button hides its whole row.
            SetVisible(_statsRow, _accountSync != null
                && _accountSync.style.display != DisplayStyle.None);
            SetVisible(_stayRow, _accountStay != null && _accountStay.style.display != DisplayStyle.None);
        }

        static VisualElement Card(string name, string title)
        {
            var card = new VisualElement { name = name };
            card.AddToClassList("setting-card");
            // The profile card passes a null title and gets no heading.
            if (!string.IsNullOrEmpty(title))
            {
                var label = new Label(title) { pickingMode = PickingMode.Ignore };
                label.AddToClassList("setting-card__title");
                card.Add(label);
            }
            return card;
        }

        static VisualElement Row(string name, string label, string sentence, VisualElement control)
        {
            var row = new VisualElement { name = name };
            row.AddToClassList("setting-row");
            row.AddToClassList("setting-row--dressed");
            row.Add(RowText(label, sentence));
            row.Add(control);
            return row;
        }

        static VisualElement RowText(string label, string sentence)
        {
            var text = new VisualElement { pickingMode = PickingMode.Ignore };
            text.AddToClassList("setting-text");
            // The label goes through SettingNames.Sentence, so the caller's capitals are not
            // necessarily what is shown.
            var name = new Label(SettingNames.Sentence(label)) { pickingMode = PickingMode.Ignore };
            name.AddToClassList("setting-label");
            text.Add(name);
            var line = new Label(sentence) { pickingMode = PickingMode.Ignore };
            line.AddToClassList("setting-line");
            text.Add(line);
            return text;
        }

        /// <summary>On, or off, with a knob that moves, instead of a control that names itself.</summary>
        static void AsSwitch(Button button)
        {
            button.text = string.Empty;
            // ClearClassList drops every earlier class, including the menu-button styles given at
            // creation, so only the switch look remains.
            button.ClearClassList();
            button.AddToClassList("setting-switch");

            // The knob check keeps repeated calls from stacking a second knob.
            if (button.Children().Any(c => c.ClassListContains("setting-switch__knob"))) return;
            var knob = new VisualElement { pickingMode = PickingMode.Ignore };
            knob.AddToClassList("setting-switch__knob");
            button.Add(knob);
        }

        /// <summary>
        /// The sign-in screen: one card with the pitch above it, and the three things an
        /// account is for. The form itself is the old menu's one, only its heading is drawn
        /// with tabs, so nothing about how signing in, creating an account, the code step or
        /// signing out work changes.
        /// </summary>
        void ArrangeAuth()
        {
            // The form element marks that this has already run, so calling it again changes
            // nothing.
            if (_accountSignedOut == null || _accountSignedOut.Q("account-auth-form") != null)
            {
                return;
            }

            _accountSignedOut.AddToClassList("account-auth");

            // The pitch, and the three things it is for. Nothing here is a control.
            var pitch = new VisualElement { name = "account-auth-pitch", pickingMode = PickingMode.Ignore };
            pitch.AddToClassList("account-auth__pitch");
            var eyebrow = new Label("HOME NINE ACCOUNT") { pickingMode = PickingMode.Ignore };
            eyebrow.AddToClassList("account-auth__eyebrow");
            var lead = new Label("Your game, wherever you play") { pickingMode = PickingMode.Ignore };
            lead.AddToClassList("account-auth__lead");
            pitch.Add(eyebrow);
            pitch.Add(lead);
            foreach (var point in new[]
            {
                "Rounds, stats and handicap saved to your account",
                "Your courses in the cloud",
                "Tour Week, friends and matches",
            })
            {
                var row = new VisualElement { pickingMode = PickingMode.Ignore };
                row.AddToClassList("account-auth__point");
                var dot = new VisualElement { pickingMode = PickingMode.Ignore };
                dot.AddToClassList("account-auth__dot");
                var text = new Label(point) { pickingMode = PickingMode.Ignore };
                text.AddToClassList("account-auth__point-text");
                row.Add(dot);
                row.Add(text);
                pitch.Add(row);
            }

            // The form is the rows, and its tabs. SIGN IN and CREATE ACCOUNT are the same
            // panel: only the button and the heading change.
            var form = new VisualElement { name = "account-auth-form" };
            form.AddToClassList("account-auth__form");
            _authTabs = new VisualElement { name = "account-auth-tabs" };
            _authTabs.AddToClassList("account-auth__tabs");
            // Both tabs call SetAuthMode. Because the sign-in button's binding reads
            // _registerMode, the tab decides whether that one button signs in or registers.
            _tabSignIn = new Button(() => SetAuthMode(false)) { name = "account-tab-signin", text = "SIGN IN" };
            _tabCreate = new Button(() => SetAuthMode(true)) { name = "account-tab-create", text = "CREATE ACCOUNT" };
            foreach (var tab in new[] { _tabSignIn, _tabCreate })
            {
                tab.AddToClassList("account-auth__tab");
                _authTabs.Add(tab);
            }
            form.Add(_authTabs);

            // ToList takes a snapshot, because moving children out while walking the live
            // collection would skip some of them. Every child moves, including the title, the keep
            // row, the links and the code step, so the references in _formRows and _signInTitle
            // stay valid.
            foreach (var row in _accountSignedOut.Children().ToList())
            {
                row.RemoveFromHierarchy();
                form.Add(row);
            }

            if (_signInTitle != null)
            {
                _signInTitle.RemoveFromClassList("setting-card__title");
                _signInTitle.AddToClassList("account-auth__heading");
            }

            // The register link is replaced by the CREATE ACCOUNT tab.
            var register = form.Q<Button>("account-register");
            // Hidden rather than removed. It keeps its binding, but the tab now covers it.
            if (register != null) register.style.display = DisplayStyle.None;
            form.Q("account-signin-links")?.AddToClassList("account-links--end");

            _accountSignedOut.Add(pitch);
            _accountSignedOut.Add(form);
            // The screen always starts on the sign-in tab.
            SetAuthMode(false);
        }

        /// <summary>Shows the sign-in form or the create-account one, whichever is picked.</summary>
        void SetAuthMode(bool register)
        {
            _registerMode = register;
            _tabSignIn?.EnableInClassList("account-auth__tab--selected", !register);
            _tabCreate?.EnableInClassList("account-auth__tab--selected", register);
            // While a code is pending, the heading reads "Check your email" (set by ShowCodeStep)
            // and is left alone here.
            if (_signInTitle != null && _pending == null)
            {
                _signInTitle.text = AuthHeading(register);
            }

            var button = _accountSignedOut?.Q<Button>("account-signin");
            if (button != null)
            {
                button.text = register ? "CREATE ACCOUNT" : "SIGN IN";
            }
            var forgot = _accountSignedOut?.Q<Button>("account-forgot");
            if (forgot != null)
            {
                // A password reset makes no sense while creating an account, so the link shows
                // only in sign-in mode.
                forgot.style.display = register ? DisplayStyle.None : DisplayStyle.Flex;
            }
        }

        static string AuthHeading(bool register) => register ? "Create your account" : "Welcome back";

        static Button Quiet(Button button)
        {
            // Strips the action and primary styles and adds the link look, so a button keeps its
            // behaviour but reads as a link.
            button.RemoveFromClassList("setting-action");
            button.RemoveFromClassList("menu-button--primary");
            button.AddToClassList("menu-button--quiet");
            button.AddToClassList("account-link");
            return button;
        }

        static void RemoveIfEmpty(VisualElement element)
        {
            // Null and non-empty elements are both left in place.
            if (element != null && element.childCount == 0)
            {
                element.RemoveFromHierarchy();
            }
        }

        /// <summary>
        /// The GameLicense.Version last drawn. Update redraws the license whenever the current
        /// version differs.
        /// </summary>
        int _licenseShown = -1;
        bool _registerMode;
        readonly AccountDevices _devices;
        /// <summary>
        /// The signed-out view's children other than its heading, captured by BuildCodeStep.
        /// ShowCodeStep hides them while a code is pending.
        /// </summary>
        readonly List<VisualElement> _formRows = new List<VisualElement>();

        /// <summary>These elements exist only from this pass on; null until it has run.</summary>
        VisualElement _authTabs;
        Button _tabSignIn;
        Button _tabCreate;

        public AccountScreen(PauseMenuContext menu) : base(menu)
        {
            // The device list shares the menu context and is built later, in Bind, once the
            // signed-in container is known.
            _devices = new AccountDevices(menu);
        }

        /// <summary>
        /// Only Open sets the display to Flex, and Hide and the layout default hide it.
        /// </summary>
        public bool IsShowing => _accountSection != null && _accountSection.style.display == DisplayStyle.Flex;
        public int Slot => _accountSlot;
        public Action ReturnTo => _accountBack;
        /// <summary>
        /// Null when the app or its settings are missing. Otherwise whatever PlayerAt returns for
        /// the current slot.
        /// </summary>
        public PlayerProfile Player =>
            App != null && App.Settings != null ? App.Settings.PlayerAt(_accountSlot) : null;
        /// <summary>
        /// Null with no cloud, and otherwise whatever seat the cloud has for the current player, so
        /// a signed-out player gives null.
        /// </summary>
        public CloudSeat Seat => Cloud?.SeatFor(Player);
        public string NoteText => _accountNote?.text;

        public void Hide()
        {
            if (_accountSection != null) _accountSection.style.display = DisplayStyle.None;
        }

        public void Bind(VisualElement root)
        {
            _accountSection = root.Q<VisualElement>("menu-account-section");
            var accountButton = root.Q<Button>("menu-account");
            // Without the section in the layout the account button is hidden and nothing else is
            // bound, so every later method meets null fields and returns early.
            if (_accountSection == null)
            {
                SetVisible(accountButton, false);
                return;
            }

            // Hidden until Open shows it.
            _accountSection.style.display = DisplayStyle.None;
            _accountSignedOut = root.Q<VisualElement>("account-signed-out");
            _accountSignedIn = root.Q<VisualElement>("account-signed-in");
            _accountWho = root.Q<Label>("account-who");
            _accountPlan = root.Q<Label>("account-plan");
            _accountNote = root.Q<Label>("account-note");
            _accountMonitor = root.Q<Label>("account-monitor");
            _accountMonitorSteps = root.Q<Label>("account-monitor-steps");
            _accountEmail = root.Q<TextField>("account-email");
            _accountPassword = root.Q<TextField>("account-password");
            HoldKeysWhileTyping(_accountEmail);
            HoldKeysWhileTyping(_accountPassword);

            _accountConnect = new Button(() =>
            {
                // Changing servers mid-request would leave the request's answer with no server to
                // belong to, so the switch is refused.
                if (Menu.SignIn.Busy)
                {
                    SetNote("Wait for the current sign-in request to finish.");
                    return;
                }
                // One button: offline is a value of the same setting, not a second
                // control.
                string url = IsOnline ? string.Empty : "https://cloud.example";
                var next = App.Settings.Clone();
                next.cloudApiUrl = url;
                // A different server has a different database, so nobody signed
                // into the one before is signed into it.
                if (!string.Equals(next.cloudApiUrl, App.Settings.cloudApiUrl, StringComparison.Ordinal))
                {
                    foreach (var profile in next.players)
                    {
                        if (profile != null)
                        {
                            profile.accountId = null;
                            profile.accountName = null;
                        }
                    }
                }
                // ApplySettings reports whether the settings were saved. If they were not, the
                // change still takes effect and the note says it lasts only this session.
                bool saved = App.ApplySettings(next);
                // The draft is refreshed from the applied settings, so a later save does not write
                // the old server back.
                Menu.Draft = App.Settings.Clone();
                // Site info belongs to the old server, and a pending registration was made with
                // it, so both are dropped.
                _site = null;
                _siteAsked = false;
                DropPending();
                SetNote(url.Length == 0
                    ? (saved ? "The game is offline. It plays without an account and sends nothing to a server."
                        : "The game is offline for this session; the settings could not be saved.")
                    : (saved ? "The game is online. Sign in above."
                        : "The game is online for this session; the settings could not be saved."));
                ShowOnline();
                ShowState();
                // Ask the new server what it sells.
                AskForTheSite();
            }) { name = "account-connect", text = "GO OFFLINE" };
            _accountConnect.AddToClassList("menu-button");
            _accountConnect.AddToClassList("menu-button--quiet");
            ShowOnline();

            // The license line and its buttons go under the plan line.
            var body = _accountSection.Q<ScrollView>() ?? (VisualElement)_accountSection;
            // The index just after the plan line, or 0 when the plan is not a direct child.
            // ArrangeCards later moves both license elements into the profile card in any case.
            int afterPlan = _accountPlan != null && body.IndexOf(_accountPlan) >= 0
                ? body.IndexOf(_accountPlan) + 1
                : 0;
            _accountLicense = new Label { name = "account-license" };
            _accountLicense.AddToClassList("setting-note");

            _accountBuy = new Button(OpenBuyPage) { name = "account-buy", text = "BUY HOME NINE" };
            _accountBuy.AddToClassList("menu-button");
            _accountBuy.AddToClassList("menu-button--primary");
            _accountBuy.AddToClassList("setting-action");
            _accountCheck = new Button(CheckLicense) { name = "account-check-license", text = "CHECK AGAIN" };
            _accountCheck.AddToClassList("menu-button");
            _accountCheck.AddToClassList("menu-button--quiet");
            _accountCheck.AddToClassList("setting-action");
            _accountLicenseActions = new VisualElement { name = "account-license-actions" };
            _accountLicenseActions.AddToClassList("setting-actions");
            _accountLicenseActions.Add(_accountBuy);
            _accountLicenseActions.Add(_accountCheck);
            body.Insert(afterPlan, _accountLicense);
            body.Insert(afterPlan + 1, _accountLicenseActions);
            // The build order matters. BuildVerifyLine and BuildKeepAndSync insert at fixed
            // indexes in the signed-in container, and ArrangeSignedIn relies on where the verify
            // line ends up.
            BuildVerifyLine();
            BuildForgotPassword();
            BuildKeepAndSync();
            if (_accountSignedIn != null)
            {
                _devices.Build(_accountSignedIn);
            }

            Bind(accountButton, OpenFromMenu);
            Bind(root, "account-back", Back);
            Bind(root, "account-save", SaveAccountSettings);
            // The button reads _registerMode when pressed, so in the CREATE ACCOUNT tab the same
            // button registers.
            Bind(root, "account-signin", () => StartSignIn(_registerMode));
            Bind(root, "account-register", () => StartSignIn(true));
            Bind(root, "account-signout", StartSignOut);
            Bind(root, "account-courses", LoadCloudCourses);
            Bind(root, "account-monitor-prev", () => StepMonitor(-1));
            Bind(root, "account-monitor-next", () => StepMonitor(1));

            // ArrangeCards must run before BuildCodeStep, so the code step captures the form's
            // final rows and heading. ArrangeAuth must run after it, so that it moves those rows,
            // and the code step with them, into the tabbed form.
            ArrangeCards();
            BuildCodeStep();
            ArrangeAuth();
        }

        /// <summary>
        /// The code step shown after an account is requested, in place of the sign-in form,
        /// and the list of the form's rows it hides.
        /// </summary>
        void BuildCodeStep()
        {
            if (_accountSignedOut == null) return;
            // Any code step from an earlier call is removed first, so a rebuild never shows two.
            _accountSignedOut.Q("account-code-step")?.RemoveFromHierarchy();
            _codeNote = new Label { name = "account-code-note" };
            _codeNote.AddToClassList("setting-note");

            var codeRow = new VisualElement();
            codeRow.AddToClassList("setting-row");
            codeRow.AddToClassList("setting-row--stacked");
            var codeLabel = new Label("CODE");
            codeLabel.AddToClassList("setting-label");
            _accountCode = new TextField { name = "account-code", maxLength = 12 };
            _accountCode.AddToClassList("setting-field");
            // Game keys are held while the code is typed, like the email and password fields.
            HoldKeysWhileTyping(_accountCode);
            codeRow.Add(codeLabel);
            codeRow.Add(_accountCode);

            var confirm = new Button(StartConfirm) { name = "account-code-confirm", text = "CONFIRM" };
            confirm.AddToClassList("menu-button");
            confirm.AddToClassList("menu-button--primary");
            confirm.AddToClassList("setting-action");
            confirm.AddToClassList("account-signin-button");
            var submit = new VisualElement();
            submit.AddToClassList("setting-actions");
            submit.Add(confirm);

            var resend = new Button(StartResendCode) { name = "account-code-resend", text = "SEND A NEW CODE" };
            resend.AddToClassList("menu-button");
            var back = new Button(UseAnotherAddress) { name = "account-code-back", text = "USE ANOTHER ADDRESS" };
            back.AddToClassList("menu-button");
            var links = new VisualElement { name = "account-code-links" };
            links.AddToClassList("account-links");
            links.Add(Quiet(resend));
            links.Add(Quiet(back));

            // The list is rebuilt from scratch. The first card-title label becomes the heading,
            // and every other child counts as a form row. The code step is added after the loop,
            // so it is never in the list.
            _formRows.Clear();
            _signInTitle = null;
            foreach (var child in _accountSignedOut.Children())
            {
                if (_signInTitle == null && child is Label title
                    && title.ClassListContains("setting-card__title"))
                {
                    _signInTitle = title;
                    continue;
                }
                _formRows.Add(child);
            }

            _codeStep = new VisualElement { name = "account-code-step" };
            _codeStep.Add(_codeNote);
            _codeStep.Add(codeRow);
            _codeStep.Add(submit);
            _codeStep.Add(links);
            // Hidden until ShowCodeStep turns it on for a pending registration.
            _codeStep.style.display = DisplayStyle.None;
            _accountSignedOut.Add(_codeStep);
            MenuCards.Dress(_codeStep);
        }

        /// <summary>
        /// A line for an unconfirmed address at the top of the signed-in view, with a resend
        /// button beside it.
        /// </summary>
        void BuildVerifyLine()
        {
            if (_accountSignedIn == null) return;

            _accountVerifyNote = new Label { name = "account-verify-note" };
            _accountVerifyNote.AddToClassList("setting-note");

            var resend = new Button(StartResendVerification) { name = "account-verify-send", text = "SEND IT AGAIN" };
            resend.AddToClassList("menu-button");
            resend.AddToClassList("setting-action");
            var row = new VisualElement();
            row.AddToClassList("setting-actions");
            row.Add(resend);

            _accountVerify = new VisualElement { name = "account-verify" };
            _accountVerify.Add(_accountVerifyNote);
            _accountVerify.Add(row);
            _accountVerify.style.display = DisplayStyle.None;
            // Hidden at the top of the signed-in view. ShowState shows it only when the
            // confirmation text is non-empty.
            _accountSignedIn.Insert(0, _accountVerify);
        }

        /// <summary>
        /// "FORGOT PASSWORD?" sits under the form in the sign-in screen.
        /// </summary>
        void BuildForgotPassword()
        {
            if (_accountSignedOut == null) return;

            var forgot = new Button(StartForgotPassword) { name = "account-forgot", text = "FORGOT PASSWORD?" };
            forgot.AddToClassList("menu-button");
            forgot.AddToClassList("menu-button--quiet");
            forgot.AddToClassList("setting-action");
            var row = new VisualElement();
            row.AddToClassList("setting-actions");
            row.Add(forgot);
            // Appended last. ArrangeSignIn later moves this button into the sign-in links and
            // removes the emptied row.
            _accountSignedOut.Add(row);
        }

        /// <summary>
        /// The sync button, the switch on whether to stay signed in between uses of the
        /// game, and the controls for moving the account to another player.
        /// </summary>
        void BuildKeepAndSync()
        {
            if (_accountSignedOut != null)
            {
                _accountKeep = new Button(() =>
                {
                    // Only the static preference flips here. It takes effect when the next sign-in
                    // or code confirmation begins.
                    s_keepSignedIn = !s_keepSignedIn;
                    ShowState();
                })
                { name = "account-keep" };
                _accountKeep.AddToClassList("menu-button");
                _accountKeep.AddToClassList("menu-button--quiet");
                _accountKeep.AddToClassList("setting-action");
                _accountKeepRow = new VisualElement();
                _accountKeepRow.AddToClassList("setting-actions");
                _accountKeepRow.Add(_accountKeep);

                var signInButton = _accountSignedOut.Q<Button>("account-signin");
                var anchor = signInButton?.parent;
                // The keep row goes directly before the sign-in button's row, or at the end when
                // that row is not found.
                int at = anchor != null ? _accountSignedOut.IndexOf(anchor) : -1;
                if (at >= 0)
                {
                    _accountSignedOut.Insert(at, _accountKeepRow);
                }
                else
                {
                    _accountSignedOut.Add(_accountKeepRow);
                }
            }

            if (_accountSignedIn != null)
            {
                _accountSync = new Button(SyncNow) { name = "account-sync", text = "SYNC MY STATS" };
                _accountSync.AddToClassList("menu-button");
                _accountSync.AddToClassList("setting-action");
                _accountStay = new Button(ToggleStaySignedIn) { name = "account-stay" };
                _accountStay.AddToClassList("menu-button");
                _accountStay.AddToClassList("menu-button--quiet");
                _accountStay.AddToClassList("setting-action");
                var stayRow = new VisualElement();
                stayRow.AddToClassList("setting-actions");
                stayRow.Add(_accountSync);
                stayRow.Add(_accountStay);
                // Inserted at indexes 0, 1 and 2 ahead of the verify line. ArrangeSignedIn later
                // moves the buttons out and removes the emptied rows.
                _accountSignedIn.Insert(0, stayRow);

                _accountMove = new Button(ShowMoveChoices) { name = "account-move", text = "MOVE TO ANOTHER PLAYER" };
                _accountMove.AddToClassList("menu-button");
                _accountMove.AddToClassList("menu-button--quiet");
                _accountMove.AddToClassList("setting-action");
                var moveRow = new VisualElement();
                moveRow.AddToClassList("setting-actions");
                moveRow.Add(_accountMove);
                _accountSignedIn.Insert(1, moveRow);

                _accountMoveChoices = new VisualElement { name = "account-move-choices" };
                _accountMoveChoices.AddToClassList("setting-actions");
                _accountMoveChoices.style.flexWrap = Wrap.Wrap;
                _accountMoveChoices.style.display = DisplayStyle.None;
                _accountSignedIn.Insert(2, _accountMoveChoices);
            }
        }

        /// <summary>The players a whole account can be handed to: every person but its own.</summary>
        List<int> OtherPeople()
        {
            var others = new List<int>();
            var players = App != null && App.Settings != null ? App.Settings.players : null;
            if (players == null) return others;
            for (int i = 0; i < players.Count; i++)
            {
                // The player's own slot, empty slots and computer players are skipped. For players
                // [person, computer, person] shown from slot 0 the result is [2].
                if (i != _accountSlot && players[i] != null && !players[i].IsComputer)
                {
                    others.Add(i);
                }
            }
            return others;
        }

        /// <summary>Every other person to hand the account to, and a way back out.</summary>
        void ShowMoveChoices()
        {
            // The choices are not rebuilt while a move is still waiting for the server.
            if (_accountMoveChoices == null || _moving) return;
            _accountMoveChoices.Clear();
            foreach (var to in OtherPeople())
            {
                // Each foreach iteration has its own variable, so each button moves the account to
                // its own player. Index 2 is labelled PLAYER 3.
                var target = new Button(() => MoveTo(to))
                {
                    text = "PLAYER " + (to + 1) + " · " + (App.Settings.players[to].name ?? string.Empty).ToUpperInvariant(),
                };
                target.AddToClassList("menu-button");
                target.AddToClassList("setting-action");
                _accountMoveChoices.Add(target);
            }
            var keep = new Button(HideMoveChoices) { text = "KEEP IT HERE" };
            keep.AddToClassList("menu-button");
            keep.AddToClassList("menu-button--quiet");
            keep.AddToClassList("setting-action");
            _accountMoveChoices.Add(keep);
            _accountMoveChoices.style.display = DisplayStyle.Flex;

            var who = Player;
            SetNote("Who does this account belong to? "
                + (who != null ? who.name + "'s" : "This player's")
                + " stats come off it, and theirs go on.");
        }

        void HideMoveChoices()
        {
            if (_accountMoveChoices != null) _accountMoveChoices.style.display = DisplayStyle.None;
        }

        /// <summary>
        /// Hands this account to another player and takes it away from this one, then
        /// follows it to that player if the move went through.
        /// </summary>
        async void MoveTo(int to)
        {
            var seat = Seat;
            // Refuses when there is no app, no signed-in seat, or a move already running.
            if (App == null || seat == null || _moving) return;
            // Set before the await, so a second press during the move returns at the guard above.
            _moving = true;
            HideMoveChoices();
            _accountMove?.SetEnabled(false);
            string who = App.Settings.PlayerAt(to).name;
            SetNote("Moving your account to " + who + "...");

            // Id and name are captured before the await, because the seat can change while the
            // move runs.
            string accountId = seat.AccountId;
            string accountName = seat.DisplayName;
            // The callback handed to the move links the target slot to the captured account id and
            // name.
            string said = await App.MoveAccountAsync(seat, _accountSlot, to,
                delegate { return Menu.SignIn.LinkSlot(to, accountId, accountName); });

            _moving = false;
            _accountMove?.SetEnabled(true);
            // The screen follows the account only if the target slot now carries the same account
            // id. Otherwise it stays on the original slot.
            if (App.Settings.players.Count > to
                && AccountText.SameAccount(App.Settings.players[to].accountId, accountId))
            {
                _accountSlot = to;
            }
            // The note is written only if the screen is still open when the move finishes.
            if (IsShowing)
            {
                ShowState();
                SetNote(said);
            }
        }

        async void SyncNow()
        {
            // Does nothing while an earlier sync is still running.
            if (App == null || _syncing != null && !_syncing.IsCompleted) return;
            SetNote("Syncing your stats...");
            _accountSync?.SetEnabled(false);
            _syncing = App.SyncPlayersNowAsync();
            string returned = await _syncing;
            _accountSync?.SetEnabled(true);
            // The returned text becomes the note only if the screen is still open.
            if (IsShowing) SetNote(returned);
        }

        void ToggleStaySignedIn()
        {
            var seat = Seat;
            // Only offered where the cloud can remember sessions, and only for a signed-in seat.
            if (Cloud == null || seat == null || !Cloud.CanRemember) return;
            bool remember = !seat.Session.Remembered;
            Cloud.Remember(seat, remember);
            SetNote(remember
                ? seat.DisplayName + " stays signed in on this computer, even after the game quits."
                : seat.DisplayName + " will be signed out when the game quits.");
            ShowState();
        }

        public void OpenFromMenu()
        {
            if (!Menu.IsOpen) Menu.SetOpen(true);
            // With several players saved, the player whose account it is is picked first.
            if (Menu.SavedPlayerCount > 1 && Menu.Players.Exists)
            {
                Menu.Players.Show();
                return;
            }
            Open(0, null);
        }

        public void Open(int slot, Action back, string reason = null)
        {
            // Does nothing until Bind has found the section and the app has settings.
            if (!Menu.Bound || App == null || App.Settings == null || _accountSection == null)
            {
                return;
            }

            // The draft is re-cloned and sanitized before its player count is used for the clamp.
            Menu.Draft = App.Settings.Clone();
            Menu.ShowMain();
            _accountBack = back;
            _reason = reason;
            ShowOnline();
            Menu.Draft.Sanitize();
            // Clamped to the saved players. Slot 5 with 3 players gives 2, and with no players
            // Max(0, -1) gives 0.
            _accountSlot = Mathf.Clamp(slot, 0, Mathf.Max(0, Menu.Draft.players.Count - 1));
            // An unknown monitor id falls back to index 0.
            _monitorChoice = IndexOfMonitor(Menu.Draft.launchMonitorId);
            // The note shows the offline hint, "Signing in..." when this slot has a sign-in in
            // flight, or nothing.
            SetNote(Cloud == null || !Cloud.Configured
                ? ConnectNote
                : Menu.SignIn.SigningIn && Menu.SignIn.SigningInSlot == _accountSlot
                    ? "Signing in..."
                    : string.Empty);
            ShowState();
            LoadDevices();
            AskForTheSite();
            // Hides the main menu, settings and player list so only this section is on screen.
            Menu.Main.style.display = DisplayStyle.None;
            Menu.Settings.Hide();
            Menu.Players.Hide();
            _accountSection.style.display = DisplayStyle.Flex;
        }

        /// <summary>The reason can be reworded while the screen is open.</summary>
        public void SetReason(string reason)
        {
            _reason = reason;
            ShowState();
        }

        public void Back()
        {
            // The callback is read and cleared before it runs, so a second Back goes to the main
            // menu instead of repeating it.
            var back = _accountBack;
            _accountBack = null;
            _reason = null;
            DropPending();
            if (back != null) back();
            else Menu.ShowMain();
        }

        public void ShowState()
        {
            if (_accountSection == null) return;
            var profile = Player;
            var seat = Seat;
            bool signedIn = seat != null;
            bool online = Cloud != null && Cloud.Configured;
            int saved = Menu.SavedPlayerCount;

            SetVisible(_accountSignedOut, !signedIn);
            SetVisible(_accountSignedIn, signedIn);
            // The signed-out form is disabled rather than hidden when offline, so the GO ONLINE
            // hint still makes sense.
            _accountSignedOut?.SetEnabled(online);

            var title = _accountSection.Q<Label>(className: "menu-section-title");
            if (title != null)
            {
                // With a reason and no seat the title is SIGN IN. Otherwise it names the slot
                // among the saved players.
                title.text = !signedIn && _reason != null
                    ? "SIGN IN"
                    : AccountText.Title(_accountSlot, saved);
            }

            if (_accountWho != null)
            {
                _accountWho.text = signedIn
                    ? seat.DisplayName
                    : (online ? "Not signed in" : "Not signed in · Offline");
            }

            // The plan, the handicap and the developer flag come from the account.
            if (_accountPlan != null)
            {
                if (!signedIn)
                {
                    // Signed out with a reason, the line explains what signing in leads to.
                    // Otherwise the signed-out note appears only when online, and is empty
                    // offline.
                    _accountPlan.text = _reason != null
                        ? "Sign in to continue to " + _reason + ". The range is open without an account."
                        : (online ? AccountText.SignedOutNote(profile, _accountSlot, saved) : string.Empty);
                }
                else
                {
                    var account = seat.Account;
                    string plan = AccountText.PlanLine(account.tier);
                    if (account.handicapIndex.HasValue)
                    {
                        plan += "   ·   Handicap " + HandicapIndex.Format(account.handicapIndex);
                    }
                    if (account.isDeveloper)
                    {
                        // Say exactly what the developer flag obeys: mock shots are
                        // switched off while a player who is not a developer is signed in.
                        plan += Cloud.MayEnterShotsByHand
                            ? "   ·   Developer: mock and hand-entered shots are on"
                            : "   ·   Developer: mock shots stay off while a player who is not a developer is signed in";
                    }
                    _accountPlan.text = plan;
                }
                // Hidden whenever it ended up empty, for example offline with no reason.
                SetVisible(_accountPlan, !string.IsNullOrEmpty(_accountPlan.text));
            }

            // The unconfirmed-email line appears only once site info has loaded, so it is never
            // shown to a server that did not answer.
            string verification = signedIn && _site != null
                ? AccountText.EmailNotConfirmed(seat.Account) : string.Empty;
            if (_accountVerifyNote != null)
            {
                _accountVerifyNote.text = verification;
            }
            SetVisible(_accountVerify, verification.Length > 0);

            ShowLicense();
            bool canRemember = online && Cloud.CanRemember;
            // Staying signed in is only offered where the cloud can remember a session.
            SetVisible(_accountKeepRow, canRemember);
            SetVisible(_accountStay, signedIn && canRemember);
            // A pending code is dropped when a seat appears, the cloud goes offline, or the screen
            // has moved to another slot.
            if (_pending != null && (signedIn || !online || _pending.Slot != _accountSlot))
            {
                DropPending();
            }
            ShowCodeStep(_pending != null, canRemember);
            // Sync shows only for a seat whose plan allows profile sync.
            SetVisible(_accountSync, signedIn && seat.Allows(PlanFeature.ProfileSync));
            // Moving needs another person to move the account to.
            SetVisible(_accountMove, signedIn && OtherPeople().Count > 0);
            if (!signedIn) HideMoveChoices();
            if (!signedIn) _devices.Clear();
            ShowMonitorChoice();
            // Runs last, because it reads the visibility set above.
            ShowCards(seat, GameLicense.Access.Kind);
        }

        void ShowLicense()
        {
            if (_accountLicense == null) return;
            _licenseShown = GameLicense.Version;

            var access = GameLicense.Access;
            // In the Editor with the license unlocked but access not open, an explanation replaces
            // the usual license text.
            _accountLicense.text = GameLicense.EditorUnlocked && !access.Open
                ? "In the Editor everything is open. Tools > LannoRex > License > Lock Like a Release shows what a player sees."
                : AccountText.License(access, DateTime.UtcNow);
            SetVisible(_accountLicense, _accountLicense.text.Length > 0);

            bool online = Cloud != null && Cloud.Configured;
            if (_accountBuy != null)
            {
                // With a computer limit in force the button manages computers. Otherwise its text
                // comes from the site info, which may still be null.
                _accountBuy.text = Limited(access) ? "MANAGE COMPUTERS" : AccountText.BuyButton(_site);
                // Hidden once the game is owned.
                SetVisible(_accountBuy, access.Kind != LicenseKind.Owned);
            }
            if (_accountCheck != null)
            {
                // Checking needs the cloud, plus either a license held on this computer or at
                // least one signed-in seat.
                SetVisible(_accountCheck,
                    online && (access.HoldsAny || Cloud.SignedInSeats.Count > 0));
                _accountCheck.SetEnabled(_checking == null || _checking.IsCompleted);
            }
        }

        void OpenBuyPage()
        {
            // With a computer limit and a page for it, that page opens instead of the pricing
            // page.
            if (Limited(GameLicense.Access) && GameLicense.ComputersUrl != null)
            {
                Application.OpenURL(GameLicense.ComputersUrl);
                SetNote("Your account page is open in your browser. Remove a computer there, or add this one, then press CHECK AGAIN.");
                return;
            }
            Application.OpenURL(AccountText.BuyAt(_site));
            SetNote("The pricing page is open in your browser. Once you've bought Home Nine, come back and press CHECK AGAIN.");
        }

        /// <summary>
        /// A license that is not open while the server has set a limit on the computers it
        /// covers.
        /// </summary>
        static bool Limited(LicenseAccess access) => access != null
            && !access.Open && GameLicense.ComputerLimit != null;

        void CheckLicense()
        {
            // Silently does nothing offline.
            if (Cloud == null || !Cloud.Configured) return;
            SetNote("Checking your license…");
            // Update reports the outcome once this task completes.
            _checking = GameLicense.RefreshAsync(Cloud);
            ShowLicense();
        }

        /// <summary>Every machine enrolled on the signed-in account, in a card on its own.</summary>
        public void LoadDevices()
        {
            _devices.Load();
        }

        public void SetNote(string text)
        {
            // A null text clears the note instead of leaving the old one.
            if (_accountNote != null) _accountNote.text = text ?? string.Empty;
        }

        public void FocusEmail()
        {
            // While a code is pending, focus goes to the code field rather than the hidden email
            // field.
            if (_pending != null && _accountCode != null)
            {
                _accountCode.Focus();
                return;
            }
            _accountEmail?.Focus();
        }

        public void FocusServer() => _accountConnect?.Focus();

        /// <summary>
        /// Reads the saved server address, not whether the cloud client is configured, so it
        /// changes as soon as the connect button applies settings.
        /// </summary>
        bool IsOnline => !string.IsNullOrEmpty(App?.Settings?.cloudApiUrl);

        void ShowOnline()
        {
            if (_accountConnect != null)
            {
                _accountConnect.text = IsOnline ? "GO OFFLINE" : "GO ONLINE";
            }
        }

        public void ClearPassword()
        {
            if (_accountPassword != null) _accountPassword.value = string.Empty;
        }

        public void Update()
        {
            // The sign-in helper is advanced first, so the states below see its latest results.
            Menu.SignIn.Update();
            if (_checking != null && _checking.IsCompleted)
            {
                _checking = null;
                if (IsShowing)
                {
                    SetNote(AccountText.LicenseChecked(GameLicense.Access, GameLicense.LastProblem,
                        GameLicense.LastProblemOffline, DateTime.UtcNow));
                }
            }
            // Redraws the license whenever another part of the game has changed it.
            if (IsShowing && _licenseShown != GameLicense.Version)
            {
                ShowLicense();
            }
            if (_loadingCourses != null && _loadingCourses.IsCompleted)
            {
                var task = _loadingCourses;
                _loadingCourses = null;
                // Three outcomes: the course list on success, the server's message on a failed
                // answer, or a fixed line when the task faulted or was cancelled.
                SetNote(task.Status == TaskStatus.RanToCompletion && task.Result.Ok
                    ? AccountText.CloudCourses(task.Result.Value)
                    : task.Status == TaskStatus.RanToCompletion ? task.Result.Result.Message
                    : "Your courses could not be fetched.");
            }
            if (_loadingSite != null && _loadingSite.IsCompleted)
            {
                var task = _loadingSite;
                _loadingSite = null;
                // A failed or faulted fetch leaves _site null and resets _siteAsked, so the next
                // AskForTheSite tries again.
                _site = task.Status == TaskStatus.RanToCompletion && task.Result.Ok
                    ? task.Result.Value : null;
                _siteAsked = _site != null;
                ShowState();
            }
            if (_mailing != null && _mailing.IsCompleted)
            {
                var task = _mailing;
                _mailing = null;
                // A faulted task is treated as an unreachable server.
                var result = task.Status == TaskStatus.RanToCompletion
                    ? task.Result : CloudResult.Failed(CloudResponse.Unreachable());
                SetNote(result.Ok ? _mailingSaid : result.Message);
                _mailingSaid = null;
            }
            if (_registering != null && _registering.IsCompleted)
            {
                FinishRegistering();
            }
            _devices.Update();

            // Runs last, after every other task has been handled.
            Menu.SignIn.CatchUpSeats();
        }

        void ShowMonitorChoice()
        {
            if (_accountMonitor == null) return;
            // Clamped so a stale index cannot read past the list.
            var model = LaunchMonitors.All[Mathf.Clamp(_monitorChoice, 0, LaunchMonitors.All.Count - 1)];
            _accountMonitor.text = model.FullName.ToUpperInvariant();

            if (_accountMonitorSteps != null)
            {
                // The model's own steps, else the general ones. The steps label is hidden when
                // neither exists.
                string steps = MonitorSetup.StepsFor(model.Id) ?? MonitorSetup.General(model.Id);
                _accountMonitorSteps.text = steps ?? string.Empty;
                _accountMonitorSteps.style.display = string.IsNullOrEmpty(steps) ? DisplayStyle.None : DisplayStyle.Flex;
            }
        }

        void StepMonitor(int by)
        {
            int count = LaunchMonitors.All.Count;
            // C# % keeps the sign, so 4 is added before the second modulo. With 4 monitors, index
            // 0 stepped by -1 gives (-1 % 4 + 4) % 4 = 3.
            _monitorChoice = ((_monitorChoice + by) % count + count) % count;
            ShowMonitorChoice();
        }

        static int IndexOfMonitor(string id)
        {
            for (int i = 0; i < LaunchMonitors.All.Count; i++)
            {
                if (LaunchMonitors.All[i].Id == id) return i;
            }
            // An unknown or null id falls back to the first monitor.
            return 0;
        }

        void SaveAccountSettings()
        {
            if (App == null || App.Settings == null) return;
            string monitorId = LaunchMonitors.All[Mathf.Clamp(_monitorChoice, 0, LaunchMonitors.All.Count - 1)].Id;

            // Only the launch monitor changes; the rest of the settings are kept.
            var settings = App.Settings.Clone();
            settings.launchMonitorId = monitorId;
            App.ApplySettings(settings);
            Menu.Draft = App.Settings.Clone();

            var seat = Seat;
            if (seat != null)
            {
                // The profile sync is started without being awaited. The note below does not wait
                // for it.
                Cloud.SyncProfileAsync(seat, Player, monitorId);
            }
            SetNote("Your changes are saved. Rounds will say they were measured on "
                + LaunchMonitors.FindOrUnknown(monitorId).FullName + ".");
        }

        void StartSignIn(bool register)
        {
            // Checked in order: offline, a sign-in already running anywhere, this player already
            // signed in, then empty fields.
            if (Cloud == null || !Cloud.Configured)
            {
                SetNote(ConnectNote);
                return;
            }
            var signIn = Menu.SignIn;
            if (signIn.SigningIn)
            {
                SetNote(signIn.SigningInSlot == _accountSlot
                    ? "Still signing in..."
                    : AccountText.StillSigningIn(signIn.SigningInSlot));
                return;
            }
            if (Seat != null)
            {
                SetNote("This player is signed in already. Sign out first to use another account.");
                return;
            }

            string email = _accountEmail != null ? _accountEmail.value : string.Empty;
            string password = _accountPassword != null ? _accountPassword.value : string.Empty;
            if (string.IsNullOrWhiteSpace(email) || string.IsNullOrWhiteSpace(password))
            {
                SetNote("Fill in the email address and the password.");
                return;
            }

            if (register)
            {
                var profile = Player;
                string monitor = LaunchMonitors.All[Mathf.Clamp(_monitorChoice, 0, LaunchMonitors.All.Count - 1)].Id;
                // Registering captures the slot, the player's name and the current monitor, so the
                // code step can finish even if the form changes.
                Register(
                    new PendingAccount(_accountSlot, email, password, profile != null ? profile.name : string.Empty, monitor),
                    "Creating the account...");
                return;
            }

            SetNote("Signing in...");
            // Remembering the session is requested only when the preference is on and the cloud
            // can remember.
            signIn.Begin(_accountSlot,
                Cloud.SignInSeatAsync(email, password, CancellationToken.None,
                    s_keepSignedIn && Cloud.CanRemember));
        }

        void Register(PendingAccount account, string saying)
        {
            // One registration at a time. A second press waits for the first answer.
            if (_registering != null)
            {
                SetNote("Wait for the cloud to answer.");
                return;
            }
            SetNote(saying);
            _registeringFor = account;
            _registering = Cloud.StartRegistrationAsync(
                account.Email, account.Password, account.DisplayName, account.MonitorId);
        }

        /// <summary>Someone may have moved on while the code was being sent.</summary>
        void FinishRegistering()
        {
            var task = _registering;
            var account = _registeringFor;
            _registering = null;
            _registeringFor = null;
            // The answer is discarded if the screen has closed, the slot has changed, or the
            // player has signed in since.
            if (account == null || !IsShowing || account.Slot != _accountSlot || Seat != null) return;

            // A faulted task is turned into an unreachable failure, so the message path below
            // handles it.
            var result = task.Status == TaskStatus.RanToCompletion
                ? task.Result : CloudValue<RegisterPending>.Failed(CloudResult.Failed(CloudResponse.Unreachable()));
            if (!result.Ok)
            {
                SetNote(result.Result.Message);
                return;
            }

            // A pending account that already existed means this was a resend, which only changes
            // the note.
            bool resent = _pending != null;
            account.Message = result.Value.message;
            _pending = account;
            if (_accountCode != null) _accountCode.value = string.Empty;
            SetNote(resent ? "We sent a new code to " + result.Value.email + "." : string.Empty);
            ShowState();
            _accountCode?.Focus();
        }

        void StartConfirm()
        {
            var pending = _pending;
            if (Cloud == null || !Cloud.Configured || pending == null) return;
            var signIn = Menu.SignIn;
            if (signIn.SigningIn)
            {
                SetNote(signIn.SigningInSlot == _accountSlot
                    ? "Still signing in..."
                    : AccountText.StillSigningIn(signIn.SigningInSlot));
                return;
            }
            string code = _accountCode != null ? _accountCode.value : string.Empty;
            if (string.IsNullOrWhiteSpace(code))
            {
                SetNote("Type the 6-digit code from the email.");
                return;
            }
            SetNote("Checking the code...");
            // The confirmation uses the slot stored with the pending account, not the slot
            // currently shown.
            signIn.Begin(pending.Slot,
                Cloud.ConfirmRegistrationSeatAsync(pending.Email, code.Trim(), CancellationToken.None,
                    s_keepSignedIn && Cloud.CanRemember));
        }

        void StartResendCode()
        {
            if (Cloud == null || !Cloud.Configured || _pending == null) return;
            // A new code is refused while this slot's code is still being checked.
            if (Menu.SignIn.SigningIn && Menu.SignIn.SigningInSlot == _accountSlot)
            {
                SetNote("Still checking the code...");
                return;
            }
            // Resending repeats the registration with the stored details. FinishRegistering then
            // finds _pending set and reports a new code.
            Register(_pending, "Sending a new code...");
        }

        void UseAnotherAddress()
        {
            DropPending();
            SetNote(string.Empty);
            ShowState();
            _accountEmail?.Focus();
        }

        void DropPending()
        {
            _pending = null;
            // Clearing the task abandons an answer still in flight, because Update only finishes
            // the task stored here.
            _registering = null;
            _registeringFor = null;
            if (_accountCode != null) _accountCode.value = string.Empty;
        }

        void ShowCodeStep(bool on, bool canKeep)
        {
            if (_codeStep == null) return;
            foreach (var row in _formRows)
            {
                // Form rows hide while the code step shows. The keep row also stays hidden when
                // the cloud cannot remember sessions.
                SetVisible(row, !on && (row != _accountKeepRow || canKeep));
            }
            SetVisible(_codeStep, on);
            SetVisible(_authTabs, !on);
            if (_codeNote != null)
            {
                // When on is true, ShowState has just checked that _pending is non-null.
                _codeNote.text = on ? _pending.Message : string.Empty;
            }
            if (_signInTitle != null)
            {
                _signInTitle.text = on ? "Check your email" : AuthHeading(_registerMode);
            }
        }

        void StartSignOut()
        {
            var seat = Seat;
            if (Cloud == null || seat == null) return;
            SetNote("Signing out...");
            // Any session request waiting on the gate is cancelled before the seat goes away.
            Menu.Gate.Cancel();
            // The slot no longer belongs to the account.
            Menu.SignIn.LinkSlot(_accountSlot, null, null);
            Menu.SignIn.BeginSignOut(_accountSlot, Cloud.SignOutSeatAsync(seat, CancellationToken.None));
            ShowState();
        }

        /// <summary>
        /// Once per session, quietly: what is on sale, where to buy it, and whether an
        /// unconfirmed email is worth mentioning. Nothing on the menu waits for it.
        /// </summary>
        void AskForTheSite()
        {
            // Asked at most once per success. Offline, or with a request already running, nothing
            // happens.
            if (_siteAsked || _loadingSite != null || Cloud == null || !Cloud.Configured) return;
            _siteAsked = true;
            _loadingSite = WithoutSignInAsync(client => client.SiteAsync(), CloudValue<SiteInfo>.Failed(CloudResponse.Unreachable()));
        }

        /// <summary>
        /// Asks the server to send the confirmation link to the signed-in account's
        /// address again.
        /// </summary>
        void StartResendVerification()
        {
            var seat = Seat;
            // Ignored without a signed-in account or while another email request runs.
            if (seat == null || seat.Account == null || _mailing != null) return;
            string email = seat.Account.email;
            SetNote("Asking for the confirmation link...");
            // The success text is prepared now, with the address, because the seat may be gone
            // when Update reports it.
            _mailingSaid = AccountText.VerificationSent(email);
            _mailing = WithoutSignInAsync(client => client.ResendVerificationAsync(email),
                CloudResult.Failed(CloudResponse.Unreachable()));
        }

        /// <summary>
        /// Asks for a password-reset email for the address typed in; no sign-in is needed.
        /// </summary>
        void StartForgotPassword()
        {
            if (Cloud == null || !Cloud.Configured)
            {
                SetNote(ConnectNote);
                return;
            }
            // One email request at a time. A second press is ignored without a note.
            if (_mailing != null) return;
            string email = _accountEmail != null ? _accountEmail.value : string.Empty;
            if (string.IsNullOrWhiteSpace(email))
            {
                SetNote("Fill in the email address, then select FORGOT PASSWORD.");
                return;
            }
            SetNote("Asking for a link...");
            _mailingSaid = AccountText.ResetSent(email);
            _mailing = WithoutSignInAsync(client => client.ForgotPasswordAsync(email),
                CloudResult.Failed(CloudResponse.Unreachable()));
        }

        /// <summary>
        /// Runs one of the anonymous calls -- the account's own connection when this player
        /// is signed in, a fresh one to the configured server otherwise -- and gives back
        /// <paramref name="unreachable"/> where there is nowhere safe to ask.
        /// </summary>
        Task<T> WithoutSignInAsync<T>(Func<CloudApiClient, Task<T>> call, T unreachable)
        {
            var seat = Seat;
            // A signed-in player's own client is used, run on a worker thread.
            if (seat != null) return Task.Run(() => call(seat.Client));

            string server = Cloud != null ? Cloud.ServerUrl : null;
            // An address the transport does not accept gives the supplied failure at once, and no
            // request is made.
            if (!HttpCloudTransport.IsSafeBaseUrl(server)) return Task.FromResult(unreachable);
            string version = Application.version;
            return Task.Run(async () =>
            {
                // The transport lives only for this one call and is disposed once its answer is
                // back.
                using (var transport = new HttpCloudTransport(server, version, null, 134217728L))
                {
                    return await call(CloudApiClient.Anonymous(transport)).ConfigureAwait(false);
                }
            });
        }

        void LoadCloudCourses()
        {
            // The gate is given the fetch, a label naming what needs the session, and the slot.
            Menu.Gate.RequireSession(FetchCloudCourses, "your cloud courses", _accountSlot);
        }

        void FetchCloudCourses()
        {
            var seat = Seat;
            if (Cloud == null || seat == null || _loadingCourses != null) return;
            // Plans without cloud courses get the cloud's explanation instead of a request.
            if (!seat.Allows(PlanFeature.CloudCourses))
            {
                SetNote(Cloud.Explain(PlanFeature.CloudCourses, seat));
                return;
            }
            SetNote("Fetching your courses...");
            _loadingCourses = Cloud.MyCoursesAsync(seat);
        }

        /// <summary>
        /// The game's keys are swallowed while a field is being typed in; see GameInput.
        /// </summary>
        static void HoldKeysWhileTyping(TextField field)
        {
            if (field == null) return;
            // The flag is set on focus and cleared on blur, so game input resumes when the field
            // loses focus.
            field.RegisterCallback<FocusInEvent>(_ => GameInput.TextEntryActive = true);
            field.RegisterCallback<FocusOutEvent>(_ => GameInput.TextEntryActive = false);
        }

        /// <summary>
        /// Static, so the choice carries across screens and player slots for the session. It starts
        /// on.
        /// </summary>
        static bool s_keepSignedIn = true;

        /// <summary>
        /// A user who has asked to register but has not yet confirmed the emailed code.
        /// </summary>
        sealed class PendingAccount
        {
            /// <summary>
            /// Immutable apart from Message, so a resend sends exactly the details of the first
            /// request, password included.
            /// </summary>
            public PendingAccount(int slot, string email, string password,
                string displayName, string monitorId)
            {
                Slot = slot;
                Email = email;
                Password = password;
                DisplayName = displayName;
                MonitorId = monitorId;
            }

            public int Slot { get; }
            public string Email { get; }
            public string Password { get; }
            public string DisplayName { get; }
            public string MonitorId { get; }
            /// <summary>
            /// Empty until FinishRegistering stores the server's message, which the code step then
            /// shows.
            /// </summary>
            public string Message { get; set; } = string.Empty;
        }
    }
}
