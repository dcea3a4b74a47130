/*
 * Wraps SQL Server access through ADO.NET around one connection string given at construction. Each
 * public method opens its own SqlConnection and closes it before returning, so calls share no
 * connection or transaction and an instance can be reused. The query methods fill a DataSet or
 * DataTable through SqlDataAdapter. Execute runs non-queries, and RunProcedure calls a stored
 * procedure whose parameters BuildQueryCommand prepares. The bulk methods load a DataTable with
 * SqlBulkCopy, and the InsertSingleTable pair does so inside a transaction. Overloads that take
 * SqlParameter arrays keep values out of the SQL text; the others run the string exactly as given.
 */
using System.Data.SqlClient;

using System.Data;

using System;

using System.Diagnostics;

namespace EnterpriseWechatService
{
    /// <summary>
    /// 数据库帮助类
    /// </summary>
    internal class Cnn_Data
    {
        /// <summary>
        /// Per-instance connection string; it is separate from the static Cnn field of the same
        /// name.
        /// </summary>
        private string MySQLContionString = string.Empty;
        public Cnn_Data(string mySQLContionString)
        {
            // Not checked here; a null or empty string fails only when a method opens the
            // connection.
            this.MySQLContionString = mySQLContionString;
        }

        #region 方法	

        /// <summary>
        /// 摘要:
        ///     获取一个表的数据结构
        /// 参数:
        ///   tableName:
        ///     表名称
        ///   Columns:
        ///     列字符串“a1,a2,a3”以逗号隔开
        /// 返回结果:
        ///     返回表结构
        /// </summary>
        /// <param name="tableName">表名称</param>        
        /// <param name="Columns">列字符串</param>
        /// <returns>DataTable</returns>
        public DataTable GetSchemaData(string tableName, string Columns)
        {
            System.Data.SqlClient.SqlConnection conn = new System.Data.SqlClient.SqlConnection(MySQLContionString);


            bool hasData = true;
            DataSet ds = new DataSet();
            try
            {
                // tableName and Columns are placed into the SQL text as given, so both must be
                // valid SQL names or expressions for this server.
                string sql = string.Format(" select {1} from {0} where rownum <1", tableName, Columns);

                conn.Open();
                using (SqlCommand cmd = new SqlCommand(sql, conn))
                {
                    cmd.CommandType = System.Data.CommandType.Text;
                    SqlDataAdapter da = new SqlDataAdapter();
                    da.SelectCommand = cmd;
                    // AddWithKey loads primary keys and column constraints such as AllowDBNull and
                    // MaxLength into the schema, not only names and types.
                    da.MissingSchemaAction = MissingSchemaAction.AddWithKey; ;
                    da.Fill(ds);
                    cmd.Dispose();

                    // hasData is cleared only once Fill has returned; the check after finally
                    // throws if it is still set.
                    hasData = false;
                }
                // Fill adds no table when the command returns no result set, and that case is
                // turned into an exception naming the table.
                if (ds == null || ds.Tables.Count == 0)
                {
                    throw new Exception(string.Format("未获取到表{0}的结构", tableName));
                }
            }
            catch (System.Exception ex)
            {
                throw ex;
            }
            finally
            {
                // Runs on success and on failure, so the connection is closed before the result is
                // copied or the error propagates.
                conn.Close();
            }
            if (hasData) throw new Exception(string.Format("获取表{0}结构的时候发生未知错误", tableName));
            // Copy gives the caller a DataTable with schema and rows that does not belong to the
            // DataSet.
            return ds.Tables[0].Copy();
        }
        /// <summary>
        /// 根据列表达式获取数据
        /// </summary>
        /// <param name="Columns"></param>
        /// <returns></returns>
        public DataTable GetSchemaData(string Columns)
        {
            // The statement has a select list and no FROM clause, so Columns must be expressions
            // the server can evaluate alone. For example, "1 AS A" returns a one-row table with
            // column A.
            string sql = string.Format("SELECT {0} ", Columns);
            SqlConnection conn = new SqlConnection(MySQLContionString);
            try
            {
                conn.Open();
                using (SqlDataAdapter da = new SqlDataAdapter(sql, conn))
                {
                    DataSet dataSet = new DataSet();
                    da.Fill(dataSet);
                    da.Dispose();
                    // Only the first result set is returned; the table is still owned by dataSet.
                    return dataSet.Tables[0];
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                // finally runs after the return value is computed, so the connection is closed
                // before the caller gets the table.
                conn.Close();
            }
        }
        /// <summary>
        /// 根据SQL语句获取数据集
        /// </summary>
        /// <param name="sql">传入一个sql语句</param>
        /// <returns>DataSet</returns>
        public DataSet GetDataSet(string sql)
        {
            // Returns every result set that sql produces, one DataTable per set, named Table,
            // Table1, Table2 and so on.
            SqlConnection conn = new SqlConnection(MySQLContionString);
            try
            {
                conn.Open();
                using (SqlDataAdapter da = new SqlDataAdapter(sql, conn))
                {
                    DataSet dataSet = new DataSet();
                    da.Fill(dataSet);
                    da.Dispose();
                    return dataSet;
                }
            }
            catch (Exception ex)
            {

                throw ex;
            }
            finally
            {
                conn.Close();
            }
        }

        /// <summary>
        /// 根据带参数的SQL语句获取数据集
        /// </summary>
        /// <param name="sql">传入一个sql语句</param>
        /// <param name="parameters">参数</param>
        /// <returns>DataSet</returns>
        public DataSet GetDataSet(string sql, params SqlParameter[] parameters)
        {
            // There is no catch block, so exceptions reach the caller unchanged after finally
            // closes the connection.
            SqlConnection conn = new SqlConnection(MySQLContionString);
            try
            {
                conn.Open();
                using (SqlDataAdapter da = new SqlDataAdapter(sql, conn))
                {
                    // The SqlParameter objects stay attached to this command's collection, and
                    // adding the same instances to another command raises an exception. Callers
                    // therefore build new parameters for each call, as Pull_ShortMessage does.
                    da.SelectCommand.Parameters.AddRange(parameters);
                    DataSet dataSet = new DataSet();
                    da.Fill(dataSet);
                    return dataSet;
                }
            }
            finally
            {
                conn.Close();
            }
        }

        /// <summary>
        /// 执行SQL语句，返回影响行数
        /// </summary>
        /// <param name="sql">传入一个SQL语句</param>
        /// <returns>返回执行的SQL语句所影响的行数</returns>
        public int Execute(string sql)
        {
            // Runs sql as plain text with no parameters and returns the affected-row count from
            // ExecuteNonQuery.
            SqlConnection conn = new SqlConnection(MySQLContionString);
            try
            {
                conn.Open();
                using (SqlCommand cmd = new SqlCommand(sql, conn))
                {
                    cmd.Prepare();
                    // ExecuteNonQuery returns the rows affected, or -1 for statements that report
                    // no count, such as DDL or batches under SET NOCOUNT ON.
                    return cmd.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                conn.Close();
            }

        }

        /// <summary>
        /// 执行带参数的SQL语句，返回影响行数
        /// </summary>
        /// <param name="sql">传入一个SQL语句</param>
        /// <param name="parameters">参数</param>
        /// <returns>返回执行的SQL语句所影响的行数</returns>
        public int Execute(string sql, params SqlParameter[] parameters)
        {
            // Same as the plain overload but binds parameters; without a catch block, errors
            // propagate as they are.
            SqlConnection conn = new SqlConnection(MySQLContionString);
            try
            {
                conn.Open();
                using (SqlCommand cmd = new SqlCommand(sql, conn))
                {
                    cmd.Parameters.AddRange(parameters);
                    return cmd.ExecuteNonQuery();
                }
            }
            finally
            {
                conn.Close();
            }
        }


        #region 从数据库中指定多SQL语句获取返回的DataTable集合
        /// <summary>
        /// Fills dataSet under tableName. If the procedure returns several result sets, the later
        /// ones are named tableName1, tableName2 and so on.
        /// </summary>
        public DataSet RunProcedure(string storedProcName, IDataParameter[] parameters, string tableName)
        {
            using (SqlConnection connection = new SqlConnection(MySQLContionString))
            {
                DataSet dataSet = new DataSet();
                connection.Open();
                SqlDataAdapter sqlDA = new SqlDataAdapter();
                sqlDA.SelectCommand = BuildQueryCommand(connection, storedProcName, parameters);
                sqlDA.Fill(dataSet, tableName);
                connection.Close();
                return dataSet;
            }
        }

        /// <summary>
        /// Builds the stored-procedure command used by RunProcedure on a connection the caller has
        /// already opened.
        /// </summary>
        private SqlCommand BuildQueryCommand(SqlConnection connection, string storedProcName,
                                                     IDataParameter[] parameters)
        {
            SqlCommand command = new SqlCommand(storedProcName, connection);
            command.CommandType = CommandType.StoredProcedure;
            // CommandTimeout is in seconds, so 500000 allows about 5.8 days (500000 / 86400)
            // before the command times out.
            command.CommandTimeout = 500000;
            // Each entry is cast to SqlParameter. Null entries are skipped, and any other
            // IDataParameter type raises an InvalidCastException.
            foreach (SqlParameter parameter in parameters)
            {
                if (parameter != null)
                {
                    // ADO.NET treats a parameter whose Value is null as not supplied. Replacing
                    // null with DBNull on Input and InputOutput parameters sends SQL NULL instead.
                    // Output parameters are left as they are.
                    if (((parameter.Direction == ParameterDirection.InputOutput) ||
                        (parameter.Direction == ParameterDirection.Input)) && (parameter.Value == null))
                    {
                        parameter.Value = DBNull.Value;
                    }
                    command.Parameters.Add(parameter);
                }
            }
            return command;
        }
        #endregion

        /// <summary>
        /// 批量插入DataTable--备
        /// </summary>
        /// <param name="dt"></param>
        /// <param name="dtName"></param>
        public void BulkInsert(DataTable dt, string dtName)
        {

            Stopwatch swAll = new Stopwatch();

            using (SqlConnection conn = new SqlConnection(MySQLContionString))
            {

                // No column mappings are added, so SqlBulkCopy matches columns by position; column
                // order in dt must follow the destination table.
                SqlBulkCopy copy = new SqlBulkCopy(conn);

                copy.DestinationTableName = dtName;
                // A batch size equal to the row count sends every row in one batch.
                copy.BatchSize = dt.Rows.Count;
                conn.Open();
                swAll.Start();

                // An empty table opens the connection but writes nothing.
                if (dt != null && dt.Rows.Count != 0)
                {
                    copy.WriteToServer(dt);
                    swAll.Stop();
                }
            }
        }

        /// <summary>
        /// 使用事务批量插入数据
        /// </summary>       
        public ExecResult InsertSingleTable(DataTable dt, string tableName)
        {
            // An empty table returns at once with result false and no message, the same as the
            // default value.
            ExecResult res = new ExecResult();
            if (dt.Rows.Count == 0)
            {
                return res;
            }
            using (SqlConnection connection = new SqlConnection(MySQLContionString))
            {

                // A newly created connection is always closed, so this branch always opens it.
                if (connection.State != System.Data.ConnectionState.Open)
                {
                    connection.Open();
                }
                using (SqlTransaction transaction = connection.BeginTransaction())
                {
                    // Passing the transaction enlists the bulk copy in it, so the commit or
                    // rollback below covers every inserted row.
                    using (SqlBulkCopy sqlBC = new SqlBulkCopy(connection, SqlBulkCopyOptions.Default, transaction))
                    {
                        // BulkCopyTimeout is in seconds.
                        sqlBC.BulkCopyTimeout = 5000;
                        //每一批次中的行数
                        sqlBC.BatchSize = dt.Rows.Count;
                        //这里是数据库的目标表名
                        sqlBC.DestinationTableName = tableName;
                        try
                        {
                            // Mapping by name means each DataTable column must exist under the
                            // same name in the destination. Destination columns that are not
                            // mapped receive their default or NULL.
                            for (int i = 0; i < dt.Columns.Count; i++)
                            {
                                //这里匹配数据表与数据库表的列名
                                sqlBC.ColumnMappings.Add(dt.Columns[i].ColumnName, dt.Columns[i].ColumnName);
                            }
                            //插入数据库
                            sqlBC.WriteToServer(dt);
                            // Commit runs only after WriteToServer finishes. The catch below rolls
                            // back and returns the error with the exception text in data instead
                            // of throwing.
                            transaction.Commit();
                            res.result = true;
                        }
                        catch (Exception ex)
                        {
                            res.msg = "程序异常!";
                            res.data = ex.ToString();
                            transaction.Rollback();
                        }
                    }
                }
            }
            return res;
        }


        /// <summary>
        /// 使用事务批量插入数据
        /// </summary>       
        public ExecResult InsertSingleTable(DataTable dt, string tableName, string sql)
        {
            ExecResult res = new ExecResult();
            // An empty table returns before sql runs, so the statement is skipped too.
            if (dt.Rows.Count == 0)
            {
                return res;
            }
            using (SqlConnection connection = new SqlConnection(MySQLContionString))
            {

                if (connection.State != System.Data.ConnectionState.Open)
                {
                    connection.Open();
                }
                using (SqlTransaction transaction = connection.BeginTransaction())
                {
                    try
                    {
                        // The command must carry the transaction because the connection has one
                        // pending; sql and the bulk copy then commit or roll back together.
                        SqlCommand cmd = new SqlCommand(sql, connection, transaction);
                        cmd.ExecuteNonQuery();
                    }
                    catch (Exception ex)
                    {
                        res.msg = "程序异常!";
                        res.data = ex.ToString();
                        transaction.Rollback();
                        // Unlike the two-argument overload, failures here are rethrown after the
                        // rollback, so the res values set just before never reach the caller.
                        throw;
                    }
                    using (SqlBulkCopy sqlBC = new SqlBulkCopy(connection, SqlBulkCopyOptions.Default, transaction))
                    {
                        sqlBC.BulkCopyTimeout = 5000;
                        //每一批次中的行数
                        sqlBC.BatchSize = dt.Rows.Count;
                        //这里是数据库的目标表名
                        sqlBC.DestinationTableName = tableName;
                        try
                        {
                            for (int i = 0; i < dt.Columns.Count; i++)
                            {
                                //这里匹配数据表与数据库表的列名
                                sqlBC.ColumnMappings.Add(dt.Columns[i].ColumnName, dt.Columns[i].ColumnName);
                            }
                            //插入数据库
                            sqlBC.WriteToServer(dt);
                            transaction.Commit();
                            res.result = true;
                        }
                        catch (Exception ex)
                        {
                            res.msg = "程序异常!";
                            res.data = ex.ToString();
                            transaction.Rollback();
                            // As above: after the rollback the exception propagates, and nothing
                            // is returned.
                            throw;
                        }
                    }
                }
            }
            return res;
        }
        #endregion

    }
}
