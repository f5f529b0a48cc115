namespace ObdaLia;

// 1. enPrefs για το Android system (string keys)
enum ENPrefs
{
    /// <summary>
    /// Values are implicit, so reordering members changes their numbers.
    /// </summary>
    DeviceID,
    DeviceName,
    CustomerID,
    CustomerName,
    RecordingInterval,
    LocalDaysToKeep,
    ApiSyncInterval,
    IsRecording,
    AllowGps,
    UserID

}
