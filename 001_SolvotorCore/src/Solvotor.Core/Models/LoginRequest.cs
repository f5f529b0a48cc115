namespace Solvotor.Core.Models
{
    public enum EnLoginRequestAdditionalInfo
    {
        DeviceID = 0,
        DeviceName = 1,
        AppVersion = 2,
        DeviceType = 3
    }
}
