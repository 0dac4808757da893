using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;

namespace LannoRex.Connectors.CourseImport
{
    /// <summary>
    /// What the player reads when a course import or search fails.
    ///
    /// A <see cref="CourseImportException"/> already speaks to the player and is passed on as one
    /// sentence, with a next step for the two answers that have one. Other failures - a file
    /// that could not be written, a connection that could not be made - get one wording each.
    /// </summary>
    public static class ImportMessages
    {
        /// <summary>One sentence for the player about why an import or search failed.</summary>
        /// <param name="search">Whether the failure came from a course search rather than an import.</param>
        public static string Failure(Exception failure, bool search = false)
        {
            // Only the base of an AggregateException is judged, so failures from tasks get the
            // same wording as direct ones.
            Exception blame = failure is AggregateException combined ? combined.GetBaseException() : failure;
            if (blame == null)
                return search ? "The search stopped. Please search again." : "The import stopped. Please try again.";

            if (blame is CourseImportException)
            {
                string message = Sentence(blame.Message);
                // The next steps match only when the server's text, once made into a sentence, is
                // exactly one of these two.
                return message == NotACourse ? message + " " + NotACourseLinkAdvice :
                       message == SwitchedOff ? message + " " + SwitchedOffAdvice :
                       message;
            }

            string reason = Reason(blame);
            if (blame is IOException || blame is UnauthorizedAccessException)
                return "The course could not be saved (" + reason + "). Check that the Courses folder can be written to, then try again.";
            // TaskCanceledException is worded as an unreachable service, so a timeout reads the
            // same as a lost connection.
            if (blame is HttpRequestException || blame is TaskCanceledException)
                return (search ? "The course search" : "The import")
                    + " could not reach the map services (" + reason + "). Check the internet connection, then try again in a few minutes.";
            return "Something went wrong (" + reason + "). Please try again.";
        }

        /// <summary>Appended when the answer says the link is not a golf course.</summary>
        public const string NotACourseLinkAdvice =
            "Copy the link of the course's outline on openstreetmap.org, or search by its name.";

        /// <summary>Appended when the server has the service switched off.</summary>
        public const string SwitchedOffAdvice = "Ask whoever runs the server to switch it back on.";

        // The two answers that get the fixed extra step, matched to the server's own wording.
        private const string NotACourse = "That link is not a golf course on OpenStreetMap.";
        private const string SwitchedOff = "Course import is switched off on this server.";

        /// <summary>One sentence is spoken, whatever the server happened to send.</summary>
        public static string Sentence(string text)
        {
            text = (text ?? string.Empty).Trim();
            if (text.Length == 0) return text;
            // Only the first letter is raised; the rest of the text keeps its case.
            if (char.IsLower(text[0])) text = char.ToUpperInvariant(text[0]) + text.Substring(1);
            char end = text[text.Length - 1];
            return end == '.' || end == '!' || end == '?' ? text : text + ".";
        }

        /// <summary>A trailing full stop is taken off before the sentence is made, so it is not ended twice.</summary>
        private static string Reason(Exception cause)
        {
            string message = (cause.Message ?? string.Empty).Trim().TrimEnd('.', ' ');
            // A message that is blank after trimming is replaced by the exception's type name, so
            // the brackets are never empty.
            return message.Length > 0 ? message : cause.GetType().Name;
        }
    }
}
