/*
 * Wraps a SQL Server connection string and runs queries, commands, stored procedures and bulk
 * inserts against it. Each method opens its own SqlConnection and closes it before returning, so
 * no connection or transaction is shared between calls and the instance holds only the string.
 * Query methods return DataSet or DataTable results, Execute returns the affected row count, and
 * the InsertSingleTable overloads wrap SqlBulkCopy in a transaction and report through ExecResult.
 * Cnn's logging methods use the parameterized Execute to store their log rows.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;

namespace PullRecord
{
    internal class Cnn_Data
    {
        /// <summary>
        /// Set once by the constructor and read by every method to open a fresh connection.
        /// </summary>
        private string MySQLContionString = string.Empty;
        public Cnn_Data(string mySQLContionString)
        {
            this.MySQLContionString = mySQLContionString;
        }

        #region 获取查询结构
        /// <summary>
        /// 获取查询结构
        /// </summary>
        /// <param name="tableName">表名</param>
        /// <param name="Columns">字段名</param>
        /// <returns></returns>
        public DataTable GetSchemaData(string tableName, string Columns)
        {
            SqlConnection Conns = new SqlConnection(MySQLContionString);
            bool bDone = true;
            DataSet dsTest = new DataSet();
            try
            {

                // tableName and Columns go into the SQL text as written; the always-false where 1
                // = 0 returns no rows, so only the column layout is fetched, e.g. ("Emp", "*")
                // runs select * from Emp where 1 = 0.
                string sql = string.Format(" select {1} from {0} where 1 = 0", tableName, Columns);

                Conns.Open();
                using (SqlCommand oraSelect = new SqlCommand(sql, Conns))
                {
                    oraSelect.CommandType = CommandType.Text;

                    SqlDataAdapter dapTest = new SqlDataAdapter();
                    dapTest.SelectCommand = oraSelect;
                    // AddWithKey also loads the primary key and column constraints such as
                    // MaxLength and AllowDBNull, not just names and types.
                    dapTest.MissingSchemaAction = MissingSchemaAction.AddWithKey;

                    dapTest.Fill(dsTest);
                    oraSelect.Dispose();
                    // bDone is cleared only after Fill completes; if Fill throws, control jumps to
                    // the catch and the later bDone check is never reached.
                    bDone = false;
                }
                if (null == dsTest || dsTest.Tables.Count == 0)
                {
                    throw new Exception(string.Format("未获取到表{0}的结构", tableName));
                }

                if (bDone) throw new Exception(string.Format("获取表{0}结构的时候发生未知错误", tableName));

                // Copy returns a new table with the same schema and no link to dsTest.
                return dsTest.Tables[0].Copy();
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                // The finally closes the connection on both the return path and the rethrow path.
                Conns.Close();
            }
        }

        /// <summary>
        /// 获取查询结构
        /// </summary>
        /// <param name="Columns">字段名</param>
        /// <returns></returns>
        public DataTable GetSchemaData(string Columns)
        {
            // There is no FROM clause, so Columns must be expressions the server can evaluate
            // alone, e.g. "GETDATE() AS Now" gives a one-row table with a Now column.
            string sql = string.Format("SELECT {0} ", Columns);
            SqlConnection Conns = new SqlConnection(MySQLContionString);

            try
            {
                Conns.Open();

                using (SqlDataAdapter oraSelect = new SqlDataAdapter(sql, Conns))
                {
                    DataSet dsTest = new DataSet();
                    oraSelect.Fill(dsTest);
                    oraSelect.Dispose();
                    // Only the first result table is returned; Tables[0] throws if the statement
                    // produced no result set.
                    return dsTest.Tables[0];
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                Conns.Close();
            }
        }
        #endregion

        #region 公共执行方法
        /// <summary>
        /// 执行单条查询
        /// </summary>
        /// <param name="sql"></param>
        /// <returns></returns>
        public DataSet GetDataSet(string sql)
        {
            SqlConnection Conns = new SqlConnection(MySQLContionString);
            try
            {
                Conns.Open();

                using (SqlDataAdapter oraSelect = new SqlDataAdapter(sql, Conns))
                {
                    DataSet dsTest = new DataSet();
                    // Fill adds one DataTable per result set in the batch, named Table, Table1 and
                    // so on.
                    oraSelect.Fill(dsTest);
                    oraSelect.Dispose();
                    return dsTest;
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                Conns.Close();
            }
        }


        /// <summary>
        /// 执行单条sql语句，并返回参数
        /// </summary>
        /// <param name="sql"></param>
        /// <returns></returns>
        public int Execute(string sql)
        {
            SqlConnection Conns = new SqlConnection(MySQLContionString);
            try
            {
                Conns.Open();
                using (SqlCommand cmd = new SqlCommand(sql, Conns))
                {
                    // The count from ExecuteNonQuery is the number of rows affected by INSERT,
                    // UPDATE or DELETE, and -1 for other statements such as DDL.
                    cmd.Prepare();
                    return cmd.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {

                throw ex;
            }
            finally
            {
                Conns.Close();
            }
        }

        /// <summary>
        /// 执行带参数的单条sql语句
        /// </summary>
        /// <param name="sql"></param>
        /// <param name="parameters"></param>
        /// <returns></returns>
        public int Execute(string sql, SqlParameter[] parameters)
        {
            // Unlike the other methods here this has no catch, so exceptions propagate unchanged
            // while the finally still closes the connection.
            SqlConnection Conns = new SqlConnection(MySQLContionString);
            try
            {
                Conns.Open();
                using (SqlCommand cmd = new SqlCommand(sql, Conns))
                {
                    // A null array runs the SQL without parameters; disposing the command does not
                    // detach added parameters, so callers must build new SqlParameter objects for
                    // each call.
                    if (parameters != null)
                        cmd.Parameters.AddRange(parameters);
                    return cmd.ExecuteNonQuery();
                }
            }
            finally
            {
                Conns.Close();
            }
        }
        #endregion

        #region 执行存储过程
        /// <summary>
        /// The first result set lands in a table named tableName and later ones in tableName1,
        /// tableName2 and so on; the using block closes the connection even when Fill throws.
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

        private SqlCommand BuildQueryCommand(SqlConnection connection, string storedProcName, IDataParameter[] parameters)
        {
            SqlCommand command = new SqlCommand(storedProcName, connection);
            command.CommandType = CommandType.StoredProcedure;
            // CommandTimeout is in seconds, so 500000 lets a procedure run for almost six days
            // before the client gives up.
            command.CommandTimeout = 500000;

            // Each element is cast to SqlParameter, so other IDataParameter types throw
            // InvalidCastException; null entries are skipped, and a null array throws before any
            // parameter is added.
            foreach (SqlParameter parameter in parameters)
            {
                if (parameter != null)
                {
                    // 检查未分配值的输入参数,将其分配以DBNull.Value.
                    if ((parameter.Direction == ParameterDirection.InputOutput || parameter.Direction == ParameterDirection.Input) && (parameter.Value == null))
                    {
                        // A null Value makes ADO.NET leave the parameter out of the call, which
                        // the procedure reports as missing unless it has a default; Output and
                        // ReturnValue parameters are not touched.
                        parameter.Value = DBNull.Value;
                    }
                    command.Parameters.Add(parameter);
                }
            }

            return command;
        }
        #endregion

        #region 批量插入方法 SqlBulkCopy
        public void BulkInsert(DataTable dt, string dtName)
        {
            Stopwatch sw = new Stopwatch();

            using (SqlConnection conn = new SqlConnection(MySQLContionString))
            {
                // No column mappings are set, so DataTable columns map to destination columns by
                // position.
                SqlBulkCopy bulk = new SqlBulkCopy(conn);

                bulk.DestinationTableName = dtName;

                // A BatchSize equal to the row count sends all rows as one batch, e.g. 5000 rows
                // go to the server in a single batch.
                bulk.BatchSize = dt.Rows.Count;

                conn.Open();

                sw.Start();
                // An empty table writes nothing, though the connection is still opened and closed.
                if (dt != null && dt.Rows.Count != 0)
                {
                    bulk.WriteToServer(dt);
                    sw.Stop();
                }
            }
        }
        #endregion

        #region 批量插入方法 SqlBulkCopy 事务
        /// <summary>
        /// 批量插入方法 SqlBulkCopy 事务
        /// </summary>
        /// <param name="dt">表</param>
        /// <param name="tableName">数据库表</param>
        public ExecResult InsertSingleTable(DataTable dt, string tableName)
        {
            ExecResult result = new ExecResult();
            // An empty table returns the default ExecResult, with result false and no msg, without
            // touching the database.
            if (dt.Rows.Count == 0)
            {
                return result;
            }
            using (SqlConnection sqlConn = new SqlConnection(MySQLContionString))
            {
                // A newly created connection is always Closed, so this branch always opens it.
                if (sqlConn.State != ConnectionState.Open)
                {
                    sqlConn.Open();
                }
                using (SqlTransaction tran = sqlConn.BeginTransaction())
                {
                    using (SqlBulkCopy bulkCopy = new SqlBulkCopy(sqlConn, SqlBulkCopyOptions.Default, tran))
                    {
                        // BulkCopyTimeout is in seconds.
                        bulkCopy.BulkCopyTimeout = 5000;
                        bulkCopy.BatchSize = dt.Rows.Count;
                        bulkCopy.DestinationTableName = tableName;

                        try
                        {
                            // Columns are mapped by name, so each DataTable column must exist
                            // under the same name in the destination table; column order then does
                            // not matter.
                            for (int i = 0; i < dt.Columns.Count; i++)
                            {
                                bulkCopy.ColumnMappings.Add(dt.Columns[i].ColumnName, dt.Columns[i].ColumnName);
                            }

                            bulkCopy.WriteToServer(dt);
                            // Commit comes only after every row is written, so a failure part way
                            // leaves none of dt's rows in the table.
                            tran.Commit();
                            result.result = true;
                        }
                        catch (Exception ex)
                        {
                            // This overload reports failure through the returned ExecResult, with
                            // the full exception text in data, instead of throwing.
                            result.msg = "程序异常!";
                            result.data = ex.ToString();
                            tran.Rollback();
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Runs sql and then the bulk copy in one transaction, so the statement's effect and the
        /// new rows commit or roll back together; with an empty dt it returns before sql runs.
        /// </summary>
        public ExecResult InsertSingleTable(DataTable dt, string tableName, string sql)
        {
            ExecResult result = new ExecResult();
            if (dt.Rows.Count == 0)
            {
                return result;
            }
            using (SqlConnection sqlConn = new SqlConnection(MySQLContionString))
            {
                if (sqlConn.State != ConnectionState.Open)
                {
                    sqlConn.Open();
                }
                using (SqlTransaction tran = sqlConn.BeginTransaction())
                {
                    try
                    {
                        //指定的删除原数据表中的数据
                        SqlCommand cmd = new SqlCommand(sql, sqlConn, tran);
                        // The command is given tran because SqlClient refuses to run a command on
                        // a connection with a pending transaction unless it joins that
                        // transaction.
                        cmd.ExecuteNonQuery();
                    }
                    catch (Exception ex)
                    {
                        result.msg = "程序异常!";
                        result.data = ex.ToString();
                        tran.Rollback();
                        // The error is rethrown after rollback, so the msg and data set here never
                        // reach the caller; only the exception does.
                        throw;
                    }
                    using (SqlBulkCopy bulkCopy = new SqlBulkCopy(sqlConn, SqlBulkCopyOptions.Default, tran))
                    {
                        bulkCopy.BulkCopyTimeout = 5000;
                        bulkCopy.BatchSize = dt.Rows.Count;
                        bulkCopy.DestinationTableName = tableName;

                        try
                        {

                            for (int i = 0; i < dt.Columns.Count; i++)
                            {
                                bulkCopy.ColumnMappings.Add(dt.Columns[i].ColumnName, dt.Columns[i].ColumnName);
                            }

                            bulkCopy.WriteToServer(dt);
                            tran.Commit();
                            result.result = true;
                        }
                        catch (Exception ex)
                        {
                            result.msg = "程序异常!";
                            result.data = ex.ToString();
                            tran.Rollback();
                            throw;
                        }
                    }
                }
            }
            return result;
        }
        #endregion
    }
}
