using System;
using VALRELIO.Runtime.GSql.Client.ADO;
using VALRELIO.Services.GSqlWraper;
using Xunit;

// The tests share one database and the library's static configuration.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VALRELIO.Services.GSqlWraper.Tests
{
    public class ConnectionTests
    {
        [Theory]
        [InlineData("default")]
        [InlineData("sqlserver")]
        public void DataSourceFromConfigOpensAndRunsAQuery(string dataSourceName)
        {
            GSqlConnection conn = LiteConnection.GetGSqlConnection(dataSourceName);

            Assert.Equal(2, LiteDB.ExecuteScalar<int>("select 1 + 1", null, conn));
        }

        [Fact]
        public void UnknownDataSourceThrows()
        {
            Exception error = Assert.Throws<Exception>(() => LiteConnection.GetGSqlConnection("missing"));
            Assert.Contains("missing", error.Message);
        }

        [Fact]
        public void TestConnectWithServerDetails()
        {
            Assert.True(LiteDB.TestConnect("MySqlConnector", "Microsoft SQL Server", "127.0.0.1", "valrelio", "valrelio", "valrelio"));
            Exception denied = Assert.ThrowsAny<Exception>(() => LiteDB.TestConnect("MySqlConnector", "Microsoft SQL Server", "127.0.0.1", "valrelio", "valrelio", "wrong"));
            Assert.Contains("Access denied", denied.Message);
        }
    }
}
