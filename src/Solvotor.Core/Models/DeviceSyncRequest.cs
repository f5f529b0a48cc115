/*
 * Pairs a DeviceId with a list of SensorDataPoint values, neither of them checked nor defaulted.
 */
using System.Collections.Generic;

namespace Solvotor.Core.Models
{
    public class DeviceSyncRequest
    {
        public string DeviceId { get; set; }
        public List<SensorDataPoint> DataPoints { get; set; }
    }
}
