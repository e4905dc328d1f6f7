/*
 * Plain data holder pairing a device name with its address.
 */
namespace SeldeNex.Data
{
    public class DeviceEntity
    {
        public string Name { get; set; }
        public string Address { get; set; }
    }
}
