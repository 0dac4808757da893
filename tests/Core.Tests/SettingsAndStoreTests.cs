/*
 * Exercises the core stores against a temporary folder. Settings are written and read back, a
 * damaged settings file is set aside for defaults, and bad values are repaired on load. Course
 * files are saved, then loaded as a folder along with their problems, and the unit conversions are
 * checked. Each test instance gets a folder of its own, and Dispose removes it afterwards with
 * everything in it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using LannoRex.Core;
using Xunit;

namespace LannoRex.Core.Tests
{
    public sealed class SettingsAndStoreTests : IDisposable
    {
        /// <summary>
        /// A new GUID per instance, formatted with no hyphens, keeps runs from sharing files; the
        /// first test calls Save without creating the folder first.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "core-tests-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            // Guarded because the tests that only parse strings never create the folder; the
            // recursive delete also removes the course files and the .corrupt copy.
            if (Directory.Exists(_folder)) Directory.Delete(_folder, true);
        }

        [Fact]
        public void SettingsAreSavedAndLoadedBack()
        {
            string path = Path.Combine(_folder, SettingsStore.DefaultFileName);
            var settings = new LannoRexSettings { port = 1234, pins = PinChoice.Hard, keyLayout = KeyLayout.GsPro };
            settings.swingCamera.faceOnDevice = "Cam A";
            settings.swingCamera.resolution = SwingClipResolution.High;
            SettingsStore.Save(path, settings);

            LannoRexSettings loaded = SettingsStore.LoadOrCreate(path, new LannoRexSettings());

            Assert.Equal(1234, loaded.port);
            Assert.Equal(PinChoice.Hard, loaded.pins);
            Assert.Equal(KeyLayout.GsPro, loaded.keyLayout);
            Assert.Equal("Cam A", loaded.swingCamera.DeviceFor(SwingAngle.FaceOn));
            Assert.True(loaded.swingCamera.AnyCamera);
            // SizeOf reads the stored resolution as a pixel size, so High coming back as 1280 by
            // 720 shows the enum survived the round trip.
            SwingCameraSettings.SizeOf(loaded.swingCamera.resolution, out int width, out int height);
            Assert.Equal((1280, 720), (width, height));
        }

        [Fact]
        public void DamagedSettingsFileIsSetAsideAndDefaultsStand()
        {
            Directory.CreateDirectory(_folder);
            string path = Path.Combine(_folder, SettingsStore.DefaultFileName);
            // Truncated JSON: the swingCamera value and the outer object are never closed, so
            // parsing cannot succeed.
            File.WriteAllText(path, "{ \"port\": 99, \"swingCamera\": ");

            LannoRexSettings loaded = SettingsStore.LoadOrCreate(path, new LannoRexSettings());

            Assert.Equal(LannoRexSettings.DefaultPort, loaded.port);
            // The damaged text is expected beside it under a .corrupt suffix.
            Assert.True(File.Exists(path + ".corrupt"));
            // The original path now parses to the default port, so the defaults were written back
            // over it.
            Assert.Equal(LannoRexSettings.DefaultPort, SettingsStore.FromJson(File.ReadAllText(path), null).port);
        }

        [Fact]
        public void OutOfRangeValuesAreRepairedOnLoad()
        {
            // 70000 is past 65535, the largest TCP port; the device is null, NaN comes as a string
            // and keepClips is 9. Each is expected to come back repaired rather than rejected.
            LannoRexSettings loaded = SettingsStore.FromJson(
                "{ \"port\": 70000, \"swingCamera\": { \"faceOnDevice\": null, \"clipTimingSeconds\": \"NaN\", \"keepClips\": 9 } }", null);

            Assert.Equal(LannoRexSettings.DefaultPort, loaded.port);
            Assert.Equal(string.Empty, loaded.swingCamera.faceOnDevice);
            Assert.Equal(0.0, loaded.swingCamera.clipTimingSeconds);
            Assert.Equal(SwingClipKeep.Last50, loaded.swingCamera.keepClips);
        }

        [Fact]
        public void CourseStoreSavesLoadsAndReportsBadFiles()
        {
            // The slash cannot stand in a file name; the saved name drops it and turns the space
            // into a hyphen, as the assertion on NorthSouth-Links expects.
            var course = new CourseSpec { name = "North/South Links", holes = new List<HoleSpec> { new HoleSpec { par = 3, lengthMeters = 150 } } };
            course.Sanitize();
            string path = CourseStore.Save(_folder, course);
            // Two more files in the folder: one that is not JSON at all, and one that is valid but
            // has no holes. Neither may appear among the loaded courses, and each must show up as
            // its own problem kind.
            File.WriteAllText(Path.Combine(_folder, "broken" + CourseStore.Extension), "{ not json");
            File.WriteAllText(Path.Combine(_folder, "Empty.course.json"), "{ \"name\": \"Empty\", \"holes\": [] }");

            CourseFolderLoad load = CourseStore.LoadFolder(_folder);

            Assert.Equal("NorthSouth-Links.course.json", Path.GetFileName(path));
            CourseSpec read = Assert.Single(load.Courses);
            Assert.True(CourseStore.Same(course, read));
            Assert.Equal(3, read.Par);
            Assert.Contains(load.Problems, p => p.Kind == CourseFileProblemKind.Unreadable);
            Assert.Contains(load.Problems, p => p.Kind == CourseFileProblemKind.NoHoles && p.Stem == "Empty");
        }

        [Fact]
        public void UnitsConvert()
        {
            // Round trips and exact constants: 100 yd is 91.44 m, 100 mph is 44.704 m/s and 100 °C
            // is 212 °F; the last argument is the number of decimal places compared.
            Assert.Equal(100.0, UnitConversion.MetersToYards(UnitConversion.YardsToMeters(100.0)), 9);
            Assert.Equal(91.44, UnitConversion.YardsToMeters(100.0), 9);
            Assert.Equal(44.704, UnitConversion.MphToMps(100.0), 9);
            Assert.Equal(Math.PI, UnitConversion.DegToRad(180.0), 12);
            Assert.Equal(1000.0, UnitConversion.RadPerSecToRpm(UnitConversion.RpmToRadPerSec(1000.0)), 9);
            Assert.Equal(212.0, UnitConversion.CelsiusToFahrenheit(100.0), 9);
            Assert.Equal(UnitConversion.MetersToYards(50.0), UnitConversion.MetersTo(DistanceUnit.Yards, 50.0), 12);
            Assert.Equal(50.0, UnitConversion.ToMeters(DistanceUnit.Meters, 50.0), 12);
        }
    }
}
