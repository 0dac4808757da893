using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using LannoRex.Core;
using Newtonsoft.Json;

namespace LannoRex.Connectors.CourseImport
{
    /// <summary>
    /// The record, kept beside the courses, of what the property-line sweep learned about each course file, so
    /// that a file is not looked at again before there is something to gain from it.
    /// </summary>
    public sealed class PropertyLineRecord
    {
        /// <summary>The record's file name in the courses' folder.</summary>
        public const string FileName = "property-lines.json";

        /// <summary>The only layout of the record there has been so far.</summary>
        public const int CurrentVersion = 1;

        /// <summary>
        /// How long a course whose map could not be reached waits before it is tried again.
        /// </summary>
        public static readonly TimeSpan NetworkRetryAfter = TimeSpan.FromHours(1);

        /// <summary>
        /// How long a course the map held nothing for waits before it is tried again, where its file has not
        /// changed in the meantime.
        /// </summary>
        public static readonly TimeSpan FailureRetryAfter = TimeSpan.FromDays(30);

        /// <summary>
        /// Dates stay as plain strings so the stamp written in "tried" comes back as written and is
        /// read by the entry itself, not turned into a DateTime by the reader.
        /// </summary>
        private static readonly JsonSerializerSettings s_settings = new JsonSerializerSettings
        {
            Formatting = Newtonsoft.Json.Formatting.Indented,
            NullValueHandling = NullValueHandling.Ignore,
            MissingMemberHandling = MissingMemberHandling.Ignore,
            DateParseHandling = DateParseHandling.None,
        };

        /// <summary>
        /// Field names are lower case because they are the keys in the file as written; renaming
        /// one leaves older records unread for that field.
        /// </summary>
        public int version = CurrentVersion;
        public System.Collections.Generic.List<PropertyLineRecordEntry> courses = new System.Collections.Generic.List<PropertyLineRecordEntry>
        {
        };

        /// <summary>
        /// What has been learned so far, or an empty record where there has been no sweep yet or where it
        /// cannot be read.
        /// </summary>
        public static PropertyLineRecord Load(string folder)
        {
            // Only read, access and JSON faults give an empty record; any other exception still
            // goes to the caller.
            try
            {
                string path = PathIn(folder);
                if (path == null || !File.Exists(path))
                {
                    return new PropertyLineRecord();
                }

                // A file holding the JSON null reads as no record, so an empty one takes its
                // place.
                PropertyLineRecord record = JsonConvert.DeserializeObject<PropertyLineRecord>(
                    File.ReadAllText(path), s_settings) ?? new PropertyLineRecord();
                // Entries without a file name are dropped on load, so Find and KeepOnly can
                // compare names without a null check of their own.
                record.courses = (record.courses ?? new System.Collections.Generic.List<PropertyLineRecordEntry>
                {
                }).Where(delegate(PropertyLineRecordEntry entry)
                {
                    return entry != null && !string.IsNullOrEmpty(entry.file);
                }).ToList();
                return record;
            }
            catch (Exception ex)
            {
                // An unreadable record is not fatal: the sweep starts over and every course
                // becomes due once more.
                if (!(ex is System.IO.IOException) && !(ex is System.UnauthorizedAccessException) && !(ex is Newtonsoft.Json.JsonException))
                {
                    throw;
                }

                GolfLog.Warn("Courses", "The record of the courses' property lines could not be read, so it starts again: "
                    + ex.Message);
                return new PropertyLineRecord();
            }
        }

        /// <summary>
        /// Writes the record into the folder through a temporary file. False where it could not be written.
        /// </summary>
        public bool Save(string folder)
        {
            string path = PathIn(folder);
            if (path == null)
            {
                return false;
            }

            // The record is written whole to a side file first, so a failed write leaves the
            // earlier record as it was.
            string temp = path + ".tmp";
            try
            {
                Directory.CreateDirectory(folder);
                File.WriteAllText(temp, JsonConvert.SerializeObject(this, s_settings));
                // File.Replace needs an existing target, so the first save moves the side file
                // into place instead.
                if (!File.Exists(path))
                {
                    File.Move(temp, path);
                }
                else
                {
                    try
                    {
                        // Passing null as the backup name keeps no copy of the old record.
                        File.Replace(temp, path, null);
                    }
                    catch (PlatformNotSupportedException)
                    {
                        // Where Replace is not offered, an overwriting copy stands in; a failure
                        // between the copy and the delete leaves the side file behind, and the
                        // next save overwrites it.
                        File.Copy(temp, path, true);
                        File.Delete(temp);
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                // As with Load, faults other than read or access faults still reach the caller.
                if (!(ex is System.IO.IOException) && !(ex is System.UnauthorizedAccessException))
                {
                    throw;
                }

                GolfLog.Warn("Courses", "The record of the courses' property lines could not be written: " + ex.Message);
                return false;
            }
        }

        /// <summary>Where the record is in a given folder, or null where none was given.</summary>
        public static string PathIn(string folder)
        {
            return string.IsNullOrEmpty(folder) ? null : Path.Combine(folder, FileName);
        }

        /// <summary>What is being recorded about one course, if a sweep has reached it at all.</summary>
        public PropertyLineRecordEntry Find(string file)
        {
            return courses.FirstOrDefault(delegate(PropertyLineRecordEntry entry)
            {
                // Names match whatever their case, the same rule KeepOnly and the sweep's waiting
                // set use.
                return string.Equals(entry.file, file, StringComparison.OrdinalIgnoreCase);
            });
        }

        /// <summary>
        /// Whether a sweep has anything to gain by looking at a course again: it has never looked, its map
        /// could not be reached an hour or more ago, its file has been edited since it was last looked at, or
        /// the map held nothing for it thirty days or more ago.
        /// </summary>
        public bool IsDue(string file, long bytes, DateTime writtenUtc, DateTime now)
        {
            PropertyLineRecordEntry entry = Find(file);
            if (entry == null)
            {
                return true;
            }

            // A file counts as unchanged only where both its length and its last-write ticks match
            // what was noted; either one differing makes it due.
            bool unchanged = entry.bytes == bytes && entry.writtenTicks == writtenUtc.Ticks;
            // An entry with no readable stamp counts as tried at the earliest time, so a "network"
            // or "failed" one is due at once.
            DateTime tried = entry.TriedUtc ?? DateTime.MinValue;
            switch (entry.state)
            {
                case "network":
                    // With NetworkRetryAfter of one hour, a course noted at 10:00 is due again
                    // from 11:00, whether or not its file changed.
                    return now - tried >= NetworkRetryAfter;

                case "line":
                case "approximate":
                case "left":
                    // A course with a line, an approximate one, or left as it was is looked at
                    // again only once its file changes.
                    return !unchanged;

                case "failed":
                    // A failure is due again as soon as the file changes, or thirty days after it
                    // was tried where it does not.
                    return !unchanged || now - tried >= FailureRetryAfter;

                default:
                    // A state this build does not know is looked at again.
                    return true;
            }
        }

        /// <summary>Records what the sweep made of a course, at the file as it was when the answer was had.</summary>
        public void Note(PropertyLineUpdateResult result, long bytes, DateTime writtenUtc, DateTime now)
        {
            // Skipped courses leave no mark, so they stay as due as they were before.
            if (result == null || string.IsNullOrEmpty(result.File) || result.Outcome == PropertyLineOutcome.Skipped)
            {
                return;
            }

            PropertyLineRecordEntry entry = Find(result.File);
            if (entry == null)
            {
                entry = new PropertyLineRecordEntry
                {
                    file = result.File
                };
                courses.Add(entry);
            }

            // Length and write time are those of the file after any write, so a line written by
            // the sweep does not make its own course due again.
            entry.bytes = bytes;
            entry.writtenTicks = writtenUtc.Ticks;
            entry.reason = result.Reason;
            entry.tried = PropertyLineRecordEntry.Stamp(now);
            if (result.Outcome == PropertyLineOutcome.Failed)
            {
                // A network failure is kept apart from other failures so it is retried after an
                // hour, not thirty days.
                entry.state = result.NetworkFailure ? "network" : "failed";
            }
            else if (result.Outcome == PropertyLineOutcome.Left)
            {
                entry.state = "left";
            }
            else if (result.Line == PropertyLineKind.Map)
            {
                entry.state = "line";
            }
            else if (result.Line == PropertyLineKind.Approximate)
            {
                entry.state = "approximate";
            }
            else
            {
                // A course that was neither failed nor left but got no line of either kind is
                // recorded as failed.
                entry.state = "failed";
            }
        }

        /// <summary>Forgets the courses the folder no longer holds.</summary>
        public void KeepOnly(System.Collections.Generic.IEnumerable<string> files)
        {
            // A null list of files empties the record.
            HashSet<string> there = new HashSet<string>(
                files ?? System.Linq.Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase);
            courses.RemoveAll(delegate(PropertyLineRecordEntry entry)
            {
                return !there.Contains(entry.file);
            });
        }
    }

    /// <summary>Which lines a course's elements describe.</summary>
    public sealed class PropertyLineSource
    {
        /// <summary>
        /// The course's outer rings in local metres, or empty where the course was not found.
        /// </summary>
        public System.Collections.Generic.List<double[]> Outline = new System.Collections.Generic.List<double[]>
        {
        };

        /// <summary>Holes in the course's area that lie within its outline.</summary>
        public System.Collections.Generic.List<double[]> Cutouts = new System.Collections.Generic.List<double[]>
        {
        };

        /// <summary>Holes in the course's area that start inside its outline.</summary>
        public System.Collections.Generic.List<double[]> EarlierCutouts;

        /// <summary>Whether the answer was incomplete and the named course was not found in it.</summary>
        public bool CutShort;

        /// <summary>Out-of-bounds areas, one polygon each.</summary>
        public System.Collections.Generic.List<double[]> OutAreas = new System.Collections.Generic.List<double[]>
        {
        };

        /// <summary>Out-of-bounds lines that are not closed.</summary>
        public System.Collections.Generic.List<double[]> OutLines = new System.Collections.Generic.List<double[]>
        {
        };

        public static PropertyLineSource From(System.Collections.Generic.IList<OsmElement> elements,
            string courseReference, LocalMap map, bool answerComplete = true)
        {
            PropertyLineSource source = new PropertyLineSource();
            // With no reference, or none matching, the outline and cutouts stay empty.
            OsmElement course = string.IsNullOrEmpty(courseReference) ? null
                : elements.FirstOrDefault(delegate(OsmElement element)
                {
                    return element.Reference == courseReference;
                });
            if (course != null)
            {
                source.Outline = OuterRings(course, map);
                // The earlier cutouts are filled only where the course was found; otherwise the
                // field stays null.
                source.Cutouts = InnerRings(course, map, source.Outline, out source.EarlierCutouts);
            }

            // CutShort is set only where an answer known to be incomplete lacks a named course; an
            // empty outline in a complete answer means the course is not there.
            source.CutShort = !answerComplete && !string.IsNullOrEmpty(courseReference) && source.Outline.Count == 0;

            foreach (OsmElement element in elements)
            {
                if (!element.Is("golf", "out_of_bounds"))
                {
                    continue;
                }

                // A closed way is an area, an open way of two points or more is a line, and a
                // relation goes to OuterRings, which uses only multipolygons and boundaries.
                if (element.Type == "way" && element.IsClosedWay)
                {
                    source.OutAreas.AddRange(OuterRings(element, map));
                }
                else if (element.Type == "way" && element.Geometry.Count >= 2)
                {
                    // Open lines are simplified with a tolerance of 0.5 in local metres and are
                    // not closed.
                    source.OutLines.Add(Planar.Simplify(CourseAssembler.ToLocal(element.Geometry, map), 0.5, false));
                }
                else if (element.Type == "relation")
                {
                    source.OutAreas.AddRange(OuterRings(element, map));
                }
            }

            return source;
        }

        /// <summary>
        /// The outer rings of a closed way or an area, leaving out pieces clipped at the map's edge.
        /// </summary>
        public static System.Collections.Generic.List<double[]> OuterRings(OsmElement element, LocalMap map)
        {
            System.Collections.Generic.List<double[]> rings = new System.Collections.Generic.List<double[]>();
            if (element == null)
            {
                return rings;
            }

            // A closed way cut at the map's edge gives no ring, since its shape there is not the
            // whole course.
            if (element.Type == "way" && element.IsClosedWay && !element.Clipped)
            {
                double[] ring = CourseAssembler.Ring(element.Geometry, map, 0.15);
                if (ring != null)
                {
                    rings.Add(ring);
                }

                return rings;
            }

            if (IsArea(element))
            {
                rings.AddRange(CourseAssembler.Stitch(element.Members.Where(delegate(OsmMember member)
                {
                    // Every member not marked inner, including those with no role, is taken as
                    // part of an outer ring.
                    return member.Role != "inner" && !member.Clipped;
                }), map, 0.15));
            }

            return rings;
        }

        /// <summary>Holes in an area that lie within one of its outer rings.</summary>
        public static System.Collections.Generic.List<double[]> InnerRings(OsmElement element, LocalMap map,
            System.Collections.Generic.List<double[]> outers)
        {
            System.Collections.Generic.List<double[]> earlier;
            return InnerRings(element, map, outers, out earlier);
        }

        /// <summary>
        /// The holes in an area that lie within one of its outer rings, and in <paramref name="earlier"/> the
        /// holes whose first point lies inside one of them.
        /// </summary>
        public static System.Collections.Generic.List<double[]> InnerRings(OsmElement element, LocalMap map,
            System.Collections.Generic.List<double[]> outers, out System.Collections.Generic.List<double[]> earlier)
        {
            earlier = new System.Collections.Generic.List<double[]>();
            if (element == null || !IsArea(element) || outers == null || outers.Count == 0)
            {
                return new System.Collections.Generic.List<double[]>();
            }

            System.Collections.Generic.List<double[]> held = new System.Collections.Generic.List<double[]>();
            foreach (double[] inner in CourseAssembler.Stitch(element.Members.Where(delegate(OsmMember member)
            {
                return member.Role == "inner" && !member.Clipped;
            }), map, 0.15))
            {
                // A hole is counted as held only where it lies wholly within some outer ring.
                if (outers.Any(delegate(double[] outer)
                {
                    return OutOfBounds.LiesWithin(inner, outer);
                }))
                {
                    held.Add(inner);
                }

                // Only the hole's first point is tested here, so a hole may be earlier without
                // being held, or the other way round.
                if (outers.Any(delegate(double[] outer)
                {
                    return Planar.Contains(outer, inner[0], inner[1]);
                }))
                {
                    earlier.Add(inner);
                }
            }

            return held;
        }

        /// <summary>
        /// Whether a ring holds the centre of any of the given shapes that has at least three points.
        /// </summary>
        public static bool HeldWaterEarlier(double[] ring, System.Collections.Generic.IEnumerable<double[]> water)
        {
            foreach (double[] area in water)
            {
                // Six numbers are three x,y points, the fewest a shape can have; shorter or null
                // ones are passed over.
                if (area == null || area.Length < 6)
                {
                    continue;
                }

                double cx, cy;
                Planar.Centroid(area, out cx, out cy);
                if (Planar.Contains(ring, cx, cy))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Only relations of type multipolygon or boundary are areas; closed ways are handled apart
        /// in OuterRings.
        /// </summary>
        private static bool IsArea(OsmElement element)
        {
            return element.Type == "relation" && (element.Is("type", "multipolygon") || element.Is("type", "boundary"));
        }
    }
}
