/*
 * Exercises the LiteDB query helpers against real tables. Each test first recreates its own table,
 * and sometimes a stored procedure, with create or replace, so reruns start clean. Most tests then
 * run the same query twice, once as text with colon markers and once as a procedure with plain
 * parameter names, and compare the converted results. MakeTable leaves note NULL on rows 1 and 3,
 * and the scalar and field tests rely on that.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using VALRELIO.Runtime.GSql.Client.ADO;
using Xunit;

namespace VALRELIO.Services.GSqlWraper.Tests
{
    public class CommandTests
    {
        /// <summary>
        /// Total is filled only by the second mapper of the multi-result test; elsewhere it stays
        /// 0.
        /// </summary>
        public class Item
        {
            public int Id;
            public string Name;
            public long Total;
        }

        /// <summary>
        /// Reads by column name, so any query passed with this mapper must select id and name.
        /// </summary>
        private static void ReadItem(IDataReader record, Item item)
        {
            item.Id = record.Get<int>("id");
            item.Name = record.Get<string>("name");
        }

        /// <summary>
        /// Makes the table anew with the rows (1, 'a', NULL), (2, 'b', 'x') and (3, 'c', NULL).
        /// </summary>
        private static void MakeTable(string table)
        {
            LiteDB.ExecuteNonQuery("create or replace table " + table + " (id int primary key, name varchar(20), note varchar(20))", null);
            LiteDB.ExecuteNonQuery("insert into " + table + " values (1, 'a', null), (2, 'b', 'x'), (3, 'c', null)", null);
        }

        [Fact]
        public void ExecuteNonQueryInsertsAndRollsBackAFailedTransaction()
        {
            LiteDB.ExecuteNonQuery("create or replace table nonquery_items (id int primary key, name varchar(20))", null);

            // The names mix ":id1" and plain "id2"; the test expects both forms to bind to the
            // colon markers.
            int inserted = LiteDB.ExecuteNonQuery("insert into nonquery_items values (:id1, :name1), (:id2, :name2)", p =>
            {
                p.AddWithValue(":id1", 1);
                p.AddWithValue(":name1", "a");
                p.AddWithValue("id2", 2);
                p.AddWithValue("name2", "b");
            });
            // The result is the affected row count: one statement inserting two rows gives 2.
            Assert.Equal(2, inserted);

            // The second insert repeats key 1 and fails. With the third argument true, the test
            // expects the whole batch undone, so row 3 is gone too and the count stays 2.
            Assert.ThrowsAny<Exception>(() => LiteDB.ExecuteNonQuery("insert into nonquery_items values (3, 'c'); insert into nonquery_items values (1, 'again')", null, true));
            Assert.Equal(2, LiteDB.ExecuteScalar<int>("select count(*) from nonquery_items", null));
        }

        [Fact]
        public void ExecuteProNonQueryReadsTheOutParameter()
        {
            LiteDB.ExecuteNonQuery("create or replace table named_rows (name varchar(20))", null);
            LiteDB.ExecuteNonQuery("create or replace procedure add_name(in p_name varchar(20), out p_total int) begin insert into named_rows values (p_name); select count(*) into p_total from named_rows; end", null);
            int total = 0;

            foreach (string name in new[] { "a", "b" })
            {
                // The last callback gets the output values after each call. Each call counts every
                // row of named_rows, so after "a" and "b" total is 2.
                LiteDB.ExecuteProNonQuery("add_name", p =>
                {
                    p.AddWithValue("p_name", name);
                    p.AddWithValue("p_total", null, ParameterDirection.Output);
                }, false, o => total = o.GetValue<int>("p_total"));
            }

            Assert.Equal(2, total);
        }

        [Fact]
        public void ExecuteScalarConvertsTheFirstValue()
        {
            MakeTable("scalar_items");
            // The procedure body is one select, so its first value is the scalar that
            // ExecuteProScalar returns.
            LiteDB.ExecuteNonQuery("create or replace procedure item_name(in p_id int) select name from scalar_items where id = p_id", null);

            Assert.Equal(3, LiteDB.ExecuteScalar<int>("select count(*) from scalar_items", null));
            Assert.Equal("b", LiteDB.ExecuteScalar<string>("select name from scalar_items where id = :id", p => p.AddWithValue(":id", 2)));
            Assert.Equal("c", LiteDB.ExecuteProScalar<string>("item_name", p => p.AddWithValue("p_id", 3)));
            // A NULL column gives null for a string target.
            Assert.Null(LiteDB.ExecuteScalar<string>("select note from scalar_items where id = 1", null));
            Assert.Equal(3, LiteDB.ExecuteScalar<int?>("select count(*) from scalar_items", null));
            // max over no rows is NULL, and ExecuteScalar<int> is expected to turn that into 0,
            // not throw.
            Assert.Equal(0, LiteDB.ExecuteScalar<int>("select max(id) from scalar_items where id > 3", null));
        }

        [Fact]
        public void ExecuteDataSetFillsATable()
        {
            MakeTable("dataset_items");
            LiteDB.ExecuteNonQuery("create or replace procedure all_items() select id, name from dataset_items order by id", null);

            // With id >= 2 only rows 2 and 3 remain, so the names are "b" and "c".
            DataSet data = LiteDB.ExecuteDataSet("select id, name from dataset_items where id >= :id order by id", p => p.AddWithValue(":id", 2));
            DataSet all = LiteDB.ExecuteProDataSet("all_items", null);

            Assert.Equal(new[] { "b", "c" }, data.Tables[0].Rows.Cast<DataRow>().Select(r => (string)r["name"]));
            Assert.Equal(3, all.Tables[0].Rows.Count);
        }

        [Fact]
        public void ExecuteAndGetInstanceHydratesFromEachResultSet()
        {
            MakeTable("instance_items");
            LiteDB.ExecuteNonQuery("create or replace procedure get_item(in p_id int) begin select id, name from instance_items where id = p_id; select count(*) as total from instance_items; end", null);
            // The first mapper handles the first result set and the second handles the second, and
            // both fill the same Item.
            RecordMapper<Item>[] mappers = { ReadItem, (r, item) => item.Total = r.Get<long>("total") };

            // Id 2 gives (2, "b") from the first set and the count 3 from the second.
            Item item = LiteDB.ExecuteAndGetInstance("select id, name from instance_items where id = :id; select count(*) as total from instance_items", mappers, p => p.AddWithValue(":id", 2));
            Item fromProcedure = LiteDB.ExecuteProAndGetInstance("get_item", mappers, p => p.AddWithValue("p_id", 3));

            Assert.Equal((2, "b", 3L), (item.Id, item.Name, item.Total));
            Assert.Equal((3, "c", 3L), (fromProcedure.Id, fromProcedure.Name, fromProcedure.Total));
            // When the query has no row, the result is null, not an empty Item.
            Assert.Null(LiteDB.ExecuteAndGetInstance<Item>("select id, name from instance_items where id = :id", ReadItem, p => p.AddWithValue(":id", 9)));
        }

        [Fact]
        public void ExecuteAndGetInstanceListGivesAnObjectARow()
        {
            MakeTable("list_items");
            LiteDB.ExecuteNonQuery("create or replace procedure items_from(in p_id int) select id, name from list_items where id >= p_id order by id", null);
            // One connection is passed to both later calls, so a single connection must serve two
            // commands in a row.
            GSqlConnection conn = LiteConnection.GetGSqlConnection("default");

            List<Item> items = LiteDB.ExecuteAndGetInstanceList<Item>("select id, name from list_items order by id", ReadItem, null);
            // No id is above 3, so the list comes back empty, not null.
            List<Item> none = LiteDB.ExecuteAndGetInstanceList<Item>("select id, name from list_items where id > :id", ReadItem, p => p.AddWithValue(":id", 3), conn);
            List<Item> fromProcedure = LiteDB.ExecuteProAndGetInstanceList<Item>("items_from", ReadItem, p => p.AddWithValue("p_id", 2), conn);

            Assert.Equal(new[] { "a", "b", "c" }, items.Select(i => i.Name));
            Assert.Empty(none);
            Assert.Equal(new[] { 2, 3 }, fromProcedure.Select(i => i.Id));
        }

        [Fact]
        public void FieldsReadNullsDefaultsAndOtherStoredTypes()
        {
            MakeTable("field_items");
            List<string> seen = new List<string>();

            // The mapper ignores item and writes to seen. It is called once per row, in id order.
            LiteDB.ExecuteAndGetInstanceList<Item>("select note, (select count(*) from field_items) as total from field_items order by id", (r, item) =>
            {
                // Traced for rows 1 to 3: a NULL note gives True and the default "none", 'x' gives
                // False:x, and the subquery gives 3 on every row.
                seen.Add(r.IsDBNull("note") + ":" + r.Get("note", "none") + ":" + r.Get<int>("total"));
            }, null);

            Assert.Equal(new[] { "True:none:3", "False:x:3", "True:none:3" }, seen);
        }
    }
}
