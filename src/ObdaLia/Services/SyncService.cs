/*
 * Uploads unsent local readings to the server in batches of 100 and prunes old uploaded ones. A
 * sync runs when called, and also two seconds after connectivity returns to Internet. A semaphore
 * lets only one sync run at a time. Failures are swallowed, and the readings stay unsent for the
 * next run.
 */
using Solvotor.Core.Models;
using Microsoft.Maui.Devices;
using System.Threading;

namespace ObdaLia.Services
{
    public class SyncService
    {
        private readonly LocalDbService _dbService;
        private readonly ApiService _apiService;
        /// <summary>
        /// Has one slot. WaitAsync(0) in PerformSyncAsync makes a second caller return at once
        /// instead of queuing.
        /// </summary>
        private readonly System.Threading.SemaphoreSlim _syncSemaphore = new System.Threading.SemaphoreSlim(1, 1);
        public SyncService(LocalDbService dbService, ApiService apiService)
        {
            _dbService = dbService;
            _apiService = apiService;
            // Subscribing in the constructor means automatic syncing starts as soon as the service
            // is created.
            Connectivity.Current.ConnectivityChanged += OnConnectivityChanged;
        }
        public async Task<int> GetUnsyncedCountAsync()
        {
            try
            {
                return await _dbService.GetUnsentCountAsync();
            }
            catch (Exception ex)
            {
                
                return 0;
            }
        }
        public async Task PerformSyncAsync()
        {
            if (!await _syncSemaphore.WaitAsync(0))
            {
                return;
            }
            try
            {
                // The early returns here skip both the upload and the cleanup, and finally still
                // releases the semaphore.
                if (Connectivity.Current.NetworkAccess != NetworkAccess.Internet) return;

                // Only checked for presence and never sent; the upload carries DeviceID instead.
                var customerId = Preferences.Default.Get("CustomerID", string.Empty);
                if (string.IsNullOrEmpty(customerId)) return;

                bool hasMoreData = true;
                while (hasMoreData)
                {
                    // Παίρνουμε όσα έμειναν μέχρι το όριο του batch (100)
                    var unsent = await _dbService.GetUnsentPointsBatchAsync(100);
                    
                    if (unsent == null || unsent.Count == 0)
                    {
                        break; // Έφτασε στο μηδέν
                    }

                    var syncRequest = new DeviceSyncRequest
                    {
                        DeviceId = Preferences.Default.Get("DeviceID","NA"),
                        DataPoints = unsent
                    };

                    bool success = await _apiService.SyncSensorDataAsync(syncRequest);
                    
                    if (success)
                    {
                        // A full batch means more rows may remain. With 250 unsent rows the loop
                        // sends 100, 100 and 50, then stops. With exactly 200, a third fetch
                        // returns nothing and the loop breaks.
                        await _dbService.MarkAsSentAsync(unsent);
                        // Αν το batch ήταν full (100), μάλλον υπάρχουν κι άλλα στη βάση
                        hasMoreData = (unsent.Count == 100);
                    }
                    else
                    {
                        // Αν αποτύχει το αίτημα (π.χ. offline), σταματάμε και περιμένουμε
                        hasMoreData = false; 
                    }
                }

                // Runs after every loop that completes, even when nothing was sent. It uses the
                // LocalDaysToKeep preference, which defaults to 7 days.
                await _dbService.CleanupLocalDatabaseAsync(Preferences.Default.Get("LocalDaysToKeep", 7));
            }
            catch (Exception ex)
            {
               
            }
            finally
            {
                _syncSemaphore.Release();
            }
        }

        /// <summary>
        /// async void because it is an event handler. The 2-second delay lets the connection settle
        /// before PerformSyncAsync checks NetworkAccess again.
        /// </summary>
        private async void OnConnectivityChanged(object sender, ConnectivityChangedEventArgs e)
        {
            if (e.NetworkAccess == NetworkAccess.Internet)
            {
                await Task.Delay(2000); // Wait for connection to stabilize
                await PerformSyncAsync();
            }
        }
    }
}
