/*
 * Contract for a BLE scanner that reports each detected reading through an event and exposes
 * whether it is scanning.
 */
using Solvotor.Core.Models;
using ObdaLia.Models;
using System;

namespace ObdaLia.Services
{
    public interface IBleScanService
    {
        void StartScan(int scanPeriodSeconds, int scanIntervalSeconds);
        void StopScan();
        event Action<SensorLog> OnSensorDetected;
        bool IsScanning { get; }
    }
}
