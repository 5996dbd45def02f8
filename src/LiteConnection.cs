/*
 * Turns a named data source into a GSql connection. A name (empty means "default") is looked up in
 * a process-wide cache, or else read from the business configuration XML and then the Valrelio
 * one. The entry is reduced to a provider, a database type and a semicolon-joined property string.
 * That triple becomes a connection: Microsoft SQL Server gets a translating connection-string
 * builder, and every other database type goes through the default Oracle3 provider factory. A
 * separate overload builds the same two kinds of connection from explicit server, catalog and
 * credential values instead of configuration.
 */
using System;
using System.Collections.Generic;
using System.Xml;

using VALRELIO.Runtime.GSql.Client;
using VALRELIO.Runtime.GSql.Client.ADO;

namespace VALRELIO.Services.GSqlWraper
{
    /// <summary>
    /// All members are static, and the only state is the configuration cache, which every caller in
    /// the process shares.
    /// </summary>
    public class LiteConnection
    {
        /// <summary>
        /// 根据集团统一规范的配置文件获取数据源连接
        /// </summary>
        /// <param name="dataSourceName">传入数据源名称, 如果为空额默认获取名称default的数据源连接</param>
        /// <param name="gSqlConn">已有的连接, 不为空时直接返回</param>
        public static GSqlConnection GetGSqlConnection(string dataSourceName, GSqlConnection gSqlConn = null)
        {
            // A caller that already holds a connection gets that same object back, so no
            // configuration lookup or new connection happens and dataSourceName is ignored.
            if (null != gSqlConn)
            {
                return gSqlConn;
            }
            return GetConnectionByDataSourceName(dataSourceName);
        }

        /// <summary>
        /// 根据数据源名称从配置文件获取数据连接
        /// </summary>
        /// <param name="dataSourceName">传入数据源名称, 如果为空额默认获取名称default的数据源连接</param>
        internal static GSqlConnection GetConnectionByDataSourceName(string dataSourceName = "")
        {
            // Null and empty both map to "default", so the cache and the XML lookup never see an
            // empty name; GetConnectionByDataSourceName() and GetConnectionByDataSourceName(null)
            // read the same entry.
            dataSourceName = string.IsNullOrEmpty(dataSourceName) ? "default" : dataSourceName;
            DbConfigItem dbConnectionString = GetConnectionStringFromConfigFile(dataSourceName);
            // A new connection object is created on every call, even when the configuration item
            // came from the cache.
            return BuildGSqlConnection(dbConnectionString);
        }

        private static GSqlConnection BuildGSqlConnection(DbConfigItem dbConfigItem)
        {
            GSqlConnection gsqlConnection;
            // The comparison ignores case, so "microsoft sql server" also selects this branch; any
            // other value, a misspelling included, falls through to the Oracle3 factory.
            if (string.Equals(dbConfigItem.DatabaseType, "Microsoft SQL Server", StringComparison.InvariantCultureIgnoreCase))
            {
                // The SQL Server connection is configured through the builder with TRANSLATE mode,
                // and its native string keeps the same NATIVE DATABASE and PROVIDER prefix as the
                // other branch, followed by the configured properties.
                GSqlConnectionStringBuilder connectionStringBuilder = new GSqlConnectionStringBuilder
                {
                    NativeDBType = dbConfigItem.DatabaseType,
                    NativeProvider = dbConfigItem.ProviderName,
                    TranslateMode = "TRANSLATE",
                    NativeConnectionString = string.Format("NATIVE DATABASE={0};PROVIDER={1};{2}", dbConfigItem.DatabaseType, dbConfigItem.ProviderName, dbConfigItem.PropertyStr)
                };
                // The factory is created from the configured provider name, which is
                // System.Data.SqlClient when the XML gives none, and the builder is assigned only
                // after the connection exists.
                GSqlProviderFactory gsqlProviderFactory = new GSqlProviderFactory(connectionStringBuilder.NativeProvider);
                gsqlConnection = gsqlProviderFactory.CreateConnection();
                gsqlConnection.ConnectionStringBuilder = connectionStringBuilder;
            }
            else
            {
                GSqlProviderFactory gsqlProviderFactory = GSqlProviderFactory.GetDefaultProviderFactory(NativeDb.Oracle3);
                gsqlConnection = gsqlProviderFactory.CreateConnection();
                // Here the whole configuration is passed as a plain connection string; with
                // databaseType Oracle, provider P and properties "User Id=u;Password=p" it becomes
                // "NATIVE DATABASE=Oracle;PROVIDER=P;User Id=u;Password=p".
                gsqlConnection.ConnectionString = string.Format("NATIVE DATABASE={0};PROVIDER={1};{2}", dbConfigItem.DatabaseType, dbConfigItem.ProviderName, dbConfigItem.PropertyStr);
            }
            return gsqlConnection;
        }

        /// <summary>
        /// The cache is a plain Dictionary, read and written under its lock, keyed by the already
        /// defaulted name.
        /// Entries are never evicted, so config file changes are not seen until the process
        /// restarts.
        /// </summary>
        private static Dictionary<string, DbConfigItem> _dataSourceConnectionStrings = new Dictionary<string, DbConfigItem>();
        /// <summary>
        /// Returns the provider, type and properties for one name, from the cache when present and
        /// otherwise from XML, storing the parsed result for later calls. Throws when no
        /// configuration document is loaded or when the document searched last lacks the name.
        /// </summary>
        internal static DbConfigItem GetConnectionStringFromConfigFile(string dataSourceName)
        {
            // The lock covers only the lookup; XML parsing below runs unlocked, so slow reads for
            // different names do not block each other.
            lock (_dataSourceConnectionStrings)
            {
                if (_dataSourceConnectionStrings.ContainsKey(dataSourceName))
                {
                    return _dataSourceConnectionStrings[dataSourceName];
                }
            }
            XmlNamespaceManager nsmgr = null;
            //先优先从业务中获取数据源，如果不存在，则从gtp中获取数据源
            XmlNode dataSourceNode = null;
            if (Configuration.BizConfigXmlDoc != null)
            {
                XmlNode dataSourceRoot = Configuration.BizConfigXmlDoc.DocumentElement;
                // Elements in these files may sit in a default namespace, which XPath cannot match
                // without a prefix, so the root's namespace URI is bound to "ns". The same manager
                // is reused for the child lookups below, so it always comes from the document that
                // supplied the node.
                nsmgr = new XmlNamespaceManager(Configuration.BizConfigXmlDoc.NameTable);
                nsmgr.AddNamespace("ns", dataSourceRoot.NamespaceURI);
                // The name is placed between double quotes in the XPath predicate, and only the
                // first matching dataSource under any ds/dataSources is taken.
                dataSourceNode = dataSourceRoot.SelectSingleNode("descendant::ns:ds/ns:dataSources/ns:dataSource[@name=\"" + dataSourceName +
                                                             "\"]", nsmgr);
            }
            // The Valrelio file is consulted only when the business file is missing or lacks the
            // name, so a business entry overrides a Valrelio entry of the same name.
            if (dataSourceNode == null)
            {
                if (Configuration.ValrelioConfigXmlDoc != null)
                {
                    XmlNode dataSourceRoot = Configuration.ValrelioConfigXmlDoc.DocumentElement;
                    nsmgr = new XmlNamespaceManager(Configuration.ValrelioConfigXmlDoc.NameTable);
                    nsmgr.AddNamespace("ns", dataSourceRoot.NamespaceURI);
                    dataSourceNode = dataSourceRoot.SelectSingleNode("descendant::ns:ds/ns:dataSources/ns:dataSource[@name=\"" + dataSourceName +
                                               "\"]", nsmgr);
                    if (dataSourceNode == null)
                    {
                        // Reached when the Valrelio file is loaded but lacks the name, whether or
                        // not the business file was searched first.
                        throw new Exception("未找到数据源配置:" + dataSourceName + "配置文件:" + Configuration.ValrelioConfigFileName);
                    }
                }
                else
                {
                    // Reached both when no file is loaded and when only the business file is
                    // loaded but lacks the name; the message is the same in both cases.
                    throw new Exception("未找到配置文件，无法加载数据源配置，请确认已按部署规范将 biz.config、valrelio.config 放置于指定目录");
                }
            }

            // Missing providerName or databaseType elements fall back to SQL Server values, which
            // sends the item down the SQL Server branch of BuildGSqlConnection.
            string providerName = "System.Data.SqlClient";
            string dbType = "Microsoft SQL Server";
            XmlNode providerNode = dataSourceNode.SelectSingleNode("ns:providerName", nsmgr);
            if (providerNode != null)
            {
                providerName = providerNode.InnerText;
            }
            XmlNode dbNode = dataSourceNode.SelectSingleNode("ns:databaseType", nsmgr);
            if (dbNode != null)
            {
                dbType = dbNode.InnerText;
            }
            // The // step matches property elements at any depth under properties, in document
            // order.
            XmlNodeList propertyNodes = dataSourceNode.SelectNodes("ns:properties//ns:property", nsmgr);
            if (propertyNodes == null)
            {
                throw new Exception("未指定数据源dataSource/properties配置:" + dataSourceName);
            }

            List<string> properties = new List<string>();
            foreach (XmlNode propertyNode in propertyNodes)
            {
                if (propertyNode.Attributes == null)
                {
                    throw new Exception("未指定数据源dataSource/properties/property[@name]配置:" + dataSourceName);
                }
                // Each property contributes name=text; two properties User Id=u and Password=p
                // join to "User Id=u;Password=p", with no trailing separator.
                properties.Add(string.Format("{0}={1}", propertyNode.Attributes["name"].Value, propertyNode.InnerText));
            }
            //PropertyStr 得到类似这样的串  Data Source=(DESCRIPTION=(ADDRESS=(PROTOCOL=TCP)(HOST=203.0.113.10)(PORT=1521))(CONNECT_DATA=(SID=orcl)));User Id=user;Password=password;
            string propertyStr = string.Join(";", properties);

            DbConfigItem dbConnectionString = new DbConfigItem(providerName, dbType, propertyStr);
            // Two threads can both miss the cache and parse the file; removing the entry before
            // adding, under the lock, avoids a duplicate-key exception on the second add.
            lock (_dataSourceConnectionStrings)
            {
                // The last writer wins. Every thread returns an item built from the same file
                // contents, but the first thread may return an instance that has since been
                // replaced in the cache.
                if (_dataSourceConnectionStrings.ContainsKey(dataSourceName))
                {
                    _dataSourceConnectionStrings.Remove(dataSourceName);
                }
                _dataSourceConnectionStrings.Add(dataSourceName, dbConnectionString);
            }
            return dbConnectionString;
        }

        /// <summary>
        /// Builds a connection from explicit values without touching the configuration cache. For
        /// SQL Server it produces a Data Source/Initial Catalog/User ID/Password string behind a
        /// translating builder. For anything else it assembles an Oracle string whose NATIVE
        /// DATABASE is always Oracle and which has no PROVIDER entry, so providerName matters only
        /// on the SQL Server path.
        /// </summary>
        internal static GSqlConnection GetGSqlConnection(string providerName, string databaseType, string dataSource, string initialCatalog, string userId, string password)
        {
            GSqlConnection gsqlConnection;
            if (string.Equals(databaseType, "Microsoft SQL Server", StringComparison.InvariantCultureIgnoreCase))
            {
                // Values are formatted in as given; a null argument becomes an empty value.
                string nativeConnString = string.Format("Data Source={0};Initial Catalog={1};User ID={2};Password={3};", dataSource, initialCatalog, userId, password);
                GSqlConnectionStringBuilder connectionStringBuilder = new GSqlConnectionStringBuilder()
                {
                    NativeDBType = databaseType,
                    NativeProvider = providerName,
                    TranslateMode = "TRANSLATE",
                    NativeConnectionString = nativeConnString
                };

                GSqlProviderFactory gsqlProviderFactory = new GSqlProviderFactory(connectionStringBuilder.NativeProvider);

                gsqlConnection = gsqlProviderFactory.CreateConnection();
                gsqlConnection.ConnectionStringBuilder = connectionStringBuilder;
            }
            else
            {
                string nativeConnString = "";
                // Without a catalog, dataSource is used as the whole Data Source, such as a net
                // service name; with one, dataSource is read as host or host:port and the catalog
                // becomes the SID.
                if (string.IsNullOrEmpty(initialCatalog))
                {
                    nativeConnString = string.Format("{0}={1};Data Source={2};User Id={3};Password={4};", "NATIVE DATABASE", "Oracle", dataSource, userId, password);
                }
                else
                {
                    string port = "1521";
                    string host = dataSource;
                    // IndexOf(":") > 0 needs at least one character before the colon, so ":1522"
                    // keeps port 1521 and is used whole as the host. For "db1:1522" with catalog
                    // orcl the result has HOST=db1, PORT=1522, SID=orcl. With extra colons,
                    // "a:b:c" gives host a and port b.
                    if (dataSource.IndexOf(":") > 0)
                    {
                        string[] hostAndPort = dataSource.Split(new char[] { ':' });
                        host = hostAndPort[0];
                        port = hostAndPort[1];
                    }
                    nativeConnString = string.Format("{0}={1};Data Source=(DESCRIPTION=(ADDRESS=(PROTOCOL=TCP)(HOST={2})(PORT={3}))(CONNECT_DATA=(SID={4})));User Id={5};Password={6};", "NATIVE DATABASE", "Oracle", host, port, initialCatalog, userId, password);
                }
                GSqlProviderFactory nProviderFactory = GSqlProviderFactory.GetDefaultProviderFactory(NativeDb.Oracle3);

                gsqlConnection = nProviderFactory.CreateConnection();
                gsqlConnection.ConnectionString = nativeConnString;
            }
            return gsqlConnection;
        }

        /// <summary>
        /// The cached instance is the same object returned to every later caller of that name, so
        /// setting its properties changes what later lookups for that name see.
        /// </summary>
        internal class DbConfigItem
        {
            public DbConfigItem(string providerName, string databaseType, string propertyStr)
            {
                this.ProviderName = providerName;
                this.DatabaseType = databaseType;
                this.PropertyStr = propertyStr;
            }
            public string ProviderName { get; set; }
            public string DatabaseType { get; set; }
            public string PropertyStr { get; set; }
        }
    }
}
