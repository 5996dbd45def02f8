/*
 * Checks the sequence generator. It hands out ids from blocks of its pool size, reserved in one
 * stored row per name. By default that row lives in VALRELIO_SEQUENCE with NAME and VALUE columns,
 * and the stored value is the last id reserved. Every test uses a fresh name, so counters left by
 * other runs cannot shift the expected numbers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Xunit;

namespace VALRELIO.Services.GSqlWraper.Tests
{
    public class SequenceGeneratorTests
    {
        /// <summary>
        /// The "N" format writes the guid as 32 hex digits with no hyphens, so the name holds only
        /// letters, digits and the underscore.
        /// </summary>
        private static string NewName()
        {
            return "seq_" + Guid.NewGuid().ToString("N");
        }

        /// <summary>
        /// The table and field names are pasted into the text, and the sequence name goes in as a
        /// parameter.
        /// </summary>
        private static int Stored(string table, string nameField, string valueField, string name)
        {
            return LiteDB.ExecuteScalar<int>("select " + valueField + " from " + table + " where " + nameField + " = :name", p => p.AddWithValue(":name", name));
        }

        [Fact]
        public void NextSequenceCountsOnPastThePool()
        {
            SequenceGenerator generator = new SequenceGenerator(5);
            string name = NewName();

            // Twelve calls cross the pool edge twice. Blocks 1-5, 6-10 and 11-15 are reserved in
            // turn, so the ids run 1 to 12 with no gap.
            long[] ids = Enumerable.Range(0, 12).Select(i => generator.GetNextSequence(name)).ToArray();

            Assert.Equal(Enumerable.Range(1, 12).Select(i => (long)i), ids);
        }

        [Fact]
        public void BlocksNeverOverlapAcrossRefills()
        {
            SequenceGenerator generator = new SequenceGenerator(5);
            string name = NewName();
            List<long> handedOut = new List<long> { generator.GetNextSequence(name) };

            foreach (int count in new[] { 3, 4, 2, 5, 1, 3 })
            {
                // Each call returns the first of count consecutive ids. The counts add up to 18,
                // forcing several refills, and only overlap is checked, so gaps are allowed.
                long first = generator.GetNextSequence(name, count);
                for (long id = first; id < first + count; id++)
                {
                    Assert.DoesNotContain(id, handedOut);
                    handedOut.Add(id);
                }
            }
        }

        [Fact]
        public void SecondGeneratorStartsAfterTheReservedBlock()
        {
            SequenceGenerator first = new SequenceGenerator(5);
            SequenceGenerator second = new SequenceGenerator(5);
            string name = NewName();

            // The first generator reserves 1-5. The second then reserves 6-10 and stores 10, while
            // the first keeps taking from its own block, giving 2.
            Assert.Equal(1, first.GetNextSequence(name));
            Assert.Equal(6, second.GetNextSequence(name));
            Assert.Equal(2, first.GetNextSequence(name));
            Assert.Equal(10, Stored("VALRELIO_SEQUENCE", "NAME", "VALUE", name));

            // Two generators that start a new name at the same moment still get different blocks;
            // a few rounds, as the two must meet between the exists check and the insert.
            for (int round = 0; round < 8; round++)
            {
                string together = NewName();
                long[] firsts = new long[2];
                // The barrier releases both threads together, so both make their first request for
                // the new name at once.
                using (Barrier barrier = new Barrier(2))
                {
                    Thread[] threads = new[] { first, second }.Select((generator, i) => new Thread(() =>
                    {
                        barrier.SignalAndWait();
                        firsts[i] = generator.GetNextSequence(together);
                    })).ToArray();
                    Array.ForEach(threads, t => t.Start());
                    Array.ForEach(threads, t => t.Join());
                }
                // Whichever thread wins gets 1 and the other gets 6.
                Assert.Equal(new long[] { 1, 6 }, firsts.OrderBy(id => id));
            }
        }

        [Fact]
        public void RemoveSequenceDeletesTheRowAndStartsAgain()
        {
            SequenceGenerator generator = new SequenceGenerator(5);
            string name = NewName();
            generator.GetNextSequence(name, 3);

            generator.RemoveSequence(name);

            Assert.Equal(0, LiteDB.ExecuteScalar<int>("select count(*) from VALRELIO_SEQUENCE where NAME = :name", p => p.AddWithValue(":name", name)));
            // With the row gone, the name counts from 1 again.
            Assert.Equal(1, generator.GetNextSequence(name));
        }

        [Fact]
        public void OwnTableAndFieldsWorkTheSame()
        {
            LiteDB.ExecuteNonQuery("create or replace table custom_ids (seq_name varchar(200) not null, seq_value bigint not null)", null);
            // The arguments are the table, the pool size, the name field and the value field.
            SequenceGenerator generator = new SequenceGenerator("custom_ids", 5, "seq_name", "seq_value");

            long[] ids = Enumerable.Range(0, 7).Select(i => generator.GetNextSequence("orders")).ToArray();

            Assert.Equal(Enumerable.Range(1, 7).Select(i => (long)i), ids);
            // Seven ids with a pool of 5 reserve 1-5 and then 6-10, so 10 is stored.
            Assert.Equal(10, Stored("custom_ids", "seq_name", "seq_value", "orders"));
        }

        [Fact]
        public void DefaultIsOneSharedGeneratorOnTheDefaultSource()
        {
            string name = NewName();

            Assert.Same(SequenceGenerator.Default, SequenceGenerator.Default);
            Assert.Equal(1, SequenceGenerator.Default.GetNextSequence(name));
            // Default reserves 50 at a time, so its first id 1 leaves 50 stored.
            Assert.Equal(50, Stored("VALRELIO_SEQUENCE", "NAME", "VALUE", name));
        }

        [Fact]
        public void CountOutsideOneToPoolSizeThrows()
        {
            SequenceGenerator generator = new SequenceGenerator(5);

            // Count 6 is above the pool size of 5 and count 0 is below 1, and both throw exactly
            // Exception.
            Assert.Throws<Exception>(() => generator.GetNextSequence(NewName(), 6));
            Assert.Throws<Exception>(() => generator.GetNextSequence(NewName(), 0));
        }
    }
}
