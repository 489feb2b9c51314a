extern alias sysdata;
using System;
using System.IO;
using sysdata::System.Data;
using System.Data.OleDb;

namespace camera.utils
{
    class DB
    {
        /// <summary>
        /// 数据库连接，数据库在程序目录下
        /// </summary>
        private static OleDbConnection getConnection() {

            // The connection is returned already open, so whoever takes it must close it.
            OleDbConnection conn = new OleDbConnection(string.Format("Provider=Microsoft.Jet.OLEDB.4.0;Data Source={0}", Path.Combine(mainForm.appPath, "camera.mdb")));
            conn.Open();
            return conn;
        }

        /// <summary>
        /// 查询，读完后关闭连接
        /// </summary>
        public static OleDbDataReader getDataReader(String sql) {

            // CommandBehavior.CloseConnection makes the reader own the connection: it closes only
            // when the caller closes or disposes the reader, so every reader must be closed.
            return new OleDbCommand(sql, getConnection()).ExecuteReader(CommandBehavior.CloseConnection);
        }

        /// <summary>
        /// 执行SQL
        /// </summary>
        /// <returns>影响的行数</returns>
        public static int exec(String sql) {

            // using closes the connection even when ExecuteNonQuery throws.
            using (OleDbConnection conn = getConnection())
            {
                return new OleDbCommand(sql, conn).ExecuteNonQuery();
            }
        }
    }
}
