using Microsoft.Maui.ApplicationModel;

namespace SeldeNex.Services;

using Microsoft.Maui.Devices.Sensors;

public class MauiGeolocationService
{
    /// <summary>
    /// Возвращает текущие координаты устройства.
    /// Если их не удалось получить — пробует взять последние известные.
    /// При ошибках/запреченных правах вернёт null.
    /// </summary>
    public async Task<Location?> GetCoordsAsync(CancellationToken cancellationToken = default)
    {
        // 1) Проверка прав
        PermissionStatus status = await Permissions.CheckStatusAsync<Permissions.LocationWhenInUse>();
        if (status != PermissionStatus.Granted)
        {
            status = await Permissions.RequestAsync<Permissions.LocationWhenInUse>();
            if (status != PermissionStatus.Granted)
            {
                return null;
            }
        }

        try
        {
            // 2) Пробуем актуальные координаты
            GeolocationRequest request = new GeolocationRequest(GeolocationAccuracy.Best, TimeSpan.FromSeconds(10));
            var location = await Geolocation.Default.GetLocationAsync(request, cancellationToken);
            if (location != null)
            {
                return location;
            }
        }
        catch (FeatureNotEnabledException)
        {
            // геолокация выключена, попробуем взять последние известные
        }
        catch (PermissionException)
        {
            return null;
        }
        catch
        {
            // Игнорируем, попробуем взять последние известные
        }

        try
        {
            // 3) Фолбэк — последние известные координаты
            return await Geolocation.Default.GetLastKnownLocationAsync();
        }
        catch
        {
            return null;
        }
    }
}
