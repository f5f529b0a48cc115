/*
 * Plain record pairing a thing's ID with a timestamped data value.
 */
using System;

namespace Solvotor.Core.Models.DB
{
    public class TThingLOG
    {
        public string? mThingID { get; set; }
        public DateTime RecTimeStamp {  get; set; }
        public string? mThingDataValue { get; set; }
    }
}
