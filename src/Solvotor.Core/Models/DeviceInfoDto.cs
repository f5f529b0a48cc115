/*
 * Holds a device's Mac and Description as settable strings, with no checks or defaults.
 */
namespace Solvotor.Core.Models
{
    public class DeviceInfoDto
    {
        public string Mac { get; set; }
        public string Description { get; set; }
    }
}
