/*
 * Checks WeatherService against TestWeb. A point lookup leads to a stations list, and the listed
 * station's latest observation becomes the report after unit conversion. A second test shows that
 * a place outside the service area is refused with a WeatherException before any request is made.
 */
using System.Threading;
using LannoRex.Connectors.Weather;
using LannoRex.Core;
using Xunit;

namespace LannoRex.Connectors.Tests
{
    public class WeatherTests
    {
        [Fact]
        public void CurrentWeatherIsReadFromTheStationsObservation()
        {
            var web = new TestWeb()
                .On("/points/40.00,-75.00", "{\"properties\":{\"observationStations\":\"https://api.weather.gov/gridpoints/PHI/1,2/stations\"}}")
                .On("/gridpoints/PHI/1,2/stations", "{\"observationStations\":[\"https://api.weather.gov/stations/KPHL\"]}")
                .On("/stations/KPHL/observations/latest", "{\"properties\":{\"timestamp\":\"2026-06-01T17:00:00+00:00\",\"textDescription\":\"Light Rain\","
                    + "\"temperature\":{\"value\":18.5},\"relativeHumidity\":{\"value\":80},\"windSpeed\":{\"value\":36},\"windDirection\":{\"value\":270},"
                    + "\"barometricPressure\":{\"value\":101325},\"cloudLayers\":[]}}");

            // .Result blocks on the async call; TestWeb's tasks are already complete, so this
            // returns at once.
            WeatherReport report = new WeatherService(web).CurrentAsync(40.0, -75.0, 0.0, CancellationToken.None).Result;

            Assert.Equal(18.5, report.temperatureCelsius);
            // The 36 in the observation comes out as 10 m/s, the km/h to m/s factor of 3.6.
            Assert.Equal(10.0, report.windSpeedMps, 6);
            Assert.Equal(270.0, report.windFromDegrees);
            Assert.Equal(61, report.weatherCode);
            // 101325 Pa divided by 100 gives 1013.25 hPa.
            Assert.Equal(1013.25, report.surfacePressureHpa, 2);
            // Exactly three requests, in turn: point, stations list, latest observation.
            Assert.Equal(3, web.Asked.Count);
        }

        [Fact]
        public void PlacesOutsideTheServiceAreRefusedWithoutAsking()
        {
            var web = new TestWeb();
            // Wait wraps the failure in an AggregateException, so the WeatherException is its
            // inner exception.
            var error = Assert.Throws<System.AggregateException>(() => new WeatherService(web).CurrentAsync(48.85, 2.35, 0.0, CancellationToken.None).Wait());
            Assert.IsType<WeatherException>(error.InnerException);
            Assert.Empty(web.Asked);
        }
    }
}
