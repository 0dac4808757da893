/*
 * Builds, once when the type initializes, the single HTML page a phone uses as a remote. Inline
 * CSS and JavaScript are normalized to LF line endings and embedded between style and script tags,
 * and the finished page is also kept as UTF-8 bytes. The same normalized strings are hashed with
 * SHA-256 to form the Content-Security-Policy, so the policy admits the page's own inline blocks
 * and nothing else. The static fields depend on each other in textual order: Style and Script feed
 * both Html and Policy, and Html feeds Bytes. In the browser, the script pairs with a six-digit
 * code, keeps the returned token in session storage, polls a status endpoint and posts button
 * names to press, hold and release endpoints.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace LannoRex.Connectors
{
    /// <summary>
    /// The single page the host serves to the phone.
    /// </summary>
    public static class RemotePage
    {
        /// <summary>
        /// Sets the maxlength of the pairing input in Html. It is wider than the six digits the
        /// script demands because the script strips every non-digit before counting. An entry such
        /// as "123 456" (7 characters) still yields the code "123456".
        /// </summary>
        public const int CodeFieldLength = 12;

        #region page text

        /// <summary>
        /// Stylesheet that Html embeds inline and Policy hashes, so any edit here changes the
        /// style-src hash with it. The [hidden] rule uses !important so that the hidden attribute
        /// the script toggles on the pair and remote sections wins over class display rules.
        /// Drop-card buttons stay dimmed until the script adds card-up to body, which it does only
        /// when the status reply has card === true. Held buttons use touch-action:none so scrolling
        /// does not take over a finger held on them.
        /// </summary>
        private const string RawStyle = @"
:root{color-scheme:dark;--bg:#070b10;--card:#101922;--raise:#1b2835;--press:#26384a;--ink:#eef2f5;--soft:#9aa8b4;--faint:#6b7a87;--line:rgba(255,255,255,.1);--gold:#efc877;--gold-deep:#d9a94a;--sans:'Segoe UI',system-ui,-apple-system,'Helvetica Neue',Arial,sans-serif}
*{box-sizing:border-box}
[hidden]{display:none!important}
html,body{margin:0;background:var(--bg);color:var(--ink);font-family:var(--sans);-webkit-text-size-adjust:100%}
body{min-height:100vh;padding:max(12px,env(safe-area-inset-top)) max(16px,env(safe-area-inset-right)) max(16px,env(safe-area-inset-bottom)) max(16px,env(safe-area-inset-left));-webkit-user-select:none;user-select:none;-webkit-tap-highlight-color:transparent}
main{max-width:520px;margin:0 auto}
.top{display:flex;align-items:center;justify-content:space-between;max-width:520px;margin:0 auto 12px}
.mark{font-weight:800;letter-spacing:.14em;color:var(--gold);font-size:15px}
.sub{margin-left:8px;font-weight:600;letter-spacing:.14em;color:var(--soft);font-size:12px}
.link{font-size:11px;font-weight:700;letter-spacing:.12em;color:var(--faint);padding:5px 10px;border:1px solid var(--line);border-radius:999px}
.link.on{color:var(--gold);border-color:rgba(239,200,119,.45)}
.status{display:grid;grid-template-columns:1fr 1fr;gap:1px;background:var(--line);border:1px solid var(--line);border-radius:12px;overflow:hidden;margin-bottom:12px}
.stat{background:var(--card);padding:9px 12px;min-width:0}
.stat.wide{grid-column:1/-1}
.k{display:block;font-size:10px;font-weight:700;letter-spacing:.14em;color:var(--soft)}
.v{display:block;margin-top:2px;font-size:18px;font-weight:700;white-space:nowrap;overflow:hidden;text-overflow:ellipsis}
.v.gold-t{color:var(--gold)}
.grid{display:grid;grid-template-columns:1fr 1fr;gap:8px;margin-bottom:8px}
.grid.three{grid-template-columns:1fr 1fr 1fr}
.b{appearance:none;-webkit-appearance:none;font:inherit;font-size:15px;font-weight:700;letter-spacing:.07em;color:var(--ink);background:var(--raise);border:1px solid var(--line);border-radius:12px;min-height:60px;padding:8px 6px;touch-action:manipulation;cursor:pointer}
.b:active,.b.down{background:var(--press);border-color:rgba(239,200,119,.6)}
.b.gold{background:linear-gradient(180deg,var(--gold),var(--gold-deep));color:#161005;border-color:transparent}
.b.gold:active,.b.gold.down{filter:brightness(.9)}
.b.wide{grid-column:1/-1}
.b.quiet{background:var(--card);color:var(--soft)}
.b.held{touch-action:none}
.hint{display:block;margin-top:3px;font-size:10px;font-weight:600;letter-spacing:.1em;color:var(--soft)}
h1{font-size:22px;margin:22px 0 8px}
h2{font-size:11px;font-weight:700;letter-spacing:.14em;color:var(--soft);margin:14px 2px 6px}
#drop .b{opacity:.4}
.card-up #drop-title{color:var(--gold)}
.card-up #drop .b{opacity:1;border-color:rgba(239,200,119,.75)}
p{color:var(--soft);line-height:1.45;font-size:15px}
input{font:inherit;font-size:30px;letter-spacing:.3em;text-align:center;width:100%;padding:12px;margin:10px 0 12px;color:var(--ink);background:var(--card);border:1px solid rgba(255,255,255,.18);border-radius:12px;-webkit-user-select:text;user-select:text}
input:focus{outline:2px solid var(--gold);outline-offset:1px}
.pair .b{width:100%}
.note{min-height:1.5em;color:var(--gold)}
.forget{display:block;margin:18px auto 4px;background:none;border:0;color:var(--faint);font:inherit;font-size:12px;letter-spacing:.12em;padding:10px}
";

        /// <summary>
        /// Client logic, embedded and hashed like the style. Every request carries the X-Home-Nine
        /// header, plus X-Remote-Token once paired. A 401 reply drops the token, runs every
        /// button's end handler, stops polling and returns to the pairing view, while 429 or 503
        /// only show BUSY. Status is polled every 1500 ms and paused while the page is hidden.
        /// Repeat buttons post a press at once, then one every 140 ms after 420 ms. Hold buttons
        /// post hold, repeat it every 300 ms and post release on let-go. Later sends queue behind
        /// the pending one, and timer ticks are skipped while a send is in flight.
        /// </summary>
        private const string RawScript = @"
(function () {
  'use strict';
  var KEY = 'homeNineRemote';
  var token = null;
  try { token = window.sessionStorage.getItem(KEY); } catch (e) { token = null; }
  function el(id) { return document.getElementById(id); }
  var pairBox = el('pair'), remoteBox = el('remote'), linkMark = el('link');
  var polling = null, busy = false, enders = [];

  function keep(t) {
    token = t;
    try { if (t) { window.sessionStorage.setItem(KEY, t); } else { window.sessionStorage.removeItem(KEY); } } catch (e) { }
  }
  function setLink(text, on) { linkMark.textContent = text; linkMark.classList.toggle('on', !!on); }
  function note(text) { el('pair-note').textContent = text || ''; }
  function show(paired) {
    pairBox.hidden = paired;
    remoteBox.hidden = !paired;
    setLink(paired ? 'PAIRED' : 'NOT PAIRED', paired);
  }
  function call(method, path, body) {
    var headers = { 'X-Home-Nine': 'remote' };
    if (token) { headers['X-Remote-Token'] = token; }
    var init = { method: method, headers: headers, cache: 'no-store', credentials: 'omit', redirect: 'error', referrerPolicy: 'no-referrer' };
    if (body !== undefined) { headers['Content-Type'] = 'text/plain'; init.body = body; }
    return window.fetch(path, init);
  }
  function stopPolling() { if (polling) { window.clearInterval(polling); polling = null; } }
  function letGoAll() { enders.forEach(function (end) { end(); }); }
  function lost(text) {
    letGoAll();
    keep(null);
    stopPolling();
    show(false);
    note(text);
  }
  function setText(id, value) { el(id).textContent = (typeof value === 'string' && value.length) ? value : '--'; }
  function answered(r) {
    if (r.status === 401) { lost('The game has let this phone go. Type the code again.'); return false; }
    if (r.status === 429 || r.status === 503) { setLink('BUSY', false); return false; }
    if (!r.ok) { return false; }
    setLink('PAIRED', true);
    return true;
  }
  function poll() {
    if (!token) { return; }
    call('GET', '/api/status').then(function (r) {
      return answered(r) ? r.json() : null;
    }).then(function (s) {
      if (!s) { return; }
      setText('s-hole', s.hole);
      setText('s-pin', s.pin);
      setText('s-club', s.club);
      document.body.classList.toggle('card-up', s.card === true);
    }).catch(function () { setLink('NOT CONNECTED', false); });
  }
  function startPolling() { stopPolling(); poll(); polling = window.setInterval(poll, 1500); }
  function send(path, name) {
    if (!token) { return Promise.resolve(); }
    return call('POST', path, name).then(answered).catch(function () { setLink('NOT CONNECTED', false); });
  }
  function buzz() { try { if (navigator.vibrate) { navigator.vibrate(12); } } catch (e) { } }

  function pairNow() {
    var code = (el('code').value || '').replace(/[^0-9]/g, '');
    if (code.length !== 6) { note('The code has six digits.'); return; }
    if (busy) { return; }
    busy = true;
    note('');
    call('POST', '/api/pair', code).then(function (r) {
      return r.json().then(function (j) { return { ok: r.ok, body: j }; });
    }).then(function (x) {
      busy = false;
      if (x.ok && typeof x.body.token === 'string') {
        keep(x.body.token);
        el('code').value = '';
        show(true);
        startPolling();
      } else {
        note(typeof x.body.error === 'string' ? x.body.error : 'That did not work. Try again.');
      }
    }).catch(function () {
      busy = false;
      note('The game cannot be reached. Check that PHONE REMOTE is on and this phone is on the same Wi-Fi.');
    });
  }

  Array.prototype.forEach.call(document.querySelectorAll('[data-b]'), function (button) {
    var name = button.getAttribute('data-b');
    var mode = button.getAttribute('data-mode');
    var first = null, again = null, down = false, inflight = null;
    if (mode !== 'hold' && mode !== 'repeat') {
      button.addEventListener('click', function () { buzz(); send('/api/press', name); });
      return;
    }
    function track(p) {
      var mine = p.then(function () { if (inflight === mine) { inflight = null; } });
      inflight = mine;
    }
    function after(path) {
      var before = inflight || Promise.resolve();
      track(before.then(function () { return send(path, name); }));
    }
    function tick(path) { if (!inflight) { track(send(path, name)); } }
    function start(e) {
      if (e) { e.preventDefault(); }
      if (down) { return; }
      down = true;
      button.classList.add('down');
      buzz();
      if (mode === 'hold') {
        after('/api/hold');
        again = window.setInterval(function () { tick('/api/hold'); }, 300);
      } else {
        after('/api/press');
        first = window.setTimeout(function () { again = window.setInterval(function () { tick('/api/press'); }, 140); }, 420);
      }
    }
    function end() {
      if (!down) { return; }
      down = false;
      button.classList.remove('down');
      if (first) { window.clearTimeout(first); first = null; }
      if (again) { window.clearInterval(again); again = null; }
      if (mode === 'hold') { after('/api/release'); }
    }
    enders.push(end);
    button.addEventListener('pointerdown', start);
    button.addEventListener('pointerup', end);
    button.addEventListener('pointercancel', end);
    button.addEventListener('pointerleave', end);
    button.addEventListener('contextmenu', function (e) { e.preventDefault(); });
    button.addEventListener('keydown', function (e) { if ((e.key === 'Enter' || e.key === ' ') && !e.repeat) { start(e); } });
    button.addEventListener('keyup', function (e) { if (e.key === 'Enter' || e.key === ' ') { end(); } });
  });

  el('pair-go').addEventListener('click', pairNow);
  el('code').addEventListener('keydown', function (e) { if (e.key === 'Enter') { pairNow(); } });
  el('forget').addEventListener('click', function () {
    call('POST', '/api/leave', 'leave').catch(function () { }).then(function () { lost('This phone is no longer paired.'); });
  });
  window.addEventListener('blur', letGoAll);
  window.addEventListener('pagehide', letGoAll);
  document.addEventListener('visibilitychange', function () {
    if (document.hidden) { letGoAll(); }
    if (!token) { return; }
    if (document.hidden) { stopPolling(); } else { startPolling(); }
  });

  if (token) { show(true); startPolling(); } else { show(false); }
})();
";

        #endregion

        /// <summary>
        /// Carriage returns to line feeds, so <see cref="Hash"/> covers precisely what is served.
        /// </summary>
        public static string Normalize(string text)
        {
            // Treats null as empty, turns CRLF into LF, then turns any lone CR into LF. The order
            // matters: replacing CR first would turn "a\r\nb" into "a\n\nb" instead of "a\nb".
            // Verbatim literals keep whatever line breaks the source file has, so without this the
            // served and hashed text would follow the file's saved line endings.
            return (text ?? string.Empty).Replace("\r\n", "\n").Replace('\r', '\n');
        }

        /// <summary>
        /// Returns the base64 SHA-256 of the text's UTF-8 bytes, the form a CSP 'sha256-' source
        /// takes. The 32 hash bytes always encode to 44 base64 characters. A browser runs an inline
        /// block only if the hash of its exact content matches, so the argument must be the very
        /// string placed between the tags.
        /// </summary>
        public static string Hash(string text)
        {
            // A new hash object is created for each call and disposed after its one computation,
            // so calls share no state.
            using (SHA256 sha = SHA256.Create())
            {
                // Null is hashed as the empty string, the same way Normalize treats it.
                return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(text ?? string.Empty)));
            }
        }

        /// <summary>
        /// Static initializers run in textual order, so Style and Script must stay above Html and
        /// Policy. If they were moved below, they would still be null when read there.
        /// Concatenation would then embed an empty block, and Hash would hash the empty string.
        /// </summary>
        public static readonly string Style = Normalize(RawStyle);
        /// <summary>
        /// Normalized the same way as Style, so the copy embedded in Html and the copy hashed for
        /// Policy are the same characters.
        /// </summary>
        public static readonly string Script = Normalize(RawScript);

        /// <summary>
        /// The style and script tags wrap Style and Script with no whitespace inside, so the
        /// browser hashes exactly the strings Policy hashed. The element ids are the ones the
        /// script looks up (pair, remote, link, code, pair-go, pair-note, s-hole, s-pin, s-club,
        /// forget). Each data-b value is the literal text posted as the button's name. A data-mode
        /// of 'repeat' or 'hold' selects the pointer-driven behavior, and a button without it acts
        /// on click only. The remote section starts hidden until the script finds a stored or new
        /// token.
        /// </summary>
        public static readonly string Html =
            "<!doctype html>\n" +
            "<html lang='en'>\n" +
            "<head>\n" +
            "<meta charset='utf-8'>\n" +
            "<meta name='viewport' content='width=device-width,initial-scale=1,viewport-fit=cover'>\n" +
            "<meta name='referrer' content='no-referrer'>\n" +
            "<meta name='color-scheme' content='dark'>\n" +
            "<meta name='theme-color' content='#070b10'>\n" +
            "<title>Home Nine Remote</title>\n" +
            "<style>" + Style + "</style>\n" +
            "</head>\n" +
            "<body>\n" +
            "<header class='top'><div><span class='mark'>HOME NINE</span><span class='sub'>REMOTE</span></div><div id='link' class='link'>NOT PAIRED</div></header>\n" +
            "<main>\n" +
            "<section id='pair' class='pair'>\n" +
            "<h1>Pair this phone</h1>\n" +
            "<p>Type the pairing code the game shows in SETTINGS &gt; CONTROLS &gt; PHONE REMOTE.</p>\n" +
            "<input id='code' type='text' inputmode='numeric' autocomplete='one-time-code' maxlength='" + CodeFieldLength + "' aria-label='Pairing code'>\n" +
            "<button id='pair-go' class='b gold' type='button'>PAIR</button>\n" +
            "<p id='pair-note' class='note' role='status'></p>\n" +
            "</section>\n" +
            "<section id='remote' hidden>\n" +
            "<div class='status'><div class='stat'><span class='k'>HOLE</span><span id='s-hole' class='v'>--</span></div><div class='stat'><span class='k'>TO PIN</span><span id='s-pin' class='v gold-t'>--</span></div><div class='stat wide'><span class='k'>CLUB</span><span id='s-club' class='v'>--</span></div></div>\n" +
            "<div class='grid'>\n" +
            "<button class='b' type='button' data-b='club-up'>LONGER CLUB</button>\n" +
            "<button class='b' type='button' data-b='club-down'>SHORTER CLUB</button>\n" +
            "<button class='b held' type='button' data-b='aim-left' data-mode='repeat'>AIM LEFT</button>\n" +
            "<button class='b held' type='button' data-b='aim-right' data-mode='repeat'>AIM RIGHT</button>\n" +
            "<button class='b gold wide' type='button' data-b='go-on'>NEXT HOLE / GO ON</button>\n" +
            "<button class='b' type='button' data-b='mulligan'>MULLIGAN</button>\n" +
            "<button class='b' type='button' data-b='replay'>REPLAY</button>\n" +
            "<button class='b' type='button' data-b='camera'>CAMERA</button>\n" +
            "<button class='b' type='button' data-b='target'>TARGET VIEW</button>\n" +
            "<button class='b' type='button' data-b='flyover'>FLYOVER</button>\n" +
            "<button class='b' type='button' data-b='grid'>GREEN GRID</button>\n" +
            "<button class='b held wide' type='button' data-b='scorecard' data-mode='hold'>SCORECARD<span class='hint'>HOLD TO SEE IT</span></button>\n" +
            "</div>\n" +
            "<h2 id='drop-title'>DROP CARD</h2>\n" +
            "<div id='drop' class='grid three'>\n" +
            "<button class='b' type='button' data-b='up'>UP</button>\n" +
            "<button class='b' type='button' data-b='down'>DOWN</button>\n" +
            "<button class='b' type='button' data-b='take'>TAKE IT</button>\n" +
            "</div>\n" +
            "<div class='grid'>\n" +
            "<button class='b quiet' type='button' data-b='back'>BACK</button>\n" +
            "<button class='b quiet' type='button' data-b='menu'>MENU</button>\n" +
            "</div>\n" +
            "<button id='forget' class='forget' type='button'>FORGET THIS PHONE</button>\n" +
            "</section>\n" +
            "</main>\n" +
            "<script>" + Script + "</script>\n" +
            "</body>\n" +
            "</html>\n";

        /// <summary>
        /// Encoded once from Html when the type initializes. Encoding.UTF8.GetBytes emits no
        /// byte-order mark, so the bytes begin directly with the doctype.
        /// </summary>
        public static readonly byte[] Bytes = Encoding.UTF8.GetBytes(Html);

        /// <summary>No script but this page's own, no style but its own, nothing from anywhere else.</summary>
        public static readonly string Policy =
            "default-src 'none'; " +
            "script-src 'sha256-" + Hash(Script) + "'; " +
            "style-src 'sha256-" + Hash(Style) + "'; " +
            "connect-src 'self'; " +
            "img-src 'none'; " +
            "base-uri 'none'; " +
            "form-action 'none'; " +
            "frame-ancestors 'none'";
    }
}
