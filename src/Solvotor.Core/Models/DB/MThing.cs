/*
 * Plain data record for one thing's settings: identity and description, timing periods, control
 * flags, version and device data, and last user and date. Several members have initializers, so a
 * new instance already holds values such as 20 and 30 for the two BLE periods and 15 for
 * MinPeriodMin.
 */
using System;

namespace Solvotor.Core.Models.DB
{
    public class MThing
    {
        public string? mThingID {  get; set; }
        public string? mThingType {  get; set; }
        public string? mThingDescr { get; set; }
        public string? Comm {  get; set; }
        public int? DataPeriodSec {  get; set; }
        public int? SensTempReqSec { get; set; } = 5;
        public int BLEScanPerSEC { get; set; } = 20;
        public int BLEReqPerSEC { get; set; } = 30;

        public int? RebootDevice { get; set; } = 0;
        public int? StoreMode { get; set; } = 0;
        public string? ThVersion { get; set; }
        public string? DevData { get; set; }
        public short MinPeriodMin { get; set; } = 15;
        public int? LastUser { get; set; }

        /// <summary>
        /// Set from local time when the object is constructed, not when it is stored.
        /// </summary>
        public DateTime? Lastdate { get; set; } = DateTime.Now;
    }
}
