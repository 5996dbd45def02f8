/*
 * Checks how names given to a ParameterMapper are matched. The test expects the forms "x", "@x"
 * and ":x" to reach one parameter, with the last value winning. It also expects output values to
 * be readable under any of these forms and convertible to the type asked for.
 */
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
            // The connection is null and the command is never run; only its parameter collection
            // is inspected.
            return LiteDB.CreateCommand(null, "select 1", CommandType.Text, parameterMapper).Parameters;
        }

        [Fact]
        public void NameFormsReachOneParameterAndOutputValuesComeBack()
        {
            LiteDB.ExecuteNonQuery("create or replace procedure double_it(in p_in int, out p_out int) begin set p_out = p_in * 2; select p_in; end", null);
            object raw = null;
            int doubled = 0;
            long wide = 0;

            // All three adds set the same parameter, so the query returns the last value, 3.
            int last = LiteDB.ExecuteScalar<int>("select :x", p =>
            {
                p.AddWithValue("x", 1);
                p.AddWithValue("@x", 2);
                p.AddWithValue(":x", 3);
            });
            LiteDB.ExecuteProDataSet("double_it", p =>
            {
                p.AddWithValue("p_in", 21);
                // The output parameter is added under "@p_out" and read back below as ":p_out" and
                // "p_out".
                p.AddWithValue("@p_out", null, ParameterDirection.Output);
            }, o =>
            {
                // The raw value has the provider's type, so the assertion converts it before
                // comparing.
                raw = o.GetValue(":p_out");
                doubled = o.GetValue<int>("p_out");
                wide = o.GetValue<long>("p_out");
            });

            Assert.Equal(3, last);
            Assert.Equal(42, System.Convert.ToInt32(raw));
            Assert.Equal(42, doubled);
            Assert.Equal(42, wide);
        }

        [Fact]
        public void ParameterObjectNamedWithAtSetsTheExistingColonParameter()
        {
            GSqlParameterCollection parameters = Map(p =>
            {
                p.AddWithValue(":id", 1);
                // Adding a parameter object named "@id" replaces the value of ":id" rather than
                // adding a second entry.
                p.AddWithValue(new GSqlParameter { ParameterName = "@id", Value = 2 });
            });

            Assert.Single(parameters);
            Assert.Equal(2, parameters[0].Value);
        }

        [Fact]
        public void NewParameterTakesTheDirectionGiven()
        {
            // A new parameter takes its direction from the third argument.
            GSqlParameterCollection parameters = Map(p => p.AddWithValue(":out", null, ParameterDirection.Output));

            Assert.Equal(ParameterDirection.Output, parameters[0].Direction);
        }
    }
}
