/*
 * Exercises SQLiteHelper's command log and upgrade-history tables against a real SQLite file: each
 * test inserts rows, then queries them back by day, by date range or by IMEI fragment and checks
 * the columns and NULL handling. xUnit builds the class anew for each test, so the constructor
 * redirects XDG_DATA_HOME and initialises the database every time. Dispose clears the connection
 * pools so the database file is released before the folder is deleted.
 */
using System.Data;
using LanmeLia.Helpers;
using LanmeLia.Models;
using Microsoft.Data.Sqlite;
using Xunit;

namespace LanmeLia.Tests;

/// <summary>
/// SQLiteHelper keeps SerialLog.db under the local application data folder, which is
/// XDG_DATA_HOME here (used only when it exists); it is pointed at a temporary folder before the
/// helper first runs.
/// </summary>
public class SQLiteHelperTests : IDisposable
{
    /// <summary>
    /// The process id keeps test runs in different processes from sharing one folder.
    /// </summary>
    static readonly string DataHome = Path.Combine(Path.GetTempPath(), "lanmelia-sqlite-" + Environment.ProcessId);

    public SQLiteHelperTests()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(DataHome).FullName);
        SQLiteHelper.InitDatabase();
    }

    public void Dispose()
    {
        SqliteConnection.ClearAllPools();
        Directory.Delete(DataHome, true);
    }

    [Fact]
    public void CommandLog_InsertedRowsFoundByDate()
    {
        // Confirms the redirect took effect, so the rows below go to the temporary database rather
        // than the user's own.
        Assert.StartsWith(DataHome, Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));
        SQLiteHelper.InsertLog("COM3", "VERSION#", "VERSION:GS915_V1", "Success", "860000000000001");
        // A null response is accepted and is read back below as DBNull.
        SQLiteHelper.InsertLog("COM4", "RESET#", null!, "Timeout", "860000000000002");

        // CreateTime is stored in UTC and queried by the local day.
        var rows = SQLiteHelper.QueryHistoryLogsByDate(DateTime.Now).Rows.Cast<DataRow>().ToList();
        Assert.Equal(2, rows.Count);
        var reset = rows.Single(r => (string)r["Command"] == "RESET#");
        Assert.Equal(("COM4", "Timeout", "860000000000002"), ((string)reset["ComPort"], (string)reset["Status"], (string)reset["DeviceID"]));
        Assert.Equal(DBNull.Value, reset["Response"]);
        // Yesterday has no rows, so the query filters by day rather than returning everything
        // stored.
        Assert.Equal(0, SQLiteHelper.QueryHistoryLogsByDate(DateTime.Now.AddDays(-1)).Rows.Count);
    }

    [Fact]
    public void UpgradeHistory_QueriedByDateRangeAndImei()
    {
        SQLiteHelper.InsertUpgradeHistory(new UpgradeHistoryItem
        {
            Imei = "860000000000001", AtPort = "COM3", ReplPort = "COM5", UpgradeTime = new DateTime(2024, 3, 5, 10, 0, 0),
            Result = "Success", FirmwareVersionNew = "V2", Log = "done"
        });
        SQLiteHelper.InsertUpgradeHistory(new UpgradeHistoryItem
        {
            Imei = "860000000000002", AtPort = "COM4", ReplPort = "COM6", UpgradeTime = new DateTime(2024, 3, 7, 23, 59, 0),
            Result = "Failed", FirmwareVersionOld = "V1", Remark = "timeout"
        });

        var both = SQLiteHelper.QueryUpgradeHistory(new DateTime(2024, 3, 5), new DateTime(2024, 3, 7));
        // Both rows come back, the 23:59 one included, so the end date covers its whole day; rows
        // are ordered newest first.
        Assert.Equal(new[] { "860000000000002", "860000000000001" }, both.Rows.Cast<DataRow>().Select(r => (string)r["IMEI"]));
        // Ending the range on 6 March drops the 7 March row.
        var first = SQLiteHelper.QueryUpgradeHistory(new DateTime(2024, 3, 5), new DateTime(2024, 3, 6)).Rows.Cast<DataRow>().Single();
        Assert.Equal(("COM3", "COM5", "Success", "V2", "done"),
            ((string)first["ATPort"], (string)first["REPLPort"], (string)first["Result"], (string)first["FirmwareVersionNew"], (string)first["Log"]));
        Assert.Equal(DBNull.Value, first["FirmwareVersionOld"]);   // empty text is stored as NULL

        // "0002" occurs only in the second IMEI, so the IMEI filter matches part of the value.
        var filtered = SQLiteHelper.QueryUpgradeHistory(new DateTime(2024, 3, 1), new DateTime(2024, 3, 31), "0002");
        Assert.Equal("timeout", (string)filtered.Rows.Cast<DataRow>().Single()["Remark"]);
    }
}
