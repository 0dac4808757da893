using System;
using System.Threading.Tasks;
using LannoRex.Cloud;
using LannoRex.Core;
using UnityEngine;
using UnityEngine.UIElements;

namespace LannoRex.Game;

/// <summary>
/// The pause menu's profile row and the account button behind it:
/// who is playing and whether an account is held.
/// </summary>
/// <remarks>
/// What is here is the one-line profile, the cloud sign-in bar, and the
/// background reachability check they both wait on.
/// </remarks>
internal sealed class ProfileStrip : MenuPart
{
    /// <summary>
    /// An offline server is pinged again at most every 30 seconds while the menu is open.
    /// </summary>
    private const float PingRetrySeconds = 30f;
    private const float ProfileRefreshSeconds = 0.5f;

    private Task<bool> _ping;
    private CloudService _pingedCloud;
    private Task<SiteInfo> _site;
    private CloudService _siteCloud;
    private float _nextPingAt;
    private float _nextProfileAt;
    private string _profileKey;

    public ProfileStrip(PauseMenuContext menu)
        : base(menu)
    {
    }

    /// <summary>Called while the pause menu is open; throttled.</summary>
    public void Update()
    {
        if (!Menu.IsOpen || Time.unscaledTime < _nextProfileAt)
        {
            return;
        }
        // The row is rebuilt at most twice a second; Refresh itself skips the redraw when nothing
        // in the key changed.
        _nextProfileAt = Time.unscaledTime + ProfileRefreshSeconds;
        Refresh();
    }

    public void Refresh()
    {
        var root = Menu.Main;
        var app = App;
        // Nothing to draw before the menu and settings exist.
        if (root == null || app == null || app.Settings == null)
        {
            return;
        }

        var settings = app.Settings;
        var players = settings.players;
        var cloud = Cloud;
        var signedIn = cloud != null && cloud.IsSignedIn;
        var configured = cloud != null && cloud.Configured;
        var accountName = signedIn && cloud.Account != null ? cloud.Account.displayName : null;
        var multiple = players.Count > 1;

        // Which players hold an account, and how many of them do.
        var seatHeld = new bool[players.Count];
        var cloudSignedInCount = 0;
        for (var p = 0; p < players.Count; p++)
        {
            seatHeld[p] = cloud != null && cloud.SeatFor(players[p]) != null;
            if (seatHeld[p])
            {
                cloudSignedInCount++;
            }
        }

        // The license words join the key, so a change in them redraws the row.
        var profileKey = new System.Text.StringBuilder();
        for (var p = 0; p < players.Count; p++)
        {
            var profile = players[p];
            profileKey.Append(profile.name).Append('|').Append(profile.handedness)
                .Append('|').Append(profile.tees).Append('|').Append(seatHeld[p])
                .Append('|').Append(profile.IsComputer).Append(';');
        }
        var entitlement = GameLicense.Access;
        var licenseWords = GameLicense.Words(entitlement, System.DateTime.UtcNow);
        profileKey.Append(settings.roundFormat).Append(app.ActivePlayerIndex)
            .Append(signedIn).Append(configured).Append(LaunchChecks.ServerReachable)
            .Append(accountName).Append(signedIn ? cloud.Tier.ToString() : string.Empty)
            .Append(licenseWords);
        // An unchanged key leaves the row as it is, so the tags below are not reset either.
        if (profileKey.ToString() == _profileKey)
        {
            return;
        }
        _profileKey = profileKey.ToString();

        MenuLayout.SetTag(root.Q<Button>("menu-leaderboards"), null);
        MenuLayout.SetTag(root.Q<Button>("menu-rounds"), null);
        Menu.Tour?.RefreshRailTag();

        // Everyone who will play, up to four: one lettered box each, the
        // active one marked; holding an account marks it as signed in.
        var avatars = root.Q("menu-profile-avatars");
        if (avatars != null)
        {
            avatars.Clear();
            // Only the first four players get a badge; the names label still lists everyone.
            for (var p = 0; p < players.Count && p < 4; p++)
            {
                var badge = new Label(ProfileText.Initial(players[p], p)) { pickingMode = PickingMode.Ignore };
                badge.AddToClassList("profile-avatar");
                if (p == app.ActivePlayerIndex)
                {
                    badge.AddToClassList("profile-avatar--active");
                }
                if (p > 0)
                {
                    badge.AddToClassList("profile-avatar--stacked");
                }
                if (seatHeld[p])
                {
                    badge.AddToClassList("profile-avatar--signed-in");
                }
                avatars.Add(badge);
            }
        }
        var profileName = root.Q<Label>("menu-profile-name");
        if (profileName != null)
        {
            profileName.text = ProfileText.Names(players);
        }
        var profileDetail = root.Q<Label>("menu-profile-detail");
        if (profileDetail != null)
        {
            profileDetail.text = ProfileText.Detail(players, settings.roundFormat);
        }

        // With several players, one held account is enough to count as signed in.
        var signedInFlag = multiple ? cloudSignedInCount > 0 : signedIn;
        var accountButton = root.Q<Button>("menu-account");
        var accountPill = root.Q<Label>("menu-account-pill");
        var accountNote = root.Q<Label>("menu-account-note");
        var accountDot = root.Q<VisualElement>("menu-account-dot");
        accountButton?.EnableInClassList("account--signed-in", signedInFlag);
        accountButton?.EnableInClassList("account--offline", !configured && !signedInFlag);
        if (accountPill != null)
        {
            accountPill.text = !signedInFlag
                ? "SIGN IN"
                : multiple ? "ACCOUNTS" : "ACCOUNT";
        }

        CheckTone? tone;
        string note;
        // Checked in order: account counts, then a single sign-in, then licence, then cloud off,
        // then offline server.
        if (multiple && cloudSignedInCount > 0)
        {
            tone = CheckTone.Good;
            note = AccountText.SignedInCount(cloudSignedInCount, players.Count);
        }
        else if (!multiple && signedIn)
        {
            tone = entitlement.Open ? CheckTone.Good : CheckTone.Info;
            note = (string.IsNullOrWhiteSpace(accountName) ? "SIGNED IN" : accountName.Trim().ToUpperInvariant())
                + " · " + licenseWords;
        }
        else if (entitlement.Open || entitlement.HoldsAny)
        {
            tone = entitlement.Open ? CheckTone.Good : CheckTone.Info;
            note = licenseWords;
        }
        else if (!configured)
        {
            tone = null;
            note = null;
        }
        else if (LaunchChecks.ServerReachable == false)
        {
            tone = CheckTone.Warn;
            note = "SERVER OFFLINE";
        }
        else
        {
            tone = null;
            note = null;
        }

        if (accountNote != null)
        {
            accountNote.text = note ?? string.Empty;
        }
        var accountDetail = root.Q("menu-account-detail");
        if (accountDetail != null)
        {
            accountDetail.style.display = string.IsNullOrEmpty(note)
                ? DisplayStyle.None
                : DisplayStyle.Flex;
        }
        if (accountDot != null)
        {
            // Every tone's class comes off first, so at most one tone is shown at a time.
            foreach (CheckTone value in System.Enum.GetValues(typeof(CheckTone)))
            {
                accountDot.RemoveFromClassList(new CheckState(value, null, null).DotClass);
            }
            accountDot.EnableInClassList("account-dot--none", !tone.HasValue);
            if (tone.HasValue)
            {
                accountDot.AddToClassList(new CheckState(tone.Value, null, null).DotClass);
            }
        }
    }

    /// <summary>Begins the first background reachability check.</summary>
    public void StartPing()
    {
        UpdatePing();
    }

    /// <summary>Reads the finished site-info call, if there is one, once.</summary>
    private void TakeSiteInfo()
    {
        if (_site == null || !_site.IsCompleted)
        {
            return;
        }
        // A faulted or cancelled call yields null rather than throwing on Result.
        var site = _site.Status == TaskStatus.RanToCompletion ? _site.Result : null;
        _site = null;
        // An answer for a cloud that has since been replaced is dropped.
        if (site == null || _siteCloud != Cloud)
        {
            return;
        }
        LaunchChecks.LatestVersion = LaunchChecks.LatestVersionFor(site, LaunchChecks.ThisPlatform);
        LaunchChecks.DownloadAt = LaunchChecks.DownloadAddress(site, LaunchChecks.ThisPlatform);
        GameUpdater.Offer(site);
    }

    /// <summary>Manages the background reachability check. The answer paints the menu's account row.</summary>
    public void UpdatePing()
    {
        // Read before the ping step so a finished site-info call is used on the same update.
        TakeSiteInfo();
        var cloud = Cloud;
        if (_ping != null)
        {
            if (!_ping.IsCompleted)
            {
                return;
            }
            var reachable = _ping.Status == TaskStatus.RanToCompletion && _ping.Result;
            // A ping answer for a cloud that has since been replaced is not recorded.
            if (_pingedCloud == cloud)
            {
                LaunchChecks.ServerReachable = reachable;
            }
            // Reachable means the site info is worth asking for.
            // A change of cloud racing the ping is not worth a call: the next
            // answer asks again.
            if (reachable && _pingedCloud == cloud && _siteCloud != cloud && _site == null)
            {
                _siteCloud = cloud;
                _site = cloud.SiteInfoAsync(TimeSpan.FromSeconds(6));
            }
            _ping = null;
            // Starts the retry wait from when the answer arrived, not from when it was asked.
            _nextPingAt = Time.unscaledTime + PingRetrySeconds;
            if (Menu.IsOpen)
            {
                Refresh();
            }
        }
        // A cloud that is switched off is never pinged, and its last answer stays as it was.
        if (cloud == null || !cloud.Configured)
        {
            return;
        }
        // The connection moved to a different cloud: its answer is about the
        // wrong address, so it is forgotten until this cloud's ping lands.
        var movedOn = _pingedCloud != null && !ReferenceEquals(_pingedCloud, cloud);
        if (movedOn)
        {
            LaunchChecks.ServerReachable = null;
        }
        // A known answer stops further pings, except an offline one past its retry time while the
        // menu is open.
        if (!movedOn && LaunchChecks.ServerReachable != null)
        {
            if (LaunchChecks.ServerReachable == false && Menu.IsOpen
                && Time.unscaledTime >= _nextPingAt)
            {
                // An offline cloud gets another look while the menu is open.
            }
            else
            {
                return;
            }
        }
        _pingedCloud = cloud;
        // Only one ping runs at a time, because the check at the top returns while one is pending.
        _ping = cloud.PingAsync(TimeSpan.FromSeconds(4));
    }
}
