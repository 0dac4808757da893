using System.Collections.Generic;
using System.Text;

namespace LannoRex.Connectors
{
    /// <summary>
    /// Re-frames a text stream into complete top-level JSON objects.
    ///
    /// <para>Messages may arrive pretty-printed (newlines, indentation), with or without
    /// a separator between them, so we count braces instead of lines, with string
    /// awareness so a <c>{</c> inside a value does not count.</para>
    ///
    /// <para>Deliberately pure: no sockets, no clocks. Handles chunk boundaries in the
    /// middle of a message, several messages in one chunk, and a missing separator
    /// entirely.</para>
    /// </summary>
    public sealed class JsonObjectFramer
    {
        /// <summary>Default cap on a single buffered object (64 KiB). A shot is well under 1 KiB.</summary>
        public const int DefaultMaxObjectLength = 64 * 1024;

        private readonly int _maxObjectLength;

        private readonly StringBuilder _buffer = new StringBuilder(1024);
        private int _depth;
        private bool _inString;
        private bool _escaped;
        private bool _started;

        /// <summary>
        /// <paramref name="objectFirst"/> marks a stream framed per message (one per
        /// datagram, or one per stdin line): it starts on a brace, so a stray character
        /// is treated as foreign and the whole stream is ignored rather than buffered
        /// forever. A TCP stream may have whitespace before its first object.
        /// </summary>
        public JsonObjectFramer(int maxObjectLength = DefaultMaxObjectLength, bool objectFirst = false)
        {
            _maxObjectLength = maxObjectLength > 0 ? maxObjectLength : DefaultMaxObjectLength;
            // Only an object-first stream starts unstarted; a default stream skips leading
            // non-brace characters silently instead of turning foreign.
            _started = !objectFirst;
        }

        /// <summary>Number of objects discarded because they exceeded the length cap.</summary>
        public int OverflowCount { get; private set; }

        /// <summary>True while a partial object is buffered (helps spot messages split mid-stream).</summary>
        public bool HasPartialObject => _depth > 0;

        /// <summary>True once a stream failed the start test. A per-message stream stops here.</summary>
        public bool IsForeign { get; private set; }

        /// <summary>Feeds raw characters; every completed top-level object is added to <paramref name="completed"/>.</summary>
        public void Append(char[] chars, int offset, int count, List<string> completed)
        {
            for (int i = offset; i < offset + count; i++)
            {
                Append(chars[i], completed);
            }
        }

        /// <summary>Feeds a decoded text chunk.</summary>
        public void Append(string text, List<string> completed)
        {
            if (text == null) return;
            for (int i = 0; i < text.Length; i++)
            {
                Append(text[i], completed);
            }
        }

        /// <summary>Drops any partial object (used when a new TCP peer connects).</summary>
        public void Reset()
        {
            // The started and foreign state are kept, so a foreign stream stays ignored after
            // Reset.
            _buffer.Length = 0;
            _depth = 0;
            _inString = false;
            _escaped = false;
        }

        private void Append(char c, List<string> completed)
        {
            // A stream that failed the start test below is ignored for good.
            if (IsForeign)
            {
                return;
            }
            // Waiting for the first object: only `{` opens a message. Leading whitespace
            // and a byte-order mark are skipped; anything else marks the stream foreign.
            if (!_started)
            {
                if (char.IsWhiteSpace(c) || c == '\uFEFF')
                {
                    return;
                }
                if (c != '{')
                {
                    IsForeign = true;
                    return;
                }
                _started = true;
            }
            if (_depth == 0)
            {
                // Between objects everything but an opening brace is discarded, including a stray
                // closing brace or any other stray text.
                if (c != '{')
                {
                    // Whitespace / padding between messages (CRLF, spaces) — discard.
                    return;
                }
                _depth = 1;
                _buffer.Length = 0;
                _buffer.Append(c);
                return;
            }

            _buffer.Append(c);

            if (_inString)
            {
                // The character after a backslash is consumed here, so an escaped quote does not
                // end the string.
                if (_escaped)
                {
                    _escaped = false;
                }
                else if (c == '\\')
                {
                    _escaped = true;
                }
                else if (c == '"')
                {
                    _inString = false;
                }
            }
            else if (c == '"')
            {
                _inString = true;
            }
            else if (c == '{')
            {
                _depth++;
            }
            else if (c == '}')
            {
                _depth--;
                if (_depth == 0)
                {
                    // The finished object is handed out before the length check, so an object that
                    // ends exactly as it crosses the cap is still delivered.
                    completed.Add(_buffer.ToString());
                    _buffer.Length = 0;
                    return;
                }
            }

            // The cap is checked only while an object is open; for example, with the 64 KiB
            // default, the 65537th buffered character drops the object.
            if (_buffer.Length > _maxObjectLength)
            {
                // A runaway "message": almost certainly not OpenConnect at all. Drop it
                // rather than buffering forever.
                OverflowCount++;
                // After the drop the depth is 0, so the rest of the oversized object is skipped
                // until the next opening brace, which may start mid-object.
                Reset();
            }
        }
    }
}
