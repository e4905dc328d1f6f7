/*
 * Holds a discovered device's identity and GATT identifiers, and formats its address for display.
 */
namespace SeldeNex.Interfaces
{
    public class BluetoothDeviceInfo
    {
        public string Address { get; set; } = null!;

        public string Name { get; set; } = null!;

        public string ServiceUuid { get; set; }

        public string CharacteristicUuid { get; set; }

        public string GetMacAddress()
        {
            if (string.IsNullOrEmpty(Address))
            {
                return "";
            }

            if (Address.Length < 12)
            {
                return "";
            }

            // Takes the last 12 characters and adds colons, so "001A2B3C4D5E" becomes
            // "00:1A:2B:3C:4D:5E".
            return Address[^12..].Insert(2, ":").Insert(5, ":").Insert(8, ":").Insert(11, ":").Insert(14, ":");
        }
    }
}
