/*
 * Provides small helpers for the service: JSON output for an ExecResult with a default message, a
 * row check for a DataTable, and building a DataTable whose columns match the public properties of
 * a model type, filled from a list of models.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Reflection;
using System.Web.Script.Serialization;

namespace EnterpriseWechatService
{
    public static class UtilsExtension
    {
        public static String ToJson(this ExecResult execResult)
        {
            // Fills in msg on the caller's own object, so the change remains after serialization.
            if (string.IsNullOrEmpty(execResult.msg))
            {
                execResult.msg = execResult.result ? "成功!" : "失败!";
            }
            JavaScriptSerializer js = new JavaScriptSerializer();
            return js.Serialize(execResult);
        }
        /// <summary>
        /// 判断Table是否有数据,有时,返回true
        /// </summary>
        /// <param name="dataTable"></param>
        /// <returns></returns>
        public static Boolean IsNullTable(this DataTable dataTable)
        {
            // Returns true only for a non-null table that has rows.
            if (dataTable != null && dataTable.Rows.Count > 0)
            {
                return true;
            }
            return false;

        }
        /// <summary>
        /// 使用Model填充Table数据
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="modelList"></param>
        /// <returns></returns>
        public static DataTable FillDataTable<T>(List<T> modelList)
        {
            if (modelList == null || modelList.Count == 0)
            {
                // A null or empty list gives null, not an empty table.
                return null;
            }
            // Columns come from typeof(T); the first item only fixes T, and its values are not
            // used here.
            DataTable dt = CreateData<T>(modelList[0]);//创建列

            foreach (T model in modelList)
            {
                DataRow dataRow = dt.NewRow();
                foreach (PropertyInfo propertyInfo in typeof(T).GetProperties())
                {
                    dataRow[propertyInfo.Name] = propertyInfo.GetValue(model, null);
                }
                dt.Rows.Add(dataRow);
            }
            return dt;
        }
        /// <summary>
        /// 创建表结构,实体类对应数据列名
        /// </summary>
        /// <typeparam name="T"></typeparam>
        public static DataTable CreateData<T>(T model)
        {
            //根据Model创建数据实体表
            DataTable dataTable = new DataTable(typeof(T).Name);
            //属性集
            foreach (PropertyInfo propertyInfo in typeof(T).GetProperties())
            {
                // No DataType is given, so each column has the default string type and stored
                // values are kept as text.
                dataTable.Columns.Add(new DataColumn(propertyInfo.Name));
            }
            return dataTable;
        }
    }
}
