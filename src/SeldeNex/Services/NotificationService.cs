/*
 * Declares an OnNotify event that delivers a string message to subscribers.
 */
namespace SeldeNex.Services;

public class NotificationService
{
    public event Action<string>? OnNotify;
}
