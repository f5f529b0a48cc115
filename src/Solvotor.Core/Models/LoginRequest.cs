/*
 * Login payload of credentials and device identity, plus a string-keyed dictionary for further
 * details; the enum numbers four kinds of device detail from 0 to 3.
 */
using System.Collections.Generic;

namespace Solvotor.Core.Models
{
    public enum EnLoginRequestAdditionalInfo
    {
        DeviceID = 0,
        DeviceName = 1,
        AppVersion = 2,
        DeviceType = 3
    }

    public class LoginRequest
    {
        public string Username { get; set; }
        public string Password { get; set; }
        public string DeviceID { get; set; }
        public string DeviceName { get; set; }
        public string thVersion { get; set; }

        /// <summary>
        /// Starts empty rather than null, so entries can be added directly.
        /// </summary>
        public Dictionary<string, string> AdditionalInfo { get; set; } = new Dictionary<string, string>();
    }
}
