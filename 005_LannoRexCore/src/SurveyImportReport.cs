/*
 * Records, hole by hole, where an imported survey's parts came from, along with notes grouped by
 * topic. The report lives on the survey itself, and Of creates it on first use, so every caller
 * shares one instance. HoleAt keeps the hole list aligned with survey.holes by position. Null
 * lists are replaced before they are used.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace LannoRex.Core
{
    /// <summary>Where each part of an imported course came from, hole by hole, and the notes made along the way.</summary>
    public sealed class SurveyImportReport
    {
        public List<SurveyHoleReport> holes = new List<SurveyHoleReport>();
        public List<SurveyReportNote> notes = new List<SurveyReportNote>();

        /// <summary>The hole's report, made if need be.</summary>
        public SurveyHoleReport HoleAt(CourseSurvey survey, int index)
        {
            if (survey == null) { throw new ArgumentNullException("survey"); }
            if (index < 0 || index >= survey.holes.Count) { throw new ArgumentOutOfRangeException("index"); }
            if (holes == null) { holes = new List<SurveyHoleReport>(); }
            // Only grows the list; a list longer than the survey's holes is not trimmed.
            while (holes.Count < survey.holes.Count)
            {
                // holes.Count, read before Add, is the index being filled. A null survey hole gets
                // its 1-based position as its number.
                holes.Add(new SurveyHoleReport { number = survey.holes[holes.Count] != null ? survey.holes[holes.Count].number : holes.Count + 1 });
            }
            SurveyHoleReport report = holes[index];
            if (report == null)
            {
                // Fills a null slot in the same way, so the returned report is never null.
                report = new SurveyHoleReport { number = survey.holes[index] != null ? survey.holes[index].number : index + 1 };
                holes[index] = report;
            }
            return report;
        }

        public void SetNotes(string topic, params string[] texts)
        {
            if (notes == null) { notes = new List<SurveyReportNote>(); }
            // Removes the topic's earlier notes and any null notes, so passing no texts clears the
            // topic.
            notes.RemoveAll(delegate(SurveyReportNote note) { return note == null || note.topic == topic; });
            if (texts == null) { return; }
            foreach (string text in texts)
            {
                // Blank texts are skipped, and the others are stored trimmed.
                if (!String.IsNullOrWhiteSpace(text)) { notes.Add(new SurveyReportNote { topic = topic ?? String.Empty, text = text.Trim() }); }
            }
        }

        public List<string> NotesAbout(string topic)
        {
            List<string> found = new List<string>();
            if (notes == null) { return found; }
            foreach (SurveyReportNote note in notes)
            {
                // Notes with empty text are not returned.
                if (note != null && note.topic == topic && !String.IsNullOrEmpty(note.text)) { found.Add(note.text); }
            }
            return found;
        }

        public static SurveyImportReport Of(CourseSurvey survey)
        {
            if (survey == null) { throw new ArgumentNullException("survey"); }
            // Attaches a new report on the first call, so later calls return that same instance.
            if (survey.report == null) { survey.report = new SurveyImportReport(); }
            return survey.report;
        }
    }

    public sealed class SurveyReportNote
    {
        public string topic = String.Empty;
        public string text = String.Empty;
    }

    public sealed class SurveyHoleReport
    {
        public int number;
        /// <summary>
        /// These attributes make the JSON writer leave out fields that are null, so only the facts
        /// recorded for a hole appear.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string tee;
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public int? teeSpots;
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string green;
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string fairway;
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string pin;
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string par;
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string survey;
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public int? surveyFilled;
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public List<string> notes;
    }
}
