/*
 * Wraps one SQLite connection: InitDBConnection must run before RunQuery or RetrieveTableData, and
 * Dispose closes it. RetrieveTableData copies a whole result set into a DataTable, while
 * GetV8RowHeader builds the leading V8 CSV column from the GUID alone, without a query.
 */
using Microsoft.Data.Sqlite;
using System;
using System.Data;


namespace Intel.SUR.Common
{
    public class DBQueryEngine : IDisposable
    {
        private SqliteConnection connection;

        public void InitDBConnection(string dbPath, SvcLogger logger)
        {
            SqliteConnectionStringBuilder builder = new SqliteConnectionStringBuilder();
            builder.DataSource = dbPath;
            // Without pooling, Dispose closes the database file instead of keeping it open in a
            // pool, so the folder holding it can be deleted afterwards.
            builder.Pooling = false;
            connection = new SqliteConnection(builder.ToString());
            connection.Open();
        }

        public void RunQuery(string sql)
        {
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.CommandText = sql;
                // Any rows the statement returns are discarded.
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Columns are left untyped, so each value keeps the type SQLite returned for its own row.
        /// </summary>
        public DataTable RetrieveTableData(string sql)
        {
            DataTable table = new DataTable();
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.CommandText = sql;
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        table.Columns.Add(reader.GetName(i), typeof(object));
                    }
                    // Rows.Add copies the array into a new row, so one buffer serves every row;
                    // SQL NULL arrives as DBNull.Value.
                    object[] values = new object[reader.FieldCount];
                    while (reader.Read())
                    {
                        reader.GetValues(values);
                        table.Rows.Add(values);
                    }
                }
            }
            return table;
        }

        public string GetV8RowHeader(string systemGuid, out string indices)
        {
            // Gives one leading column: its name guid goes to indices and its value is the GUID
            // itself.
            indices = "guid";
            return systemGuid;
        }

        public void Dispose()
        {
            // Null when InitDBConnection never ran.
            if (connection != null)
            {
                connection.Dispose();
            }
        }
    }
}
