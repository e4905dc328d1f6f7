using Android;

namespace SeldeNex.Helpers
{
    public static class CheckAndroidPermissionStatus
    {
        /// <summary>
        /// Non-Android platforms return true without asking.
        /// </summary>
        public static async Task<bool> CheckBluetooth()
        {

            if (DeviceInfo.Platform != DevicePlatform.Android)
            {
                return true;

            }
            // On Android 12 and above, scan and connect are runtime permissions and must be
            // granted explicitly.
            if (DeviceInfo.Version.Major >= 12)

            {


                //Check whether you have authorized

                var status = await Permissions.CheckStatusAsync<MyBluetoothPermission>();

                if (status != PermissionStatus.Granted)

                {
                    //Request user's authorization
                    if (Permissions.ShouldShowRationale<MyBluetoothPermission>())

                    {



                        // If the user cancels the rationale dialog, false is returned and no
                        // request is made.
                        if (!await Shell.Current.DisplayAlert("needPermission ", "Requires permission to scan and connect to Bluetooth", "go", "cancel"))
                        {
                            return false;
                        }
                    }

                    //Request permission
                    status = await Permissions.RequestAsync<MyBluetoothPermission>();

                    //Determine if there is permission
                    if (status != PermissionStatus.Granted)

                    {
                        // Reached when the user denies the request, whether or not a rationale was
                        // shown.
                        await Shell.Current.DisplayAlert("needPermission", "The function is temporarily unavailable because the permission is not obtained", "ok");

                        return false;

                    }

                }


            }
            else if (Platform.CurrentActivity != null)
            {

                // Below Android 12 the request is only fired, with request code 102. The answer
                // arrives in the activity callback, and this method returns true without waiting.
                // With no current activity, nothing is requested.
                Platform.CurrentActivity.RequestPermissions(
                new string[] { Manifest.Permission.Bluetooth, Manifest.Permission.AccessFineLocation }, 102);
            }


            return true;
        }

        /// <summary>
        /// Follows the same check, rationale and request sequence as CheckBluetooth, but for
        /// location while in use.
        /// </summary>
        public static async Task<bool> CheckLocation()
        {
            if (DeviceInfo.Platform != DevicePlatform.Android)
            {
                return true;
            }
            // 检查是否已经授权

            var status = await Permissions.CheckStatusAsync<Permissions.LocationWhenInUse>();

            if (status != PermissionStatus.Granted)

            {


                // 请求用户授权
                if (Permissions.ShouldShowRationale<Permissions.LocationWhenInUse>())

                {



                    if (!await Shell.Current.DisplayAlert("needPermission", "Bluetooth requires location information to work", "go", "cancel"))
                    {
                        return false;
                    }
                }


                // 请求权限
                status = await Permissions.RequestAsync<Permissions.LocationWhenInUse>();

                // 判断是否已有权限
                if (status != PermissionStatus.Granted)

                {
                    await Shell.Current.DisplayAlert("needPermission", "The function is temporarily unavailable because the permission is not obtained", "ok");

                    return false;

                }

            }



            return true;
        }
    }


    public class MyBluetoothPermission : Permissions.BasePlatformPermission

    {
        /// <summary>
        /// Both entries are runtime permissions, so RequestAsync prompts for them together.
        /// </summary>
#if ANDROID
        public override (string androidPermission, bool isRuntime)[] RequiredPermissions => [

        (Manifest.Permission.BluetoothScan, true),
            (Manifest.Permission.BluetoothConnect, true),
        ];
#endif

    }
}
