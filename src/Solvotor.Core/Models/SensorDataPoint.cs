using System;
using Solvotor.Core.Attributes;

namespace Solvotor.Core.Models
{
    public class SensorDataPoint
    {
        /// <summary>
        /// Id is both key and auto-increment.
        /// </summary>
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }

        public string Mac { get; set; } = string.Empty;
        public string DevName { get; set; } = string.Empty;
        public int MeasurementTypeId { get; set; }
        public string Value { get; set; } = string.Empty; //lo manejo de esta manera para poder tener un valor generico que pueda ser cualquier cosa, luego en la DB hay que asegurarse de que el campo sea lo sufficientemente grande para guardar cualquier cosa
        public int Battery { get; set; } 
        /// <summary>
        /// Stays DateTime.MinValue if never set.
        /// </summary>
        public DateTime Timestamp { get; set; }
        /// <summary>
        /// Defaults to false, so every new point starts as not sent.
        /// </summary>
        public bool IsSent { get; set; }    
    }
}
