/*
 * Stores serial command logs and firmware upgrade records in one SQLite file under the user's
 * local application data folder. Each call opens its own connection from a single connection
 * string and disposes it on return, so the only state the methods share is the file. InitDatabase
 * has to run before any insert or query, because the shown code creates both tables only there.
 * The insert methods build named parameter arrays and pass them to the private ExecuteNonQuery.
 * The query methods load whole result sets into DataTable objects for the UI.
 */
using System;
using System.Data;
using System.IO;
using System.Threading.Tasks;
using System.Collections.Generic;
using Microsoft.Data.Sqlite;
using LanmeLia.Models;
using System.Text;
using System.Windows;

namespace LanmeLia.Helpers
{
    public static class SQLiteHelper
    {
        // 数据库存储目录（本地应用数据目录下的LanmeLia文件夹）
        private static readonly string DbDirectory =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LanmeLia");

        // 数据库文件路径（SerialLog.db）
        private static readonly string DbPath = Path.Combine(DbDirectory, "SerialLog.db");

        // 连接字符串（SQLite固定格式）
        private static readonly string ConnectionString = $"Data Source={DbPath};";

        /// <summary>
        /// 初始化数据库（首次启动时创建表结构）
        /// </summary>
        public static void InitDatabase()
        {
            // 1. 自动创建数据目录
            // 2. 检查数据库文件，不存在则创建
            Directory.CreateDirectory(DbDirectory);
            // Tables are created only when the file is absent. CREATE TABLE IF NOT EXISTS keeps
            // the statements harmless if the tables already exist in a file made some other way.
            if (!File.Exists(DbPath))
            {
                // With Microsoft.Data.Sqlite's default open mode, opening creates the empty
                // database file. The connection is closed again before the table statements, which
                // each open their own connection.
                using (var conn = new SqliteConnection(ConnectionString))
                {
                    conn.Open();
                }

                // 创建指令日志表
                string logSql = @"
                CREATE TABLE IF NOT EXISTS SerialCommandLog (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    ComPort TEXT NOT NULL,
                    DeviceID TEXT NOT NULL,
                    Command TEXT NOT NULL,
                    Response TEXT,
                    Status TEXT NOT NULL,
                    CreateTime DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP
                );";

                // 创建固件升级历史表
                string upgradeSql = @"
                CREATE TABLE IF NOT EXISTS UpgradeHistory (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    IMEI TEXT NOT NULL,             
                    ATPort TEXT NOT NULL,           
                    REPLPort TEXT NOT NULL,         
                    UpgradeTime DATETIME NOT NULL,  
                    Result TEXT NOT NULL,          
                    FirmwareVersionOld TEXT,        
                    FirmwareVersionNew TEXT,        
                    Remark TEXT,                    
                    Log TEXT                        

                );";

                // Each statement runs through ExecuteNonQuery with no parameters, so each opens a
                // separate connection to the file that now exists.
                ExecuteNonQuery(logSql);
                ExecuteNonQuery(upgradeSql);
            }
        }

        /// <summary>
        /// 插入指令日志
        /// </summary>
        public static void InsertLog(string comPort, string command, string response, string status,string deviceID)
        {
            // CreateTime is set by SQLite's CURRENT_TIMESTAMP, which is UTC, not the local clock;
            // date queries turn this stored UTC value into local time first.
            string sql = @"
                INSERT INTO SerialCommandLog (ComPort, DeviceID, Command, Response, Status, CreateTime)
                VALUES (@ComPort, @DeviceID, @Command, @Response, @Status, CURRENT_TIMESTAMP);";

            // deviceID is the last argument but fills the second column; parameters are matched by
            // name, not by position. Response alone is turned into SQL NULL when null, matching
            // its nullable column, while the other values are passed as given to NOT NULL columns.
            var parameters = new[]
            {
                new SqliteParameter("@ComPort", comPort),
                new SqliteParameter("@DeviceID", deviceID),
                new SqliteParameter("@Command", command),
                new SqliteParameter("@Response", response ?? (object)DBNull.Value),
                new SqliteParameter("@Status", status)
            };

            ExecuteNonQuery(sql, parameters);
        }

        /// <summary>
        /// 内部通用方法：执行无返回值的SQL
        /// </summary>
        private static void ExecuteNonQuery(string sql, SqliteParameter[] parameters = null)
        {
            // Opens a fresh connection per call and disposes both the command and the connection
            // on return, so nothing is held open between inserts.
            using (var conn = new SqliteConnection(ConnectionString))
            {
                conn.Open();
                using (var cmd = new SqliteCommand(sql, conn))
                {
                    // A null or empty array runs the SQL unchanged, which is how InitDatabase runs
                    // its CREATE TABLE statements.
                    if (parameters != null && parameters.Length > 0)
                    {
                        cmd.Parameters.AddRange(parameters);
                    }
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// 查询历史指令日志（供HistoryWindow使用）
        /// </summary>
        public static DataTable QueryHistoryLogs()
        {
            // Reads every row of the log table in one pass. DataTable.Load builds the columns from
            // the reader's schema, so callers see the table's own column names.
            var dt = new DataTable();
            string sql = "SELECT * FROM SerialCommandLog ORDER BY Id DESC;";  // 按ID降序（最新日志在前）

            using (var conn = new SqliteConnection(ConnectionString))
            {
                conn.Open();
                using (var cmd = new SqliteCommand(sql, conn))
                using (var reader = cmd.ExecuteReader())
                {
                    dt.Load(reader);
                }
            }

            return dt;
        }

        /// <summary>
        /// Returns rows whose local day matches the given date; any failure yields an empty table
        /// instead of an exception.
        /// </summary>
        public static DataTable QueryHistoryLogsByDate(DateTime date)
        {
            // Created outside the try so that the same table is returned whether or not the query
            // throws.
            var dt = new DataTable();
            try
            {
                using (var conn = new SqliteConnection(ConnectionString))
                {
                    conn.Open();
                    // Rows are ordered by CreateTime rather than by Id, newest first within the
                    // chosen day.
                    using (var cmd = new SqliteCommand($@"
                        SELECT * FROM SerialCommandLog 
                        WHERE DATE(CreateTime, 'localtime') = DATE(@QueryDate)
                        ORDER BY CreateTime DESC", conn))
                    {
                        // Only the date part is passed as "yyyy-MM-dd", so the time of the
                        // argument is ignored; e.g. 2024-03-05 23:10 matches every row stored on
                        // the local day 2024-03-05.
                        cmd.Parameters.AddWithValue("@QueryDate", date.ToString("yyyy-MM-dd"));
                        using (var reader = cmd.ExecuteReader())
                        {
                            dt.Load(reader);
                        }
                    }
                }
            }
            catch (Exception)
            {
               
            }
            return dt;
        }

        /// <summary>
        /// 异步执行无返回值的SQL
        /// </summary>
        public static async Task ExecuteNonQueryAsync(string sql, SqliteParameter[] parameters = null)
        {
            // Async counterpart of ExecuteNonQuery with the same per-call connection; callers
            // supply their own SQL and pass values as SqliteParameter objects.
            using (var conn = new SqliteConnection(ConnectionString))
            {
                await conn.OpenAsync();
                using (var cmd = new SqliteCommand(sql, conn))
                {
                    if (parameters != null && parameters.Length > 0)
                    {
                        cmd.Parameters.AddRange(parameters);
                    }
                    await cmd.ExecuteNonQueryAsync();
                }
            }
        }

        /// <summary>
        /// 异步查询历史指令日志
        /// </summary>
        public static async Task<DataTable> QueryHistoryLogsAsync()
        {
            var dt = new DataTable();
            string querySql = "SELECT * FROM SerialCommandLog ORDER BY Id DESC;";

            using (var conn = new SqliteConnection(ConnectionString))
            {
                // Only the open is awaited. ExecuteReader and DataTable.Load then run
                // synchronously on whichever thread resumes after the await.
                await conn.OpenAsync();
                using (var cmd = new SqliteCommand(querySql, conn))
                using (var reader = cmd.ExecuteReader())
                {
                    dt.Load(reader);
                }
            }
            return dt;
        }

        /// <summary>
        /// Maps one UpgradeHistoryItem onto a row. IMEI, both ports, time and result are passed as
        /// they are and must satisfy the NOT NULL columns. The four optional text fields become
        /// NULL when null or empty.
        /// </summary>
        public static void InsertUpgradeHistory(UpgradeHistoryItem historyItem)
        {
            string sql = @"
                INSERT INTO UpgradeHistory (
                    IMEI, ATPort, REPLPort, UpgradeTime, Result, 
                    FirmwareVersionOld, FirmwareVersionNew, Remark, Log
                ) VALUES (
                    @IMEI, @ATPort, @REPLPort, @UpgradeTime, @Result,
                    @FirmwareVersionOld, @FirmwareVersionNew, @Remark, @Log
                );";

            // Example: Remark set to "" and Log left null are both stored as NULL, so an empty
            // string never reaches those four columns.
            var parameters = new[]
            {
                new SqliteParameter("@IMEI", historyItem.Imei),
                new SqliteParameter("@ATPort", historyItem.AtPort),
                new SqliteParameter("@REPLPort", historyItem.ReplPort),
                new SqliteParameter("@UpgradeTime", historyItem.UpgradeTime),
                new SqliteParameter("@Result", historyItem.Result),
                new SqliteParameter("@FirmwareVersionOld",
                    string.IsNullOrEmpty(historyItem.FirmwareVersionOld)
                        ? (object)DBNull.Value
                        : historyItem.FirmwareVersionOld),
                new SqliteParameter("@FirmwareVersionNew",
                    string.IsNullOrEmpty(historyItem.FirmwareVersionNew)
                        ? (object)DBNull.Value
                        : historyItem.FirmwareVersionNew),
                new SqliteParameter("@Remark",
                    string.IsNullOrEmpty(historyItem.Remark)
                        ? (object)DBNull.Value
                        : historyItem.Remark),
                new SqliteParameter("@Log",
                    string.IsNullOrEmpty(historyItem.Log)
                        ? (object)DBNull.Value
                        : historyItem.Log)
            };

            ExecuteNonQuery(sql, parameters);
        }

        /// <summary>
        /// 按日期范围查询固件升级历史
        /// </summary>
        public static DataTable QueryUpgradeHistory(DateTime startDate, DateTime endDate, string imeiFilter = "")
        {
            var dt = new DataTable();
            try
            {
                using (var conn = new SqliteConnection(ConnectionString))
                {
                    conn.Open();
                    // BETWEEN includes both ends, and both bounds are reduced to whole days. A
                    // start on day D at 10:00 and an end on day D+2 at 08:00 return every row
                    // dated D, D+1 or D+2. DATE(UpgradeTime) takes the stored day as it is, with
                    // no 'localtime' shift like the command log query uses.
                    string sql = @"
                        SELECT * FROM UpgradeHistory 
                        WHERE DATE(UpgradeTime) BETWEEN DATE(@StartDate) AND DATE(@EndDate)";

                    // 添加IMEI筛选条件（如果提供）
                    if (!string.IsNullOrEmpty(imeiFilter))
                    {
                        // The clause and its @IMEI parameter are added under the same test, so the
                        // SQL text and the parameter list always agree.
                        sql += " AND IMEI LIKE @IMEI";
                    }

                    // Appended last so that it follows the optional IMEI condition.
                    sql += " ORDER BY UpgradeTime DESC";

                    using (var cmd = new SqliteCommand(sql, conn))
                    {
                        cmd.Parameters.AddWithValue("@StartDate", startDate.ToString("yyyy-MM-dd"));
                        cmd.Parameters.AddWithValue("@EndDate", endDate.ToString("yyyy-MM-dd"));

                        if (!string.IsNullOrEmpty(imeiFilter))
                        {
                            // Wrapped in % for a substring match, so a filter of 1234 matches any
                            // IMEI containing 1234 anywhere. A % or _ typed into the filter keeps
                            // its LIKE meaning.
                            cmd.Parameters.AddWithValue("@IMEI", $"%{imeiFilter}%");
                        }

                        using (var reader = cmd.ExecuteReader())
                        {
                            dt.Load(reader);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
               
                // The message carries the local time of the failure and the exception text, and
                // the original exception stays reachable as InnerException.
                StringBuilder logBuilder = new StringBuilder();
                logBuilder.AppendLine($"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] Failed to query upgrade history: {ex.Message}");
                // A failure reaches the caller with that text, so it is not taken for no matching rows.
                throw new InvalidOperationException(logBuilder.ToString().TrimEnd(), ex);
            }
            return dt;
        }
    }
}
