/*
 * Keeps system parameters as name/value strings in the static paras dictionary. They are loaded
 * from the pars table through DB and written back with UPDATE or INSERT statements. getAllParas
 * has to run before other code reads paras, and saveAllParas pushes every cached value back by
 * name. Values go into SQL text after their single quotes are doubled, and failures are shown in a
 * message box and returned as -1.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data.OleDb;

namespace camera.utils
{
    class SysParas
    {   
        /// <summary>
        /// 系统参数
        /// </summary>
        public static Dictionary<String, String> paras = new Dictionary<string, string>();

        /// <summary>
        ///  获取所有参数
        /// </summary>
        public static void getAllParas() {

            // 查询所有参数
            OleDbDataReader reader = DB.getDataReader("select * from pars");

            // 将参数加入dictionary
            while (reader.Read())
            {
                // Indexer assignment lets a repeated name overwrite the earlier value instead of
                // throwing. paras is not cleared first, so entries already present stay.
                paras[reader["parsName"].ToString()] = reader["parsValue"].ToString();

            }
            reader.Close();
        }

        /// <summary>
        /// 保存所有系统参数
        /// </summary>
        public static void saveAllParas() {
            // setParas return codes are ignored, so one failing row does not stop the others,
            // though each failure shows its own message box.
            foreach (KeyValuePair<String, String> kvp in paras) {
                setParas(kvp.Key,kvp.Value);
            }
        }

        /// <summary>
        /// 更新参数
        /// </summary>
        /// <returns> 0 sucess, -1 error</returns>
        public static int setParas(string parsName, string parsValue) {

            try
            {
                // The row is matched by parsName; both strings are escaped so a quote in them
                // cannot end the SQL literal.
                DB.exec(string.Format("update [pars] set [parsValue]='{0}' where [parsName]='{1}'", escape(parsValue), escape(parsName)));
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(ex.Message + "\n保存参数出错:" + parsName + "=" + parsValue, "出错", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                return -1;
            }
            return 0;
        }

        /// <summary>
        /// 添加参数
        /// </summary>
        /// <returns> 0 sucess, -1 error</returns>
        public static int addParas(string parsName, string parsValue) {

            try
            {
                // The dictionary is updated before the database. Add throws on an existing name,
                // so a duplicate never reaches the INSERT, but a failed INSERT leaves the new
                // entry in paras.
                paras.Add(parsName, parsValue);

                DB.exec(string.Format("insert into [pars] (parsValue,parsName) values ('{0}','{1}')", escape(parsValue), escape(parsName)));
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(ex.Message+  "\n保存参数出错:" + parsName + "=" + parsValue, "出错", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                return -1;
            }
            return 0;
        }

        /// <summary>
        /// 转义SQL字符串中的单引号
        /// </summary>
        private static string escape(string value) {
            // Example: O'Brien becomes O''Brien, which SQL reads back as a single quote.
            return value == null ? null : value.Replace("'", "''");
        }

    }
}
