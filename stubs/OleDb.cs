// Stand-in for System.Data.OleDb and the Access engine (Mono's OleDb is not implemented): only the
// members that camera.utils.DB and SysParas call. The database is an SQLite file at the connection
// string's Data Source, through Mono.Data.Sqlite; a file that doesn't exist yet is made from the .sql
// file of the same name beside it.
using System.Data.Common;
using System.IO;
using Mono.Data.Sqlite;

namespace System.Data.OleDb
{
    public class OleDbConnection : IDisposable
    {
        internal SqliteConnection connection;
        private string dataSource;

        public OleDbConnection(string connectionString)
        {
            DbConnectionStringBuilder builder = new DbConnectionStringBuilder();
            builder.ConnectionString = connectionString;
            dataSource = (string)builder["Data Source"];
            connection = new SqliteConnection("Data Source=" + dataSource);
        }

        public void Open()
        {
            bool isNew = !File.Exists(dataSource);
            string schema = isNew ? File.ReadAllText(Path.ChangeExtension(dataSource, ".sql")) : null;
            connection.Open();
            if (isNew)
            {
                using (SqliteCommand command = new SqliteCommand(schema, connection))
                {
                    command.ExecuteNonQuery();
                }
            }
        }

        public void Dispose() { connection.Dispose(); }
    }

    public class OleDbCommand
    {
        private SqliteCommand command;

        public OleDbCommand(string cmdText, OleDbConnection connection)
        {
            command = new SqliteCommand(cmdText, connection.connection);
        }

        public int ExecuteNonQuery() { return command.ExecuteNonQuery(); }

        public OleDbDataReader ExecuteReader(CommandBehavior behavior) { return new OleDbDataReader(command.ExecuteReader(behavior)); }
    }

    public class OleDbDataReader
    {
        private SqliteDataReader reader;

        internal OleDbDataReader(SqliteDataReader reader) { this.reader = reader; }

        public object this[string name] { get { return reader[name]; } }

        public bool Read() { return reader.Read(); }

        public void Close() { reader.Close(); }
    }
}
