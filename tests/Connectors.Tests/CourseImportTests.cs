/*
 * Checks the course import against canned web answers. These are a small golf map built from metre
 * offsets, a flat elevation tile written as a PNG by hand, and a fake web client that records what
 * was asked. The import turns them into a CourseSpec. Later tests reuse the same answers to check
 * the source cache, the property-line sweep, and ready courses and relayed requests through a
 * loopback game server. Two further tests cover retries on busy answers and the TIFF reader.
 * Import blocks on .Result, so a failure inside it surfaces as an AggregateException.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using LannoRex.Connectors.CourseImport;
using LannoRex.Core;
using Xunit;

namespace LannoRex.Connectors.Tests
{
    public class CourseImportTests
    {
        /// <summary>
        /// The map's origin in degrees, and the height every tile pixel encodes, so that the
        /// import's base height can be checked.
        /// </summary>
        const double Lat = 56.0, Lon = -3.0;
        const double Ground = 100.0;

        /// <summary>
        /// Turns metre offsets from the origin into a JSON lat/lon pair. It uses 111320 m per
        /// degree of latitude, scaled by cos(56°) ≈ 0.559 for longitude: 350 m north adds about
        /// 0.003144°, and 140 m east about 0.00225°. Invariant culture keeps the decimal point a
        /// dot on any machine locale.
        /// </summary>
        static string Point(double north, double east)
        {
            double lat = Lat + north / 111320.0, lon = Lon + east / (111320.0 * Math.Cos(Lat * Math.PI / 180.0));
            return string.Format(CultureInfo.InvariantCulture, "{{\"lat\":{0:F7},\"lon\":{1:F7}}}", lat, lon);
        }

        /// <summary>
        /// Builds an Overpass-style way element. The metres are read in pairs, north then east, one
        /// pair per point.
        /// </summary>
        static string Way(long id, string tags, params double[] metres)
        {
            var points = new List<string>();
            for (int i = 0; i < metres.Length; i += 2) points.Add(Point(metres[i], metres[i + 1]));
            return "{\"type\":\"way\",\"id\":" + id + ",\"tags\":{" + tags + "},\"geometry\":[" + string.Join(",", points) + "]}";
        }

        /// <summary>
        /// Five points: the four corners of a square of side 2·half around the centre, with the
        /// first corner repeated to close the ring.
        /// </summary>
        static string Square(long id, string tags, double north, double east, double half)
        {
            return Way(id, tags, north - half, east - half, north - half, east + half, north + half, east + half, north + half, east - half, north - half, east - half);
        }

        // Two holes side by side with their greens, inside the course's own outline.
        static string CourseMap()
        {
            // The outline runs from 80 m south and west of the origin to 420 m north and 140 m
            // east. Hole 1 runs 350 m north along east 0, and hole 2 runs back south along east
            // 60. Each hole has a 28 m green square at its far end.
            return "{\"elements\":[" + string.Join(",",
                Way(100, "\"leisure\":\"golf_course\",\"name\":\"Test Links\"", -80, -80, -80, 140, 420, 140, 420, -80, -80, -80),
                Way(1, "\"golf\":\"hole\",\"ref\":\"1\",\"par\":\"4\"", 0, 0, 350, 0),
                Way(2, "\"golf\":\"hole\",\"ref\":\"2\",\"par\":\"4\"", 350, 60, 0, 60),
                Square(11, "\"golf\":\"green\"", 350, 0, 14),
                Square(12, "\"golf\":\"green\"", 0, 60, 14)) + "]}";
        }

        // A terrarium tile: every pixel at the same height.
        static byte[] Tile()
        {
            // Each of the 256 rows starts with a 0 filter byte, meaning no filtering, followed by
            // one RGB triple per pixel. The rows are zlib-compressed and wrapped in signature,
            // header, data and end chunks.
            ElevationTiles.Encode(Ground, out byte r, out byte g, out byte b);
            var raw = new MemoryStream();
            for (int y = 0; y < 256; y++)
            {
                raw.WriteByte(0);
                for (int x = 0; x < 256; x++) { raw.WriteByte(r); raw.WriteByte(g); raw.WriteByte(b); }
            }
            var packed = new MemoryStream();
            // leaveOpen keeps packed usable after the compressor is disposed, and that disposal is
            // what flushes the last compressed bytes into it.
            using (var z = new ZLibStream(packed, CompressionLevel.Fastest, true)) raw.WriteTo(z);
            var png = new MemoryStream();
            png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
            void Chunk(string type, byte[] body)
            {
                png.Write(new[] { (byte)(body.Length >> 24), (byte)(body.Length >> 16), (byte)(body.Length >> 8), (byte)body.Length });
                png.Write(Encoding.ASCII.GetBytes(type));
                png.Write(body);
                png.Write(new byte[4]);
            }
            Chunk("IHDR", new byte[] { 0, 0, 1, 0, 0, 0, 1, 0, 8, 2, 0, 0, 0 });
            Chunk("IDAT", packed.ToArray());
            Chunk("IEND", new byte[0]);
            return png.ToArray();
        }

        static CourseSearchResult Search()
        {
            // The search box spans about 111 m south to 445 m north. At about 62250 m per degree
            // of longitude here, it spans about 125 m west to 187 m east of the origin, enclosing
            // the whole course outline.
            return new CourseSearchResult
            {
                Name = "Test Links", Reference = "way/100", Latitude = Lat + 0.0015, Longitude = Lon,
                South = Lat - 0.001, North = Lat + 0.004, West = Lon - 0.002, East = Lon + 0.003,
            };
        }

        // The public services as the import reads them: the course map, empty surroundings, the tiles.
        static TestWeb Services()
        {
            // Three canned answers: the course map for the golf-course query, an empty element
            // list for requests matching interpreter, and a generated tile for any terrarium
            // address.
            return new TestWeb()
                .On("leisure\"=\"golf_course", CourseMap())
                .On("interpreter", "{\"elements\":[]}")
                .On("/terrarium/", form => Tile());
        }

        internal static ImportResult Import(IWebClient web)
        {
            return new CourseImportService(web).ImportAsync(Search(), null, CancellationToken.None).Result;
        }

        [Fact]
        public void MapAndTilesBecomeACourse()
        {
            var web = Services();
            ImportResult result = Import(web);

            CourseSpec course = Assert.Single(result.Courses);
            Assert.Equal("Test Links", course.name);
            Assert.Equal(new[] { 4, 4 }, course.holes.Select(hole => hole.par));
            Assert.InRange(course.holes[0].lengthMeters, 300, 400);
            Assert.Equal("way/100", course.survey.sourceId);
            // The flat 100 m tile must come back as the terrain's base height, compared at zero
            // decimal places.
            Assert.Equal(Ground, course.survey.terrain.baseHeight, 0);
            Assert.Contains(course.survey.areas, area => area.kind == SurveyAreaKind.Green);
            Assert.Contains(web.Asked, url => url.Contains("/terrarium/"));
        }

        [Fact]
        public void ABuildingGoesToTheHoleItStandsBesideWhenAnEarlierHoleHasNoLine()
        {
            // The terrain grid has 41 columns and 61 rows of 10 m cells starting 200 m south and
            // west of the origin, so the building at 150 m north, 40 m east lies well within it.
            // Hole 1 has no line at all, and the building must still be given to hole 2, whose
            // line runs beside it.
            var survey = new CourseSurvey { latitude = Lat, longitude = Lon };
            survey.terrain = new SurveyTerrain { west = -200, south = -200, cellSize = 10, columns = 41, rows = 61 };
            survey.holes.Add(new SurveyHole { number = 1 });
            survey.holes.Add(new SurveyHole { number = 2, line = "0,0 0,350" });
            var elements = OverpassJson.Parse("{\"elements\":[" + Square(21, "\"building\":\"yes\"", 150, 40, 6) + "]}");
            CourseSurroundings.Add(new CourseSpec { survey = survey }, elements);
            Assert.Equal(2, Assert.Single(survey.areas, area => area.kind == SurveyAreaKind.Building).hole);
        }

        [Fact]
        public void SourceCacheIsKeptRebuiltAndCleared()
        {
            ImportResult imported = Import(Services());
            // A fresh GUID in the folder name keeps each run's folder its own.
            string folderPath = Path.Combine(Path.GetTempPath(), "lannorex-source-" + Guid.NewGuid().ToString("N"));
            var folder = new DiskSourceFolder(folderPath);
            try
            {
                SourceCache.Save(folder, imported.Sources);
                Assert.True(SourceCache.Exists(folder));
                Assert.True(SourceCache.TryReadHead(folder, out CourseSearchResult head, out _));
                Assert.Equal("way/100", head.Reference);

                ImportSources kept = SourceCache.Load(folder);
                Assert.Equal(imported.Sources.Count, kept.Count);
                // The kept answers rebuild the same course with no service asked.
                ImportResult rebuilt = CourseImportService.RebuildAsync(kept, null, CancellationToken.None).Result;
                Assert.Equal(CourseStore.Fingerprint(imported.Courses[0]), CourseStore.Fingerprint(rebuilt.Courses[0]));

                SourceCache.Delete(folder);
                Assert.False(SourceCache.Exists(folder));
            }
            finally
            {
                if (Directory.Exists(folderPath)) Directory.Delete(folderPath, true);
            }
        }

        [Fact]
        public void PropertyLinesAreSweptIntoTheCourseFiles()
        {
            CourseSpec course = Import(Services()).Courses[0];
            // As an older import left it: no line of its own.
            course.survey.propertyLine = null;
            course.survey.boundary = null;
            course.survey.boundaryCutouts = null;
            string folder = Path.Combine(Path.GetTempPath(), "lannorex-lines-" + Guid.NewGuid().ToString("N"));
            try
            {
                string file = CourseStore.Save(folder, course);
                // This web client answers only requests containing out_of_bounds, and answers them
                // with the same course map.
                var web = new TestWeb().On("out_of_bounds", CourseMap());
                // Wait is replaced by an already completed task, so the sweep never actually
                // pauses.
                var sweep = new PropertyLineSweep(folder, new PropertyLineUpdate(web)) { Wait = (delay, token) => Task.CompletedTask };

                PropertyLineSweepResult result = sweep.RunAsync(CancellationToken.None).Result;

                PropertyLineUpdateResult done = Assert.Single(result.Courses);
                Assert.Equal(PropertyLineOutcome.Added, done.Outcome);
                Assert.Equal(1, result.LinesAdded);
                // The course file is rewritten with a backup kept beside it, and the record marks
                // the file's state as line.
                Assert.True(File.Exists(done.Backup));
                CourseSpec written = CourseStore.FromJson(File.ReadAllText(Path.Combine(folder, done.File)));
                Assert.Equal(PropertyLineKind.Map, PropertyLineUpdate.KindOf(written.survey));
                Assert.Equal("line", PropertyLineRecord.Load(folder).Find(done.File).state);

                // Recorded: the next sweep has nothing due and asks nothing.
                int asked = web.Asked.Count;
                Assert.Empty(sweep.RunAsync(CancellationToken.None).Result.Courses);
                Assert.Equal(asked, web.Asked.Count);
            }
            finally
            {
                if (Directory.Exists(folder)) Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void ServerRoutesServeTheReadyCourseAndTheMap()
        {
            ImportResult ready = Import(Services());
            byte[] pack = ReadyCourse.Pack(ready, new ReadyCourse.Head { Reference = "way/100" });
            TestWeb services = Services();

            // Binding to port 0 lets the system pick a free port. The probe is stopped at once so
            // the HttpListener can take that port for the game's server.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            string server = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            var listener = new HttpListener();
            listener.Prefixes.Add(server + "/");
            listener.Start();
            var paths = new List<string>();
            // The game's server on loopback: its ready courses, and the map and measurements it relays.
            Task.Run(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    // Stopping the listener makes GetContext throw, which ends this loop and its
                    // task.
                    try { context = listener.GetContext(); } catch (HttpListenerException) { return; }
                    string path = context.Request.Url.AbsolutePath;
                    lock (paths) paths.Add(path);
                    byte[] body = null;
                    // Any failure while relaying leaves body null and is answered with 500, rather
                    // than ending the loop.
                    try
                    {
                        // Ready packs are served at ReadyCourse.Path plus the reference. A map
                        // query's POST body is passed on to the canned web as an Overpass form,
                        // and a source fetch passes on the url query value.
                        if (path == ReadyCourse.Path + "way/100") body = pack;
                        else if (path == ServerMapClient.OverpassPath)
                            body = Encoding.UTF8.GetBytes(services.PostFormAsync(CourseImportService.OverpassUrl,
                                new StreamReader(context.Request.InputStream).ReadToEnd(), CancellationToken.None).Result);
                        else if (path == ServerMapClient.SourcePath)
                            body = services.GetBytesAsync(context.Request.QueryString["url"], CancellationToken.None).Result;
                    }
                    catch (Exception) { }
                    context.Response.StatusCode = body == null ? 500 : 200;
                    if (body != null) context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                }
            });
            try
            {
                using (var http = new HttpWebClient("test"))
                {
                    // Both calls go through the game's server: ReadyAsync fetches the packed
                    // course, and ImportAsync builds a fresh one from relayed answers. The
                    // recorded paths then confirm that both relay routes were used.
                    var service = CourseImportService.ThroughServer(http, server);
                    ImportResult fetched = service.ReadyAsync(Search(), null, CancellationToken.None).Result;
                    Assert.Equal(CourseStore.Fingerprint(ready.Courses[0]), CourseStore.Fingerprint(fetched.Courses[0]));

                    ImportResult imported = service.ImportAsync(Search(), null, CancellationToken.None).Result;
                    Assert.Equal(2, imported.Courses[0].holes.Count);
                }
                Assert.Contains(ServerMapClient.OverpassPath, paths);
                Assert.Contains(ServerMapClient.SourcePath, paths);
            }
            finally
            {
                listener.Stop();
            }
        }

        [Fact]
        public void BusyPlacesAreAskedAgainAfterTheWaitTheyNameUpToTwentySeconds()
        {
            int tries = 0;
            var web = new TestWeb().On("example.org/a", form =>
            {
                tries++;
                // The 429 names a one-minute wait, but the retry waits 20 seconds, the cap. The
                // 503 names no wait and gets one between 2 and 2.5 seconds.
                if (tries == 1) throw new WebStatusException(429, "Too Many Requests", string.Empty, TimeSpan.FromMinutes(1));
                if (tries == 2) throw new WebStatusException(503, "Service Unavailable", string.Empty);
                return Encoding.UTF8.GetBytes("ok");
            });
            var waits = new List<TimeSpan>();
            // The injected wait records each delay and returns at once, so the test never sleeps.
            var retrying = new RetryingWebClient(web, (wait, token) => { waits.Add(wait); return Task.CompletedTask; });

            Assert.Equal("ok", retrying.GetStringAsync("https://example.org/a", CancellationToken.None).Result);
            Assert.Equal(TimeSpan.FromSeconds(20), waits[0]);
            Assert.InRange(waits[1].TotalSeconds, 2.0, 2.5);
            // A refusal that is not a busy place is not asked again.
            web.On("example.org/b", form => throw new WebStatusException(404, "Not Found", string.Empty));
            // .Result wraps the 404's exception in an AggregateException. No wait is added, so the
            // count stays at the two from before.
            Assert.Throws<AggregateException>(() => retrying.GetStringAsync("https://example.org/b", CancellationToken.None).Result);
            Assert.Equal(2, waits.Count);
        }

        [Fact]
        public void TiffTagsAreReadInlineAndFromTheirOffsets()
        {
            // A 2 x 2 float image in two strips; the strips' offsets and counts hold two longs each,
            // too many for the entry itself.
            var file = new MemoryStream();
            var w = new BinaryWriter(file);
            w.Write(new byte[] { 0x49, 0x49, 42, 0 });
            // The first directory starts at byte 8, right after these eight header bytes.
            w.Write(8u);
            // Each entry is written as tag, type, count and value. The directory spans 2 + 9 × 12
            // + 4 bytes and ends at 122, well before the data written from 200.
            var entries = new (ushort tag, ushort type, uint count, uint value)[]
            {
                (0x100, 3, 1, 2), (0x101, 3, 1, 2), (0x102, 3, 1, 32), (0x103, 3, 1, 1),
                (0x111, 4, 2, 200), (0x115, 3, 1, 1), (0x116, 3, 1, 1), (0x117, 4, 2, 208), (0x153, 3, 1, 3),
            };
            w.Write((ushort)entries.Length);
            foreach (var e in entries) { w.Write(e.tag); w.Write(e.type); w.Write(e.count); w.Write(e.value); }
            w.Write(0u);
            // The two strip offsets, 216 and 224, go at 200, and the two byte counts, 8 each, go
            // at 208. The floats follow from 216, two per strip.
            file.Position = 200;
            w.Write(216u); w.Write(224u);
            w.Write(8u); w.Write(8u);
            w.Write(1.5f); w.Write(2.5f); w.Write(3.5f); w.Write(4.5f);

            FloatImage image = TiffReader.Decode(file.ToArray());

            Assert.Equal(2, image.Width);
            Assert.Equal(new[] { 1.5f, 2.5f, 3.5f, 4.5f }, image.Values);
        }
    }
}
