/*
 * Notification whose Details is an array of LicenseUpdateNotificationDetails.
 */
namespace Unity.Licensing.Ipc.Notifications
{
    public class LicenseUpdateNotification : Notification<LicenseUpdateNotificationDetails[]>
    {
    }
}
