/*
 * Checks how data sources are found by name in the configuration and how a broken configuration
 * file fails. It also checks TestConnect with explicit server details. The assembly attribute
 * below makes every test class in the assembly run one at a time.
 */
using System;
using System.IO;
using System.Reflection;
using System.Xml;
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

            // A trivial query proves the named connection opens; 1 + 1 must come back as the int
            // 2.
            Assert.Equal(2, LiteDB.ExecuteScalar<int>("select 1 + 1", null, conn));
        }

        [Fact]
        public void UnknownDataSourceThrows()
        {
            // Assert.Throws matches the exact type Exception, not a subclass, and the message must
            // name the missing source.
            Exception error = Assert.Throws<Exception>(() => LiteConnection.GetGSqlConnection("missing"));
            Assert.Contains("missing", error.Message);
        }

        [Fact]
        public void MalformedConfigThrowsOnEveryAccess()
        {
            // Reflection points the private static configuration at a broken temp file. The loaded
            // values are saved first and put back in finally, so later tests see the real config.
            FieldInfo fileName = typeof(Configuration).GetField("_bizConfigFileName", BindingFlags.NonPublic | BindingFlags.Static);
            FieldInfo xmlDoc = typeof(Configuration).GetField("_bizConfigXmlDoc", BindingFlags.NonPublic | BindingFlags.Static);
            object loadedName = fileName.GetValue(null);
            object loadedDoc = xmlDoc.GetValue(null);
            string path = Path.GetTempFileName();
            // The unclosed elements make the XML fail to parse.
            File.WriteAllText(path, "<valrelio><ds>");
            fileName.SetValue(null, path);
            // Clearing the cached document forces the next access to load from the path.
            xmlDoc.SetValue(null, null);
            try
            {
                Assert.Throws<XmlException>(() => Configuration.BizConfigXmlDoc);
                // A second access must throw again, showing that a failed load leaves nothing
                // cached.
                Assert.Throws<XmlException>(() => Configuration.BizConfigXmlDoc);
            }
            finally
            {
                fileName.SetValue(null, loadedName);
                xmlDoc.SetValue(null, loadedDoc);
                File.Delete(path);
            }
        }

        [Fact]
        public void TestConnectWithServerDetails()
        {
            Assert.True(LiteDB.TestConnect("MySqlConnector", "Microsoft SQL Server", "127.0.0.1", "valrelio", "valrelio", "valrelio"));
            // A wrong password throws, and the server's message contains "Access denied".
            Exception denied = Assert.ThrowsAny<Exception>(() => LiteDB.TestConnect("MySqlConnector", "Microsoft SQL Server", "127.0.0.1", "valrelio", "valrelio", "wrong"));
            Assert.Contains("Access denied", denied.Message);
        }
    }
}
