using VALRELIO.Runtime.GSql.Client.ADO;
using System;
using System.Collections.Generic;
using System.Data;

namespace VALRELIO.Services.GSqlWraper
{
    /// <summary>
    /// Static entry points for running commands. Each call opens a connection (its own or the one
    /// passed in), runs one command, and closes the connection again.
    /// </summary>
    public class LiteDB
    {
        /// <summary>
        /// 测试连接地址
        /// </summary>
        /// <param name="providerName"></param>
        /// <param name="databaseType"></param>
        /// <param name="dataSource"></param>
        /// <param name="initialCatalog"></param>
        /// <param name="userId"></param>
        /// <param name="password"></param>
        /// <returns></returns>
        public static bool TestConnect(string providerName, string databaseType, string dataSource, string initialCatalog, string userId, string password)
        {
            // The method never returns false. A failed Open throws to the caller. The connection
            // is disposed either way.
            using (GSqlConnection gSqlConnection = LiteConnection.GetGSqlConnection(providerName, databaseType, dataSource, initialCatalog, userId, password))
            {
                gSqlConnection.Open();
                if (gSqlConnection.State == ConnectionState.Open)
                {
                    gSqlConnection.Close();
                }
            }
            return true;
        }

        /// <summary>
        /// 执行查询并返回对象实例
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="gsql"></param>
        /// <param name="recordMapper"></param>
        /// <param name="parameterMapper"></param>
        /// <param name="outputMapper"></param>
        /// <param name="dsName"></param>
        /// <param name="gSqlConn"></param>
        /// <returns></returns>
        public static T ExecuteAndGetInstance<T>(string gsql, RecordMapper<T> recordMapper, ParameterMapper parameterMapper, OutputParameterMapper outputMapper = null, string dsName = "default", GSqlConnection gSqlConn = null) where T : new()
        {
            return ExecuteAndGetInstance(gsql, new RecordMapper<T>[1] { recordMapper }, parameterMapper, outputMapper, dsName, gSqlConn);
        }

        /// <summary>
        /// 执行查询并返回对象实例
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="gsql"></param>
        /// <param name="recordMapper"></param>
        /// <param name="parameterMapper"></param>
        /// <param name="gSqlConn"></param>
        /// <returns></returns>
        public static T ExecuteAndGetInstance<T>(string gsql, RecordMapper<T> recordMapper, ParameterMapper parameterMapper, GSqlConnection gSqlConn) where T : new()
        {
            return ExecuteAndGetInstance(gsql, new RecordMapper<T>[1] { recordMapper }, parameterMapper, null, null, gSqlConn);
        }

        /// <summary>
        /// 执行查询并返回对象实例
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="procedureName"></param>
        /// <param name="recordMapper"></param>
        /// <param name="parameterMapper"></param>
        /// <param name="outputMapper"></param>
        /// <param name="dsName"></param>
        /// <param name="gSqlConn"></param>
        /// <returns></returns>
        public static T ExecuteProAndGetInstance<T>(string procedureName, RecordMapper<T> recordMapper, ParameterMapper parameterMapper, OutputParameterMapper outputMapper = null, string dsName = "default", GSqlConnection gSqlConn = null) where T : new()
        {
            return ExecuteProAndGetInstance(procedureName, new RecordMapper<T>[1] { recordMapper }, parameterMapper, outputMapper, dsName, gSqlConn);
        }

        /// <summary>
        /// 执行查询并返回对象实例
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="procedureName"></param>
        /// <param name="recordMapper"></param>
        /// <param name="parameterMapper"></param>
        /// <param name="gSqlConn"></param>
        /// <returns></returns>
        public static T ExecuteProAndGetInstance<T>(string procedureName, RecordMapper<T> recordMapper, ParameterMapper parameterMapper, GSqlConnection gSqlConn) where T : new()
        {
            return ExecuteProAndGetInstance(procedureName, new RecordMapper<T>[1] { recordMapper }, parameterMapper, null, null, gSqlConn);
        }

        /// <summary>
        /// 执行查询并返回对象实例
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="gsql"></param>
        /// <param name="recordMappers"></param>
        /// <param name="parameterMapper"></param>
        /// <param name="outputMapper"></param>
        /// <param name="dsName"></param>
        /// <param name="gSqlConn"></param>
        /// <returns></returns>
        public static T ExecuteAndGetInstance<T>(string gsql, RecordMapper<T>[] recordMappers, ParameterMapper parameterMapper, OutputParameterMapper outputMapper = null, string dsName = "default", GSqlConnection gSqlConn = null) where T : new()
        {
            // The instance is built before the query runs. If no row is read, default(T) is
            // returned, which is null for reference types.
            T instance = new T();
            if (!ExecuteAndHydrateInstance(CommandType.Text, instance, gsql, recordMappers, parameterMapper, outputMapper, dsName, gSqlConn))
            {
                return default(T);
            }
            return instance;
        }

        /// <summary>
        /// 执行查询并返回对象实例
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="procedureName"></param>
        /// <param name="recordMappers"></param>
        /// <param name="parameterMapper"></param>
        /// <param name="outputMapper"></param>
        /// <param name="dsName"></param>
        /// <param name="gSqlConn"></param>
        /// <returns></returns>
        public static T ExecuteProAndGetInstance<T>(string procedureName, RecordMapper<T>[] recordMappers, ParameterMapper parameterMapper, OutputParameterMapper outputMapper = null, string dsName = "default", GSqlConnection gSqlConn = null) where T : new()
        {
            T instance = new T();
            if (!ExecuteAndHydrateInstance(CommandType.StoredProcedure, instance, procedureName, recordMappers, parameterMapper, outputMapper, dsName, gSqlConn))
            {
                return default(T);
            }
            return instance;
        }

        /// <summary>
        /// 执行查询并返回对象实例列表
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="gsql"></param>
        /// <param name="recordMapper"></param>
        /// <param name="parameterMapper"></param>
        /// <param name="outputMapper"></param>
        /// <param name="dsName"></param>
        /// <param name="gSqlConn"></param>
        /// <returns></returns>
        public static List<T> ExecuteAndGetInstanceList<T>(string gsql, RecordMapper<T> recordMapper, ParameterMapper parameterMapper, OutputParameterMapper outputMapper = null, string dsName = "default", GSqlConnection gSqlConn = null) where T : new()
        {
            return ExecuteAndGetInstanceList(gsql, new RecordMapper<T>[1] { recordMapper }, parameterMapper, outputMapper, dsName, gSqlConn);
        }

        /// <summary>
        /// 执行查询并返回对象实例列表
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="gsql"></param>
        /// <param name="recordMapper"></param>
        /// <param name="parameterMapper"></param>
        /// <param name="gSqlConn"></param>
        /// <returns></returns>
        public static List<T> ExecuteAndGetInstanceList<T>(string gsql, RecordMapper<T> recordMapper, ParameterMapper parameterMapper, GSqlConnection gSqlConn) where T : new()
        {
            return ExecuteAndGetInstanceList(gsql, new RecordMapper<T>[1] { recordMapper }, parameterMapper, null, null, gSqlConn);
        }

        /// <summary>
        /// 执行查询并返回对象实例列表
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="procedureName"></param>
        /// <param name="recordMapper"></param>
        /// <param name="parameterMapper"></param>
        /// <param name="outputMapper"></param>
        /// <param name="dsName"></param>
        /// <param name="gSqlConn"></param>
        /// <returns></returns>
        public static List<T> ExecuteProAndGetInstanceList<T>(string procedureName, RecordMapper<T> recordMapper, ParameterMapper parameterMapper, OutputParameterMapper outputMapper = null, string dsName = "default", GSqlConnection gSqlConn = null) where T : new()
        {
            return ExecuteProAndGetInstanceList(procedureName, new RecordMapper<T>[1] { recordMapper }, parameterMapper, outputMapper, dsName, gSqlConn);
        }

        /// <summary>
        /// 执行查询并返回对象实例列表
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="procedureName"></param>
        /// <param name="recordMapper"></param>
        /// <param name="parameterMapper"></param>
        /// <param name="gSqlConn"></param>
        /// <returns></returns>
        public static List<T> ExecuteProAndGetInstanceList<T>(string procedureName, RecordMapper<T> recordMapper, ParameterMapper parameterMapper, GSqlConnection gSqlConn) where T : new()
        {
            return ExecuteProAndGetInstanceList(procedureName, new RecordMapper<T>[1] { recordMapper }, parameterMapper, null, null, gSqlConn);
        }

        /// <summary>
        /// 执行查询并返回对象实例列表
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="gsql"></param>
        /// <param name="recordMappers"></param>
        /// <param name="parameterMapper"></param>
        /// <param name="outputMapper"></param>
        /// <param name="dsName"></param>
        /// <param name="gSqlConn"></param>
        /// <returns></returns>
        public static List<T> ExecuteAndGetInstanceList<T>(string gsql, RecordMapper<T>[] recordMappers, ParameterMapper parameterMapper, OutputParameterMapper outputMapper = null, string dsName = "default", GSqlConnection gSqlConn = null) where T : new()
        {
            List<T> list = new List<T>();
            // An empty result gives an empty list, not null.
            ExecuteAndHydrateInstanceList(CommandType.Text, list, gsql, recordMappers, parameterMapper, outputMapper, dsName, gSqlConn);
            return list;
        }

        /// <summary>
        /// 执行查询并返回对象实例列表
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="procedureName"></param>
        /// <param name="recordMappers"></param>
        /// <param name="parameterMapper"></param>
        /// <param name="outputMapper"></param>
        /// <param name="dsName"></param>
        /// <param name="gSqlConn"></param>
        /// <returns></returns>
        public static List<T> ExecuteProAndGetInstanceList<T>(string procedureName, RecordMapper<T>[] recordMappers, ParameterMapper parameterMapper, OutputParameterMapper outputMapper = null, string dsName = "default", GSqlConnection gSqlConn = null) where T : new()
        {
            List<T> list = new List<T>();
            ExecuteAndHydrateInstanceList(CommandType.StoredProcedure, list, procedureName, recordMappers, parameterMapper, outputMapper, dsName, gSqlConn);
            return list;
        }

        /// <summary>
        /// 执行查询并返回影响记录数
        /// </summary>
        /// <param name="procedureName"></param>
        /// <param name="parameterMapper"></param>
        /// <param name="useTransaction"></param>
        /// <param name="outputMapper"></param>
        /// <param name="dsName"></param>
        /// <param name="gSqlConn"></param>
        /// <returns></returns>
        public static int ExecuteProNonQuery(string procedureName, ParameterMapper parameterMapper, bool useTransaction = false, OutputParameterMapper outputMapper = null, string dsName = "default", GSqlConnection gSqlConn = null)
        {
            return ExecuteNonQuery(CommandType.StoredProcedure, procedureName, useTransaction, parameterMapper, outputMapper, dsName, gSqlConn);
        }

        /// <summary>
        /// 执行查询并返回影响记录数
        /// </summary>
        /// <param name="procedureName"></param>
        /// <param name="parameterMapper"></param>
        /// <param name="gSqlConn"></param>
        /// <returns></returns>
        public static int ExecuteProNonQuery(string procedureName, ParameterMapper parameterMapper, GSqlConnection gSqlConn)
        {
            return ExecuteNonQuery(CommandType.StoredProcedure, procedureName, false, parameterMapper, null, null, gSqlConn);
        }

        /// <summary>
        /// 执行查询并返回影响记录数
        /// </summary>
        /// <param name="gsql"></param>
        /// <param name="parameterMapper"></param>
        /// <param name="useTransaction"></param>
        /// <param name="outputMapper"></param>
        /// <param name="dsName"></param>
        /// <param name="gSqlConn"></param>
        /// <returns></returns>
        public static int ExecuteNonQuery(string gsql, ParameterMapper parameterMapper, bool useTransaction = false, OutputParameterMapper outputMapper = null, string dsName = "default", GSqlConnection gSqlConn = null)
        {
            return ExecuteNonQuery(CommandType.Text, gsql, useTransaction, parameterMapper, outputMapper, dsName, gSqlConn);
        }

        /// <summary>
        /// 执行查询并返回影响记录数
        /// </summary>
        /// <param name="gsql"></param>
        /// <param name="parameterMapper"></param>
        /// <param name="gSqlConn"></param>
        /// <returns></returns>
        public static int ExecuteNonQuery(string gsql, ParameterMapper parameterMapper, GSqlConnection gSqlConn)
        {
            return ExecuteNonQuery(CommandType.Text, gsql, false, parameterMapper, null, null, gSqlConn);
        }

        /// <summary>
        /// 执行查询并返回数据集
        /// </summary>
        /// <param name="procedureName"></param>
        /// <param name="parameterMapper"></param>
        /// <param name="outputMapper"></param>
        /// <param name="dsName"></param>
        /// <param name="gSqlConn"></param>
        /// <returns></returns>
        public static DataSet ExecuteProDataSet(string procedureName, ParameterMapper parameterMapper, OutputParameterMapper outputMapper = null, string dsName = "default", GSqlConnection gSqlConn = null)
        {
            return ExecuteDataSet(CommandType.StoredProcedure, procedureName, parameterMapper, outputMapper, dsName, gSqlConn);
        }

        /// <summary>
        /// 执行查询并返回数据集
        /// </summary>
        /// <param name="procedureName"></param>
        /// <param name="parameterMapper"></param>
        /// <param name="gSqlConn"></param>
        /// <returns></returns>
        public static DataSet ExecuteProDataSet(string procedureName, ParameterMapper parameterMapper, GSqlConnection gSqlConn)
        {
            return ExecuteDataSet(CommandType.StoredProcedure, procedureName, parameterMapper, null, null, gSqlConn);
        }

        /// <summary>
        /// 执行查询并返回数据集
        /// </summary>
        /// <param name="gsql"></param>
        /// <param name="parameterMapper"></param>
        /// <param name="outputMapper"></param>
        /// <param name="dsName"></param>
        /// <param name="gSqlConn"></param>
        /// <returns></returns>
        public static DataSet ExecuteDataSet(string gsql, ParameterMapper parameterMapper = null, OutputParameterMapper outputMapper = null, string dsName = "default", GSqlConnection gSqlConn = null)
        {
            return ExecuteDataSet(CommandType.Text, gsql, parameterMapper, outputMapper, dsName, gSqlConn);
        }

        /// <summary>
        /// 执行查询并返回数据集
        /// </summary>
        /// <param name="gsql"></param>
        /// <param name="parameterMapper"></param>
        /// <param name="gSqlConn"></param>
        /// <returns></returns>
        public static DataSet ExecuteDataSet(string gsql, ParameterMapper parameterMapper, GSqlConnection gSqlConn)
        {
            return ExecuteDataSet(CommandType.Text, gsql, parameterMapper, null, null, gSqlConn);
        }

        /// <summary>
        /// 执行查询并返回首行首列
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="gsql"></param>
        /// <param name="parameterMapper"></param>
        /// <param name="outputMapper"></param>
        /// <param name="dsName"></param>
        /// <param name="gSqlConn"></param>
        /// <returns></returns>
        public static T ExecuteScalar<T>(string gsql, ParameterMapper parameterMapper, OutputParameterMapper outputMapper = null, string dsName = "default", GSqlConnection gSqlConn = null)
        {
            return ExecuteScalar<T>(CommandType.Text, gsql, parameterMapper, outputMapper, dsName, gSqlConn);
        }

        /// <summary>
        /// 执行查询并返回首行首列
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="gsql"></param>
        /// <param name="parameterMapper"></param>
        /// <param name="gSqlConn"></param>
        /// <returns></returns>
        public static T ExecuteScalar<T>(string gsql, ParameterMapper parameterMapper, GSqlConnection gSqlConn)
        {
            return ExecuteScalar<T>(CommandType.Text, gsql, parameterMapper, null, null, gSqlConn);
        }

        /// <summary>
        /// 执行查询并返回首行首列
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="procedureName"></param>
        /// <param name="parameterMapper"></param>
        /// <param name="outputMapper"></param>
        /// <param name="dsName"></param>
        /// <param name="gSqlConn"></param>
        /// <returns></returns>
        public static T ExecuteProScalar<T>(string procedureName, ParameterMapper parameterMapper, OutputParameterMapper outputMapper = null, string dsName = "default", GSqlConnection gSqlConn = null)
        {
            return ExecuteScalar<T>(CommandType.StoredProcedure, procedureName, parameterMapper, outputMapper, dsName, gSqlConn);
        }

        /// <summary>
        /// 执行查询并返回首行首列
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="procedureName"></param>
        /// <param name="parameterMapper"></param>
        /// <param name="gSqlConn"></param>
        /// <returns></returns>
        public static T ExecuteProScalar<T>(string procedureName, ParameterMapper parameterMapper, GSqlConnection gSqlConn)
        {
            return ExecuteScalar<T>(CommandType.StoredProcedure, procedureName, parameterMapper, null, null, gSqlConn);
        }

        /// <summary>
        /// 创建sql命令
        /// </summary>
        /// <param name="conn"></param>
        /// <param name="gsql"></param>
        /// <param name="cmdType"></param>
        /// <param name="parameterMapper"></param>
        /// <returns></returns>
        public static GSqlCommand CreateCommand(GSqlConnection conn, string gsql, CommandType cmdType, ParameterMapper parameterMapper)
        {
            GSqlCommand gSqlCommand = new GSqlCommand();
            gSqlCommand.Connection = conn;
            gSqlCommand.CommandText = gsql;
            gSqlCommand.CommandType = cmdType;
            if (parameterMapper != null)
            {
                // The parameter mapper runs before the command executes, so any parameters it adds
                // are bound to this command.
                ParameterSet set = new ParameterSet(gSqlCommand);
                parameterMapper(set);
            }
            return gSqlCommand;
        }

        /// <summary>
        /// 解析命令
        /// </summary>
        /// <param name="cmdType"></param>
        /// <param name="gsql"></param>
        /// <param name="useTransaction"></param>
        /// <param name="parameterMapper"></param>
        /// <param name="outputMapper"></param>
        /// <param name="dsName"></param>
        /// <param name="gSqlConn"></param>
        /// <returns></returns>
        /// <exception cref="T:System.ArgumentNullException"></exception>
        private static int ExecuteNonQuery(CommandType cmdType, string gsql, bool useTransaction, ParameterMapper parameterMapper, OutputParameterMapper outputMapper = null, string dsName = "default", GSqlConnection gSqlConn = null)
        {
            int result = 0;
            // The using block disposes the connection when it ends, including a connection the
            // caller passed in. That connection cannot be reused after this call.
            using (GSqlConnection conn = LiteConnection.GetGSqlConnection(dsName, gSqlConn))
            {
                GSqlTransaction gSqlTransaction = null;
                try
                {
                    // The null check is inside the try, so the catch and finally blocks run for it
                    // as well.
                    if (conn == null)
                    {
                        throw new ArgumentNullException("GSqlDataAccessFactory.GetConnection", "数据库初始化失败，连接串：" + dsName);
                    }
                    if (conn.State != ConnectionState.Open)
                    {
                        conn.Open();
                    }
                    GSqlCommand gSqlCommand = CreateCommand(conn, gsql, cmdType, parameterMapper);
                    if (useTransaction)
                    {
                        // The transaction is started after the parameters are mapped and wraps
                        // this one command only.
                        gSqlTransaction = conn.BeginTransaction();
                        gSqlCommand.Transaction = gSqlTransaction;
                    }
                    result = gSqlCommand.ExecuteNonQuery();
                    if (gSqlTransaction != null)
                    {
                        // The commit happens before output parameters are read. A committed
                        // transaction is not rolled back when outputMapper throws.
                        gSqlTransaction.Commit();
                        gSqlTransaction = null;
                    }
                    // Output parameters are read after execution while the connection is still
                    // open. This differs from the reader-based methods, which read them after
                    // closing.
                    if (outputMapper != null)
                    {
                        ParameterSet set = new ParameterSet(gSqlCommand);
                        outputMapper(set);
                    }
                }
                catch
                {
                    if (gSqlTransaction != null)
                    {
                        gSqlTransaction.Rollback();
                    }
                    throw;
                }
                finally
                {
                    if (conn != null)
                    {
                        conn.Close();
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// 执行并装配对象实例列表
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="cmdType"></param>
        /// <param name="instanceList"></param>
        /// <param name="gsql"></param>
        /// <param name="recordMappers"></param>
        /// <param name="parameterMapper"></param>
        /// <param name="outputMapper"></param>
        /// <param name="dsName"></param>
        /// <param name="gSqlConn"></param>
        /// <exception cref="T:System.ArgumentNullException"></exception>
        private static void ExecuteAndHydrateInstanceList<T>(CommandType cmdType, List<T> instanceList, string gsql, RecordMapper<T>[] recordMappers, ParameterMapper parameterMapper, OutputParameterMapper outputMapper = null, string dsName = "default", GSqlConnection gSqlConn = null) where T : new()
        {
            // The command is declared outside the using block so that output parameters can still
            // be read after the connection is closed.
            GSqlCommand gSqlCommand;
            using (GSqlConnection conn = LiteConnection.GetGSqlConnection(dsName, gSqlConn))
            {
                if (conn == null)
                {
                    throw new ArgumentNullException("GSqlDataAccessFactory.GetConnection", "数据库初始化失败，连接串：" + dsName);
                }
                if (conn.State != ConnectionState.Open)
                {
                    conn.Open();
                }
                gSqlCommand = CreateCommand(conn, gsql, cmdType, parameterMapper);
                using (IDataReader dataReader = gSqlCommand.ExecuteReader())
                {
                    // resultIndex selects the mapper for each result set in turn. Result sets
                    // beyond recordMappers.Length are skipped. An empty recordMappers array reads
                    // nothing.
                    int resultIndex = 0;
                    do
                    {
                        if (resultIndex >= recordMappers.Length)
                        {
                            break;
                        }
                        while (dataReader.Read())
                        {
                            // Each row creates a new instance, and the rows of all result sets go
                            // into the same list in order.
                            T instance = new T();
                            recordMappers[resultIndex](dataReader, instance);
                            instanceList.Add(instance);
                        }
                        resultIndex++;
                    }
                    while (dataReader.NextResult());
                    dataReader.Close();
                }
                conn.Close();
            }
            // Output parameters are mapped only after the reader is closed. Many providers fill
            // output values only once the reader has been closed.
            if (outputMapper != null)
            {
                ParameterSet set = new ParameterSet(gSqlCommand);
                outputMapper(set);
            }
        }

        /// <summary>
        /// 执行并装配对象实例
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="cmdType"></param>
        /// <param name="objectInstance"></param>
        /// <param name="gsql"></param>
        /// <param name="recordMappers"></param>
        /// <param name="parameterMapper"></param>
        /// <param name="outputMapper"></param>
        /// <param name="dsName"></param>
        /// <param name="gSqlConn"></param>
        /// <returns></returns>
        /// <exception cref="T:System.ArgumentNullException"></exception>
        private static bool ExecuteAndHydrateInstance<T>(CommandType cmdType, T objectInstance, string gsql, RecordMapper<T>[] recordMappers, ParameterMapper parameterMapper, OutputParameterMapper outputMapper = null, string dsName = "default", GSqlConnection gSqlConn = null) where T : new()
        {
            bool result = false;
            GSqlCommand gSqlCommand;
            using (GSqlConnection conn = LiteConnection.GetGSqlConnection(dsName, gSqlConn))
            {
                if (conn == null)
                {
                    throw new ArgumentNullException("GSqlDataAccessFactory.GetConnection", "数据库初始化失败，连接串：" + dsName);
                }
                if (conn.State != ConnectionState.Open)
                {
                    conn.Open();
                }
                gSqlCommand = CreateCommand(conn, gsql, cmdType, parameterMapper);
                using (IDataReader dataReader = gSqlCommand.ExecuteReader())
                {
                    // Every row of every mapped result set is applied to the same single instance,
                    // so later rows overwrite earlier values. The result becomes true as soon as
                    // any row is read.
                    int resultIndex = 0;
                    do
                    {
                        if (resultIndex >= recordMappers.Length)
                        {
                            break;
                        }
                        while (dataReader.Read())
                        {
                            recordMappers[resultIndex](dataReader, objectInstance);
                            result = true;
                        }
                        resultIndex++;
                    }
                    while (dataReader.NextResult());
                    dataReader.Close();
                }
                conn.Close();
            }
            if (outputMapper != null)
            {
                ParameterSet set = new ParameterSet(gSqlCommand);
                outputMapper(set);
            }
            return result;
        }

        private static T ExecuteScalar<T>(CommandType cmdType, string gsql, ParameterMapper parameterMapper, OutputParameterMapper outputMapper = null, string dsName = "default", GSqlConnection gSqlConn = null)
        {
            object obj;
            GSqlCommand gSqlCommand;
            // The connection is closed inside the using block, before output parameters are
            // mapped. This differs from ExecuteNonQuery, which reads them before its finally
            // block.
            using (GSqlConnection gSqlConnection = LiteConnection.GetGSqlConnection(dsName, gSqlConn))
            {
                if (gSqlConnection == null)
                {
                    throw new ArgumentNullException("GSqlDataAccessFactory.GetConnection", "数据库初始化失败，连接串：" + dsName);
                }
                if (gSqlConnection.State != ConnectionState.Open)
                {
                    gSqlConnection.Open();
                }
                gSqlCommand = CreateCommand(gSqlConnection, gsql, cmdType, parameterMapper);
                obj = gSqlCommand.ExecuteScalar();
                gSqlConnection.Close();
                if (outputMapper != null)
                {
                    ParameterSet set = new ParameterSet(gSqlCommand);
                    outputMapper(set);
                }
            }
            // No value and a database NULL both give default(T), which is null for string.
            if (obj == null || obj == DBNull.Value)
            {
                return default(T);
            }
            // String is handled separately so that any value, such as a number or a Guid, turns
            // into its text form instead of going through ChangeType.
            if (typeof(T) == typeof(string))
            {
                return (T)(object)obj.ToString();
            }
            // ChangeType cannot target Nullable<T>, so T = int? converts to int.
            return (T)Convert.ChangeType(obj, Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T));
        }

        /// <summary>
        /// 解析命令
        /// </summary>
        /// <param name="cmdType"></param>
        /// <param name="gsql"></param>
        /// <param name="parameterMapper"></param>
        /// <param name="outputMapper"></param>
        /// <param name="dsName"></param>
        /// <param name="gSqlConn"></param>
        /// <returns></returns>
        /// <exception cref="T:System.ArgumentNullException"></exception>
        private static DataSet ExecuteDataSet(CommandType cmdType, string gsql, ParameterMapper parameterMapper = null, OutputParameterMapper outputMapper = null, string dsName = "default", GSqlConnection gSqlConn = null)
        {
            DataSet dataSet = new DataSet();
            GSqlCommand gSqlCommand;
            using (GSqlConnection conn = LiteConnection.GetGSqlConnection(dsName, gSqlConn))
            {
                if (conn == null)
                {
                    throw new ArgumentNullException("GSqlDataAccessFactory.GetConnection", "数据库初始化失败，连接串：" + dsName);
                }
                if (conn.State != ConnectionState.Open)
                {
                    conn.Open();
                }
                gSqlCommand = CreateCommand(conn, gsql, cmdType, parameterMapper);
                // A provider that supplies no data adapter yields an empty DataSet, not an error.
                IDbDataAdapter dbDataAdapter = conn.GSqlProviderFactory.CreateDataAdapter();
                if (dbDataAdapter != null)
                {
                    // The adapter is given the provider's native command, not the wrapper, so it
                    // can fill the DataSet directly.
                    dbDataAdapter.SelectCommand = (IDbCommand)gSqlCommand.NativeCommand;
                    dbDataAdapter.Fill(dataSet);
                }
                conn.Close();
            }
            if (outputMapper != null)
            {
                ParameterSet set = new ParameterSet(gSqlCommand);
                outputMapper(set);
            }
            return dataSet;
        }
    }
}
