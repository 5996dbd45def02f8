// Stand-in for the GSql client (VALRELIO.Runtime.GSql.Client.ADO), which is not to be had: the
// connection opens a native MySqlConnector connection from its GSql connection string.
using System;
using System.Data;
using System.Data.Common;
using VALRELIO.Runtime.GSql.Client;

namespace VALRELIO.Runtime.GSql.Client.ADO
{
    public class GSqlConnection : IDisposable
    {
        private readonly GSqlProviderFactory _factory;

        internal DbConnection NativeConnection;

        internal GSqlConnection(GSqlProviderFactory factory)
        {
            _factory = factory;
        }

        public string ConnectionString { get; set; }

        public GSqlConnectionStringBuilder ConnectionStringBuilder { get; set; }

        /// <summary>
        /// The factory of the native provider that this connection hands its commands on to.
        /// </summary>
        public GSqlProviderFactory GSqlProviderFactory
        {
            get
            {
                string provider;
                NativeSettings(out provider);
                return new GSqlProviderFactory(provider);
            }
        }

        public ConnectionState State
        {
            get { return NativeConnection == null ? ConnectionState.Closed : NativeConnection.State; }
        }

        /// <summary>
        /// The provider comes from PROVIDER= in the connection string, else from the builder, else
        /// from the factory; the GSql keys are taken out of what goes to the native connection.
        /// </summary>
        private DbConnectionStringBuilder NativeSettings(out string provider)
        {
            DbConnectionStringBuilder settings = new DbConnectionStringBuilder
            {
                ConnectionString = ConnectionStringBuilder != null ? ConnectionStringBuilder.NativeConnectionString : ConnectionString
            };
            object name;
            if (settings.TryGetValue("PROVIDER", out name))
            {
                provider = (string)name;
            }
            else
            {
                provider = ConnectionStringBuilder != null && ConnectionStringBuilder.NativeProvider != null ? ConnectionStringBuilder.NativeProvider : _factory.ProviderName;
            }
            settings.Remove("PROVIDER");
            settings.Remove("NATIVE DATABASE");
            return settings;
        }

        public void Open()
        {
            // A disposed connection has no native connection left and builds a new one.
            if (NativeConnection == null)
            {
                string provider;
                DbConnectionStringBuilder settings = NativeSettings(out provider);
                NativeConnection = GSqlProviderFactory.Native(provider).CreateConnection();
                NativeConnection.ConnectionString = settings.ConnectionString;
            }
            NativeConnection.Open();
        }

        public void Close()
        {
            if (NativeConnection != null)
            {
                NativeConnection.Close();
            }
        }

        public GSqlTransaction BeginTransaction()
        {
            return new GSqlTransaction(NativeConnection.BeginTransaction());
        }

        public void Dispose()
        {
            if (NativeConnection != null)
            {
                NativeConnection.Dispose();
                NativeConnection = null;
            }
        }
    }

    public class GSqlTransaction
    {
        internal readonly DbTransaction NativeTransaction;

        internal GSqlTransaction(DbTransaction nativeTransaction)
        {
            NativeTransaction = nativeTransaction;
        }

        public void Commit()
        {
            NativeTransaction.Commit();
        }

        public void Rollback()
        {
            NativeTransaction.Rollback();
        }
    }
}
