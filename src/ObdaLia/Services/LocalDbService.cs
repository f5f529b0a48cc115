/*
 * Keeps sensor readings in a local SQLite database until they are uploaded, and cleans them up
 * afterwards. Readings are inserted as unsent and read back oldest first in batches for upload.
 * They are flagged by Id once the server accepts them, and deleted once they are flagged and older
 * than a retention period. The remaining queries serve display and counts.
 */
using Solvotor.Core.Models;

using System.IO;
using SQLite;

namespace ObdaLia.Services
{
    public class LocalDbService
    {
        private readonly SQLiteAsyncConnection _db;

        public LocalDbService()
        {
            var dbPath = Path.Combine(FileSystem.AppDataDirectory, "EstiaLocal.db3");
            // The true argument stores DateTime values as ticks, so Timestamp ordering and the
            // cutoff comparison work on integers.
            _db = new SQLiteAsyncConnection(dbPath, true);
            // Blocks the constructor until the table exists, so no query can run before it.
            // AutoIncPK has the database assign the Ids that MarkAsSentAsync later matches on.
            _db.CreateTableAsync<SensorDataPoint>(CreateFlags.ImplicitPK | CreateFlags.AutoIncPK).Wait();
        }

        public async Task SaveDataPointsAsync(List<SensorDataPoint> points)
        {
            if (points == null || points.Count == 0) return;
            try
            {
                // Runs as one transaction, so a failing row leaves none of the batch stored. The
                // error is only logged, and the caller gets no signal.
                await _db.InsertAllAsync(points, runInTransaction: true);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Local Save Error: {ex.Message}");
            }
        }

        public async Task<List<SensorDataPoint>> GetUnsentPointsAsync()
        {
            try
            {
                return await _db.Table<SensorDataPoint>().Where(x => !x.IsSent).ToListAsync();
            }
            catch(Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Local Send Error: {ex.Message}");
                return new List<SensorDataPoint>(); 
            }
        }
        public async Task MarkAsSentAsync(IEnumerable<SensorDataPoint> points)
        {
            if (points == null || !points.Any()) return;
            // Ids are collected before the transaction, so the points must carry their database
            // Id, as those returned by the query methods here do.
            var ids = points.Select(x => x.Id).ToList();
            
            try
            {
                // Εκτέλεση UPDATE σε ασύγχρονη transaction
                await _db.RunInTransactionAsync(tran =>
                {
                    foreach (var id in ids)
                    {
                        // All updates share one transaction, so either every listed row is marked
                        // or none is.
                        tran.Execute("UPDATE SensorDataPoint SET IsSent = 1 WHERE Id = ?", id);
                    }
                });
            }
            catch(Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Local Mark As Sent Error: {ex.Message}");
            }
        }
        public async Task<List<SensorDataPoint>> GetPointsByMacAsync(string macAddress)
        {
            // Returns the newest 200 rows for the address.
            return await _db.Table<SensorDataPoint>()
                            .Where(x => x.Mac == macAddress)
                            .OrderByDescending(x => x.Timestamp)
                            .Take(200) // Κρατάμε τα 200 τελευταία για ταχύτητα
                            .ToListAsync();
        }

        // Εναλλακτικά, αν θέλετε να φέρνετε όλο το ιστορικό χωρίς MAC:
        public async Task<List<SensorDataPoint>> GetAllPointsAsync()
        {
            return await _db.Table<SensorDataPoint>()
                            .OrderByDescending(x => x.Timestamp)
                            .Take(200)
                            .ToListAsync();
        }

public async Task<int> CleanupLocalDatabaseAsync(int daysToKeep)
 {
 try
 {
 // With daysToKeep 7 the cutoff is the current UTC time minus 7 days. Unsent rows are never
 // removed, whatever their age. Returns the number of deleted rows, or 0 on error.
 var cutoffDate = DateTime.UtcNow.AddDays(-daysToKeep);
 return await _db.ExecuteAsync(
 "DELETE FROM SensorDataPoint WHERE IsSent = 1 AND Timestamp < ?",
 cutoffDate
 );
 }
 catch (Exception ex)
 {

 return 0;
 }
 }
 public async Task<int> GetTotalCountAsync()
    {
        return await _db.Table<SensorDataPoint>().CountAsync();
    }
    public async Task<int> GetUnsentCountAsync()
    {
        try
        {
            return await _db.Table<SensorDataPoint>()
                          .Where(x => !x.IsSent)
                          .CountAsync();
        }
        catch (Exception ex)
        {
            
            return 0;
        }
    }   
    public async Task<List<SensorDataPoint>> GetUnsentPointsBatchAsync(int limit)
    {
        try
        {
            // Oldest first, so uploads go out in the order readings were recorded. SyncService
            // calls this with a limit of 100.
            return await _db.Table<SensorDataPoint>()
                          .Where(x => !x.IsSent)
                          .OrderBy(x => x.Timestamp)
                          .Take(limit)
                          .ToListAsync();
        }
        catch (Exception ex)
        {
            
            return new List<SensorDataPoint>();
        }
    }
}
}
