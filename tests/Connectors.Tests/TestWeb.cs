/*
 * Every IWebClient call funnels into one lookup over the registered fragments, tried in
 * registration order. The first fragment found in the request wins, and an unmatched address
 * throws HttpRequestException the way a 404 would. Replies complete synchronously through
 * Task.FromResult.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using LannoRex.Connectors.CourseImport;

namespace LannoRex.Connectors.Tests
{
    // The far end of an IWebClient: answers from what the test gives it, by address (and, for a POST,
    // by a piece of its form), and keeps what was asked.
    sealed class TestWeb : IWebClient
    {
        /// <summary>
        /// Every URL requested, in call order; locked on itself because calls may overlap.
        /// </summary>
        public readonly List<string> Asked = new List<string>();
        /// <summary>
        /// Fragment-to-reply pairs in registration order; an earlier, broader fragment shadows
        /// later ones.
        /// </summary>
        readonly List<KeyValuePair<string, Func<string, byte[]>>> _answers = new List<KeyValuePair<string, Func<string, byte[]>>>();

        /// <summary>
        /// Fixed-text overload: the form is ignored and the text is returned as UTF-8 bytes.
        /// </summary>
        public TestWeb On(string urlPart, string text) { return On(urlPart, form => Encoding.UTF8.GetBytes(text)); }

        public TestWeb On(string urlPart, Func<string, byte[]> answer)
        {
            _answers.Add(new KeyValuePair<string, Func<string, byte[]>>(urlPart, answer));
            return this;
        }

        /// <summary>
        /// Matches against url + "?" + form, so a POST can be told apart by a value in its form;
        /// for GETs the null form concatenates as empty, leaving a trailing "?".
        /// </summary>
        byte[] Answer(string url, string form)
        {
            lock (Asked) Asked.Add(url);
            foreach (var answer in _answers)
                if ((url + "?" + form).Contains(answer.Key)) return answer.Value(form);
            throw new HttpRequestException("404 (Not Found) " + url);
        }

        public Task<string> GetStringAsync(string url, CancellationToken cancellation) => Task.FromResult(Encoding.UTF8.GetString(Answer(url, null)));
        /// <summary>
        /// The form is unescaped before matching, so fragments can be written as plain text.
        /// </summary>
        public Task<string> PostFormAsync(string url, string form, CancellationToken cancellation) => Task.FromResult(Encoding.UTF8.GetString(Answer(url, Uri.UnescapeDataString(form))));
        public Task<byte[]> GetBytesAsync(string url, CancellationToken cancellation) => Task.FromResult(Answer(url, null));
    }
}
