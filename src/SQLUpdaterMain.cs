/*
 * Runs an updater's SQL against a connection the caller opened. Upgrade executes the held
 * SQLUpdaterData's Scripts, UpgradeCheck runs its CheckScript, and DBReindex runs the fixed
 * maintenance script. Each method cuts its text into batches at GO lines and reuses one SqlCommand
 * for every batch. Each batch is logged before it runs. Failures are logged and rethrown wrapped
 * with the database name. Nothing here opens, closes or wraps the connection in a transaction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data.SqlClient;
using System.IO;
using System.ComponentModel;

namespace JalvaDex.Primitives
{
    public class SQLUpdaterMain
    {
        /// <summary>
        /// Path of a text file that logged batches and errors are appended to; null or empty turns
        /// logging off.
        /// </summary>
        public string File_log { get; set; }

        /// <summary>
        /// Rebuilds every table's indexes, refreshes statistics and shrinks the current database,
        /// in batches separated by GO lines.
        /// </summary>
        public const string SQL_SCRIPT_DB_REINDEX = @"
-- REINDEX BAZY DANYCH
EXECUTE sp_MSforeachtable 'dbcc dbreindex(""?"")'
GO
EXECUTE sp_updatestats
GO
DECLARE @database_id int
SET @database_id = DB_ID()
DBCC SHRINKDATABASE(@database_id)
GO";


        private SQLUpdaterData _data;

        public SQLUpdaterMain(SQLUpdaterData data)
        {
            _data = data;
        }

        /// <summary>
        /// Zainstalowanie aktualizacji
        /// </summary>
        /// <param name="conn"></param>
        /// <param name="db_name"></param>
        /// <param name="handler"></param>
        public void Upgrade(SqlConnection conn, string db_name, ProgressChangedEventHandler handler)
        {
            try
            {
                using (SqlCommand command = conn.CreateCommand())
                {
                    command.CommandTimeout = 300;
                    int s = 0;
                    // The script texts run in the order the dictionary enumerates.
                    string[] scripts = new String[_data.Scripts.Count];
                    // Copying the values into an array fixes the order and count for this run; s
                    // indexes it and also counts finished scripts for progress.
                    _data.Scripts.Values.CopyTo(scripts, 0);
                    while (s < scripts.Length)
                    {
                        Log("------------------------ SCRIPT " + (s + 1) + " GO ------------------------" + Environment.NewLine);

                        int p = 0;
                        string[] lines = SplitScript(scripts[s]);
                        foreach (string line in lines)
                        {
                            command.CommandText = line;
                            Log(line + Environment.NewLine + "GO" + Environment.NewLine);
                            command.ExecuteNonQuery();
                            p++;
                            // Progress is whole percent: finished scripts plus the current
                            // script's share. With 4 scripts, s = 1 and 2 of 5 batches done:
                            // 100*1/4 = 25, plus (100*2/4)/5 = 10, gives 35.
                            if (handler != null)
                                handler.Invoke(this, new ProgressChangedEventArgs((100 * s / _data.Scripts.Count) + ((100 * p / _data.Scripts.Count) / lines.Length), null));
                        }
                        s++;
                        // After each script the value is the finished share, for example 50 after
                        // the 2nd of 4.
                        if (handler != null)
                            handler.Invoke(this, new ProgressChangedEventArgs(100 * s / _data.Scripts.Count, null));
                    }
                }
            }
            catch (Exception ex)
            {
                // A SqlException also reports the line inside the failing batch, which is logged
                // with the message.
                if (ex is SqlException)
                {
                    SqlException sex = ex as SqlException;
                    Log("Błąd " + sex.Message + Environment.NewLine + "Linia: " + sex.LineNumber + Environment.NewLine);
                }
                else
                {
                    Log("Błąd " + ex.Message + Environment.NewLine);
                }

                // Batches that ran before the failure stay applied; the caller gets the database
                // name and the original exception as InnerException.
                throw new Exception("Wystąpił błąd podczas wykonywania UPDATE na bazie '" + db_name + "' !" + Environment.NewLine + ex.Message, ex);
            }
        }

        /// <summary>
        /// Sprawdzenie wykonania aktualizacji
        /// Sprawdza zdefiniowania w pliku '@@CheckScript@@.sql' Kod SQL
        /// </summary>
        /// <param name="connection"></param>
        /// <param name="db_name"></param>
        /// <returns></returns>
        public string UpgradeCheck(SqlConnection connection, string db_name)
        {
            // Without a check script the method returns an empty string, the same value as a
            // passed check.
            if (!string.IsNullOrEmpty(_data.CheckScript))
            {
                try
                {
                    Log("------------------------ CHECK SCRIPT ------------------------" + Environment.NewLine);
                    using (SqlCommand command = connection.CreateCommand())
                    {
                        command.CommandTimeout = 300;
                        foreach (string line in SplitScript(_data.CheckScript))
                        {
                            command.CommandText = line;
                            Log(line + Environment.NewLine + "GO" + Environment.NewLine);
                            // ExecuteScalar gives the first column of the first row, or null with
                            // no rows; a NULL value is DBNull, whose text is empty, so only a
                            // non-empty text stops the check and is returned.
                            object err_msg = command.ExecuteScalar();
                            if (err_msg != null && !string.IsNullOrEmpty(err_msg.ToString()))
                                return err_msg.ToString();
                        }
                    }
                }
                catch (Exception ex)
                {
                    throw new Exception("Wystąpił błąd podczas sprawdzania warunków wykonania dla bazy '" + db_name + "' !" + Environment.NewLine + ex.Message, ex);
                }
            }
            return "";
        }

        /// <summary>
        /// Reindexacja bazy danych
        /// </summary>
        /// <param name="connection"></param>
        /// <param name="db_name"></param>
        public void DBReindex(SqlConnection connection, string db_name)
        {
            try
            {
                Log("------------------------ REINDEX BAZY DANYCH ------------------------" + Environment.NewLine);
                using (SqlCommand command = connection.CreateCommand())
                {
                    // Zero removes the command time limit for the reindex and shrink batches.
                    command.CommandTimeout = 0;
                    foreach (string line in SplitScript(SQL_SCRIPT_DB_REINDEX))
                    {
                        command.CommandText = line;
                        Log(line + Environment.NewLine + "GO" + Environment.NewLine);
                        command.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Wystąpił błąd podczas reindeksacji bazy '" + db_name + "' !" + Environment.NewLine + ex.Message, ex);
            }
        }

        #region Private functions

        private void Log(string message)
        {
            if (!string.IsNullOrEmpty(File_log))
            {
                try
                {
                    File.AppendAllText(File_log, message);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Podział skryptu SQL na mniejsze części
        /// </summary>
        /// <param name="script"></param>
        /// <returns></returns>
        private string[] SplitScript(string script)
        {
            // A batch ends where a line starts with GO; RemoveEmptyEntries drops empty pieces, so
            // an empty script yields no commands and GO is never sent to the server.
            return script.Split(new string[] { Environment.NewLine + "GO" }, StringSplitOptions.RemoveEmptyEntries);
        }

        #endregion
    }
}
