/*
 * Holds one sensor reading, with its position, time and sent flag, as a SQLite row with an
 * auto-increment key. Its setters raise PropertyChanged so that bound views refresh. A computed
 * coordinate string depends on the two position fields, so their setters announce that string as
 * well. A small key/value settings type and its two-value key enum sit beside it.
 */
using Solvotor.Core.Models;
using Microsoft.Maui.Graphics.Text;
using System;
using System.ComponentModel;

namespace ObdaLia.Models
{
    public class SensorLog : INotifyPropertyChanged
    {
        private string _mac;
        private string _devName;
        private double _temperature;
        private double _moisture;
        private int _battery;
        private double _latitude;
        private double _longitude;
        private DateTime _timestamp;
        private bool _isSent;

        /// <summary>
        /// The SQLite library assigns this key on insert, so callers leave it unset for new rows.
        /// </summary>
        [SQLite.PrimaryKey, SQLite.AutoIncrement]
        public int Id { get; set; }

        public string Mac
        {
            get => _mac;
            set { _mac = value; OnPropertyChanged(nameof(Mac)); }
        }

        public string DevName
        {
            get => _devName;
            set { _devName = value; OnPropertyChanged(nameof(DevName)); }
        }

        public double Temperature
        {
            get => _temperature;
            set { _temperature = value; OnPropertyChanged(nameof(Temperature)); }
        }

        public double Moisture
        {
            get => _moisture;
            set { _moisture = value; OnPropertyChanged(nameof(Moisture)); }
        }

        public int Battery
        {
            get => _battery;
            set { _battery = value; OnPropertyChanged(nameof(Battery)); }
        }

        /// <summary>
        /// CoordinatesDisplay is empty when both coordinates are within 1e-7 of zero. Otherwise it
        /// shows both with six decimals, for example 37.9838 and 23.7275 give "37.983800;
        /// 23.727500" in the current culture.
        /// </summary>
        public double Latitude
        {
            get => _latitude;
            set
            {
                // Unlike the other setters, the position setters notify only on a real change. The
                // exact double comparison counts any tiny difference as a change.
                if (_latitude != value)
                {
                    _latitude = value;
                    OnPropertyChanged(nameof(Latitude));
                    OnPropertyChanged(nameof(CoordinatesDisplay)); // ← Ειδοποίησε τις αλλαγές στο UI
                }
            }
        }

        public double Longitude
        {
            get => _longitude;
            set
            {
                if (_longitude != value)
                {
                    _longitude = value;
                    OnPropertyChanged(nameof(Longitude));
                    OnPropertyChanged(nameof(CoordinatesDisplay)); // ← Ειδοποίησε τις αλλαγές στο UI
                }
            }
        }

        public DateTime Timestamp
        {
            get => _timestamp;
            set { _timestamp = value; OnPropertyChanged(nameof(Timestamp)); }
        }

        public bool IsSent
        {
            get => _isSent;
            set { _isSent = value; OnPropertyChanged(nameof(IsSent)); }
        }

        // Ιδιότητα για το Excel (Left: Latitude, Right: Longitude)
        public string CoordinatesDisplay => (Math.Abs(Latitude) < 0.0000001 && Math.Abs(Longitude) < 0.0000001) 
            ? string.Empty : $"{Latitude:F6}; {Longitude:F6}";

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// With no subscribers the null-conditional call does nothing, so setters can run before
        /// any view binds.
        /// </summary>
        protected void OnPropertyChanged(string propertyName) => 
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }


    /// <summary>
    /// Keys for Settings rows, each of which pairs one key with a free-form string value.
    /// </summary>
    public enum enSettKey
    {
        CustomerID,
        CustomerName

    }
    public class Settings
    {
        public enSettKey Key { get; set; }
        public string Value { get; set; }

    }

}
