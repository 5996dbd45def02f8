/*
 * Shows the library in use against a live database, one step after another. It checks that a login
 * works, then recreates example_fruit and fills it with three parameterised inserts. It reads the
 * rows back into Fruit objects and counts them. Last, it draws three ids from the shared sequence
 * generator.
 */
using System;
using System.Collections.Generic;

namespace VALRELIO.Services.GSqlWraper.Example
{
    public class Fruit
    {
        public int Id { get; set; }
        public string Name { get; set; }
    }

    /// <summary>
    /// Uses the library as a caller would, on data source "default" of valrelio.config.
    /// </summary>
    public class Program
    {
        public static void Main()
        {
            // The sequence tests expect a refused login to throw, not to print False.
            Console.WriteLine("TestConnect: " + LiteDB.TestConnect("MySqlConnector", "Microsoft SQL Server", "127.0.0.1", "valrelio", "valrelio", "valrelio"));

            // Because of create or replace, a second run of the program starts from an empty table
            // and the inserts hit no duplicate keys.
            LiteDB.ExecuteNonQuery("create or replace table example_fruit (id int primary key, name varchar(50))", null);
            string[] names = { "apple", "pear", "plum" };
            for (int i = 0; i < names.Length; i++)
            {
                // The mapper fills the command's parameters, and their colon names match the :id
                // and :name markers in the text.
                LiteDB.ExecuteNonQuery("insert into example_fruit (id, name) values (:id, :name)", parameters =>
                {
                    parameters.AddWithValue(":id", i + 1);
                    parameters.AddWithValue(":name", names[i]);
                });
            }

            // The mapper fills one new Fruit per row, so three objects come back, ordered 1 apple,
            // 2 pear, 3 plum.
            List<Fruit> fruits = LiteDB.ExecuteAndGetInstanceList<Fruit>("select id, name from example_fruit order by id", (record, fruit) =>
            {
                fruit.Id = record.Get<int>("id");
                fruit.Name = record.Get<string>("name");
            }, null);
            foreach (Fruit fruit in fruits)
            {
                Console.WriteLine("row: " + fruit.Id + " " + fruit.Name);
            }

            Console.WriteLine("count: " + LiteDB.ExecuteScalar<int>("select count(*) from example_fruit", null));

            List<long> ids = new List<long>();
            for (int i = 0; i < 3; i++)
            {
                // The sequence tests show Default reserves 50 ids at a time, so a fresh database
                // prints 1, 2, 3.
                ids.Add(SequenceGenerator.Default.GetNextSequence("example_fruit"));
            }
            Console.WriteLine("ids: " + string.Join(", ", ids));
        }
    }
}
