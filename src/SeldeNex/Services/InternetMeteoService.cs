/*
 * Fetches current weather for the device position from the Open-Meteo forecast API and maps it
 * into a MeteoInfo. Coordinates come from MauiGeolocationService, and without them no request is
 * made. A non-success status, a missing current block and any exception all return null.
 */
using SeldeNex.Models.Domains;
using Newtonsoft.Json.Linq;
using System.Globalization;
using Microsoft.Maui.Devices.Sensors;

namespace SeldeNex.Services;

public class InternetMeteoService
{
    private readonly MauiGeolocationService _mauiGeolocationService = new();

    public async Task<MeteoInfo?> GetInternetMeteoInfo(CancellationToken cancellationToken = default)
    {
        Location? location = await _mauiGeolocationService.GetCoordsAsync(cancellationToken);

        if (location == null)
        {
            return null;
        }

        // double -> string (точка)
        string lat = location.Latitude
            .ToString(CultureInfo.InvariantCulture);
        string lon = location.Longitude
            .ToString(CultureInfo.InvariantCulture);

        // текущая погода по координатам
        // https://api.open-meteo.com/v1/forecast?latitude=52.52&longitude=13.41&current=temperature_2m&wind_speed_unit=ms
        string url = ("https://api.open-meteo.com/v1/forecast?" +
                    $"latitude={lat}&longitude={lon}" +
                    $"&current=temperature_2m,relative_humidity_2m,pressure_msl,wind_speed_10m,wind_direction_10m&wind_speed_unit=ms");

        try
        {
            using var httpClient = new HttpClient();
            using HttpResponseMessage response = await httpClient.GetAsync(url, cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                return null;
            }

            string json = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            JObject root = JObject.Parse(json);

            JToken? current = root["current"];
            if (current == null)
            {
                return null;
            }

            // Each absent field falls back to zero instead of failing, and humidity is narrowed to
            // byte. Wind speed is in metres per second because the query sets wind_speed_unit=ms.
            return new MeteoInfo
            {
                Latitude = (float)location.Latitude,
                Longitude = (float)location.Longitude,
                Temperature = current.Value<decimal?>("temperature_2m") ?? 0m,
                Humidity = (byte)(current.Value<int?>("relative_humidity_2m") ?? 0),
                Pressure = current.Value<decimal?>("pressure_msl") ?? 0m,
                WindSpeed = current.Value<decimal?>("wind_speed_10m") ?? 0m,
                WindDirection = current.Value<int?>("wind_direction_10m") ?? 0,
                IsEnabled = true,
            };
        }
        catch
        {
            // The bare catch also swallows cancellation, so a cancelled call returns null instead
            // of throwing.
            return null;
        }
    }
}
