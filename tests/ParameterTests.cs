using System.Data;
using VALRELIO.Runtime.GSql.Client.ADO;
using VALRELIO.Services.GSqlWraper;
using Xunit;

namespace VALRELIO.Services.GSqlWraper.Tests
{
    public class ParameterTests
    {
        private static GSqlParameterCollection Map(ParameterMapper parameterMapper)
        {
            return LiteDB.CreateCommand(null, "select 1", CommandType.Text, parameterMapper).Parameters;
        }

        [Fact]
        public void ParameterObjectNamedWithAtSetsTheExistingColonParameter()
        {
            GSqlParameterCollection parameters = Map(p =>
            {
                p.AddWithValue(":id", 1);
                p.AddWithValue(new GSqlParameter { ParameterName = "@id", Value = 2 });
            });

            Assert.Single(parameters);
            Assert.Equal(2, parameters[0].Value);
        }

        [Fact]
        public void NewParameterTakesTheDirectionGiven()
        {
            GSqlParameterCollection parameters = Map(p => p.AddWithValue(":out", null, ParameterDirection.Output));

            Assert.Equal(ParameterDirection.Output, parameters[0].Direction);
        }
    }
}
