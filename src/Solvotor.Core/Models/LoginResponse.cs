using System.Collections.Generic;

namespace Solvotor.Core.Models
{
    /// <summary>
    /// AdditionalInfo is keyed by string, so these names must be turned into strings for lookups.
    /// </summary>
    public enum EnLoginResponseAdditionalInfo
    {
        CompanyName = 0,
        CustomerID = 1,
        AllowGPS = 2,
    }

    public class LoginResponse
    {
        public int Status { get; set; }
        /// <summary>
        /// No initializer, so null until set.
        /// </summary>
        public string CompanyName { get; set; }
        public int CustomerId { get; set; }
        public int UserID { get; set; }

        //destintas info especificas para cada cliente, se declaran en el enum EnLoginResponseAdditionalInfo
        public Dictionary<string, string> AdditionalInfo { get; set; } = new Dictionary<string, string>();
    }
}
