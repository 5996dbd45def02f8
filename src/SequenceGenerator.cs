/*
 * Hands out numeric sequence values per name while touching the database only once per block. Each
 * name gets a SequenceInfoPool, created lazily in a concurrent cache and used under a lock on that
 * pool. When a pool's in-memory range is used up, it adds the pool size to the name's row in the
 * sequence table (or inserts the row) and then serves the reserved block from memory. Data source,
 * table, column names and pool size are fixed per generator and passed into each pool it creates.
 * Reserved values that are never handed out are lost when the process ends, so numbers can have
 * gaps.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using VALRELIO.Runtime.GSql.Client.ADO;

/*
 * 序列生成器, 这个东西是根据业务服务层的GetSequence方法进行的轻型化改良设计。从序列表中进行批量获取，好处，可以减少对序列表的访问次数，坏处是，如果中断运行会浪费一部分id。
 * 数据源名称:未指定时为default 
 * 序列表:未指定时为GTP_SEQUENCE，字段名是NAME,VALUE
 * 
 * 适用场景，对序列值不连续没有要求的场景，可以批量加载，更适用于多线程并行产生多个连续序列值(对于大数量批量插入相当适用)
 */

namespace VALRELIO.Services.GSqlWraper
{
    /// <summary>
    /// 序列生成器, GTP的版本需要在相应的库建立一个GTP_SEQUENCE的表
    /// 表结构为
    ///   NAME varchar2(200) not null primary key,
    ///   VALUE number(10) not null
    /// </summary>
    public class SequenceGenerator
    {
        /// <summary>可以无参构造，允许使用默认内建definition
        /// 默认情况下使用"VALRELIO_SEQUENCE"表，名称字段为"NAME"，值字段为"VALUE"</summary>
        public SequenceGenerator(int poolSize = -1, string dsName = "")
        {
            // Empty table and field names make each pool fall back to VALRELIO_SEQUENCE with NAME
            // and VALUE.
            _init(poolSize, "", "", "", dsName);
        }
        /// <summary>指定序列表,
        /// 名称字段或值字段为空时分别使用"NAME"和"VALUE"。</summary>
        public SequenceGenerator(string sequenceTable, int poolSize = -1, string sequenceTableNameField = "", string sequenceTableValueField = "", string dsName = "")
        {
            _init(poolSize, sequenceTable, sequenceTableNameField, sequenceTableValueField, dsName);
        }

        /// <summary>
        /// Table and field names are stored as given, empty ones included, and each pool
        /// substitutes the defaults when it builds its SQL. A poolSize of 1 or less, including the
        /// constructors' default of -1, becomes 50; poolSize 1 gives blocks of 50, and poolSize 200
        /// gives blocks of 200.
        /// </summary>
        private void _init(int poolSize, string seqTable, string seqNameField, string seqValueField, string dsName)
        {
            try
            {
                if (string.IsNullOrEmpty(dsName))
                {
                    this._dataSourceName = "default";
                }
                else
                {
                    this._dataSourceName = dsName;
                }
                _sequenceTable = seqTable;
                _sequenceTableNameField = seqNameField;
                _sequenceTableValueField = seqValueField;
                if (poolSize <= 1)
                {
                    _poolSize = 50;
                }
                else
                {
                    _poolSize = poolSize;
                }
            }
            catch (Exception err)
            {
                throw new Exception("GSqlWraper 初始化序列生成器出错", err);
            }
        }

        /// <summary>
        /// These settings are written only during construction and are read by every pool this
        /// generator creates, so cached pools keep the table and size they were built with.
        /// </summary>
        string _dataSourceName;
        string _sequenceTable;
        string _sequenceTableNameField;
        string _sequenceTableValueField;
        int _poolSize;
        #region keep sequences in memory
        /// <summary>缓数据结构,缓存最近使用的序列名称，避免反复访问数据库
        /// 初始容量60，一个序列名称对应一个key</summary>
        private IDictionary<string, SequenceInfoPool> _cachedSequences
            = new ConcurrentDictionary<string, SequenceInfoPool>(Environment.ProcessorCount, 60);

        /// <summary>从内存取下一个值(默认1,内存耗尽时每次加载入新值，会消耗时间)</summary>
        public long GetNextSequence(string sequenceName)
        {
            return GetNextSequence(sequenceName, 1);
        }
        /// <summary>从内存取下一个range，满足内部数据批量加载，减少DB访问次数</summary>
        public long GetNextSequence(string sequenceName, int count)
        {
            // Returns the first of count consecutive values; the caller owns first through
            // first+count-1. count must lie between 1 and the pool size, or GetNext throws.
            SequenceInfoPool pool = null;
            // Double-checked lookup: the first TryGetValue runs without the lock, which the
            // concurrent dictionary allows while another thread adds; the second check under the
            // lock stops two pools from being created for one name.
            if (!_cachedSequences.TryGetValue(sequenceName, out pool) || pool == null)
            {
                lock (_cachedSequences)
                {
                    if (!_cachedSequences.TryGetValue(sequenceName, out pool) || pool == null)
                    {
                        pool = new SequenceInfoPool(this, sequenceName, _poolSize, _sequenceTable, _sequenceTableNameField, _sequenceTableValueField);
                        // Add on the IDictionary interface throws for an existing key, which the
                        // second check inside the lock rules out.
                        _cachedSequences.Add(sequenceName, pool);
                    }
                }
            }
            // The pool lock serialises GetNext for one name, because its current and maximum
            // values are plain fields. Different names proceed in parallel, and a database round
            // trip for one name holds only that pool's lock.
            lock (pool)
            {
                return pool.GetNext(count);
            }
        }

        /// <summary>从内存中删除序列使用记录。 用于测试或第一次初始化等。会在序列池移除名称，并删除数据库中序列的记录
        /// </summary>
        /// <param name="sequenceName"></param>
        public void RemoveSequence(string sequenceName)
        {
            // Removing a name deletes its table row as well as the cached pool, so the next
            // GetNextSequence for it on this generator inserts a fresh row and starts again at 1.
            SequenceInfoPool pool = null;
            lock (_cachedSequences)
            {
                _cachedSequences.TryGetValue(sequenceName, out pool);
                _cachedSequences.Remove(sequenceName);
            }
            if (pool == null)
            {
                // When the name was not cached, a temporary pool is built only to get the DELETE
                // statement for this generator's table and data source.
                pool = new SequenceInfoPool(this, sequenceName, _poolSize, _sequenceTable, _sequenceTableNameField, _sequenceTableValueField);
            }
            pool.Delete();
        }

        /// <summary>内部模拟应用服务体系的静态属性，以用跨类型跨模块共享一个static pool</summary>
        private static readonly SequenceGenerator _defaultInstance = new SequenceGenerator(-1, "");
        /// <summary>内部模拟应用服务体系的静态属性，以用跨类型跨模块共享一个static pool</summary>
        public static SequenceGenerator Default { get { return _defaultInstance; } }


        /// <summary>
        /// Holds one name's reserved block: values from _currentId up to _maxId are served from
        /// memory, while the row's value column records the highest value reserved so far.
        /// </summary>
        private class SequenceInfoPool
        {
            private const string VALRELIO_SEQUENCE_TABLE = "VALRELIO_SEQUENCE";
            private const string VALRELIO_SEQUENCE_TABLE_NAMEFIELD = "NAME";
            private const string VALRELIO_SEQUENCE_TABLE_VALUEFIELD = "VALUE";
            #region synGT private variable
            private string _my_DELETE_G_SQL;
            /// <summary>'get the current max value for the sequence</summary>
            private string _my_UPDATE_AND_GET_G_SQL;
            private string _my_EXISTS_G_SQL;
            private string _my_INSERT_G_SQL;
            #endregion

            /// <summary>根据序列表名和字段名生成访问序列表的SQL语句</summary>
            private void _initSql(string sequenceTable, string sequenceTableNameField, string sequenceTableValueField)
            {
                // Table, name field and value field each fall back separately, so a custom table
                // may keep the default NAME and VALUE columns.
                string seqTable;
                if (!string.IsNullOrEmpty(sequenceTable))
                {
                    seqTable = sequenceTable;
                }
                else
                {
                    seqTable = VALRELIO_SEQUENCE_TABLE;
                }
                string seqTableNameField;
                if (!string.IsNullOrEmpty(sequenceTableNameField))
                {
                    seqTableNameField = sequenceTableNameField;
                }
                else
                {
                    seqTableNameField = VALRELIO_SEQUENCE_TABLE_NAMEFIELD;
                }
                string seqTableValueField;
                if (!string.IsNullOrEmpty(sequenceTableValueField))
                {
                    seqTableValueField = sequenceTableValueField;
                }
                else
                {
                    seqTableValueField = VALRELIO_SEQUENCE_TABLE_VALUEFIELD;
                }

                // The update string holds two statements, the increment and a select of the new
                // value, so one scalar call both reserves a block and returns its upper end. Table
                // and column names are formatted into the text, while the sequence name, step and
                // initial value go in as :Name, :SeqCount and :Value parameters.
                _my_DELETE_G_SQL 
                    = string.Format("delete {0} where {1}=:Name;", seqTable, seqTableNameField);
                _my_UPDATE_AND_GET_G_SQL 
                    = string.Format("update {0} set {2}={2} + :SeqCount where {1}=:Name;select {2} from {0} where {1}=:Name;", seqTable, seqTableNameField, seqTableValueField);
                _my_EXISTS_G_SQL 
                    = string.Format("select Count(*) from {0} where {1}=:Name;", seqTable, seqTableNameField);
                _my_INSERT_G_SQL 
                    = string.Format("insert into {0}({1}, {2}) values (:Name, :Value);", seqTable, seqTableNameField, seqTableValueField);                
            }

            /// <summary>
            /// _maxId starts at 0 and _currentId at 1, so the first GetNext on a new pool always
            /// finds the range used up and reserves a block.
            /// </summary>
            private long _maxId = 0;

            /// <summary>这里是缓存的序列号值，不作为序列配置数据的权威，以数据库中的序列值为准
            /// </summary>
            private long _currentId = 1;

            private readonly string _sequenceName;
            private readonly int _poolSize;

            /// <summary>构造</summary>
            /// <param name="name">序列名称</param>
            /// <param name="poolSize">池的尺寸</param>
            internal SequenceInfoPool(SequenceGenerator impl, string name, int poolSize, string sequenceTable, string sequenceTableNameField, string sequenceTableValueField)
            {
                _impl = impl;
                _sequenceName = name;
                _initSql(sequenceTable, sequenceTableNameField, sequenceTableValueField);
                _poolSize = poolSize;
            }
            private SequenceGenerator _impl;

            /// <summary>获取下一个序列号</summary>
            internal long GetNext(int count)
            {
                // A count above the pool size is rejected first; a count of 0 or less throws in
                // the final branch.
                if (count > _poolSize)
                {
                    throw new Exception("获取序列号的数量不能大于缓存数量");
                }
                if (count == 1)
                {
                    // For single values, once _currentId has passed _maxId a block is reserved and
                    // _currentId jumps to its first value. With pool size 50 on a fresh name, 1 >
                    // 0, so the row is inserted with 50 and values 1..50 are served; the 51st call
                    // reserves 51..100 if the row then holds 100.
                    if (this._currentId > this._maxId)
                    {
                        this._currentId = this.UpdateMaxIdAndGetMinID(count);
                    }
                    long value = this._currentId;
                    this._currentId++;
                    return value;
                }
                else if (count > 1)
                {
                    long pre = 0;
                    long current = 0;
                    // A multi-value request reserves a block when the run would reach _maxId. If
                    // the new block follows on directly (its minimum equals old max + 1),
                    // _currentId is kept and the run continues across the boundary; otherwise it
                    // restarts at the block minimum. With pool 50, _currentId 41, _maxId 50 and
                    // count 10: 51 >= 50, block 51..100 follows on, 41 is returned and _currentId
                    // becomes 51.
                    if (this._currentId + count >= this._maxId)
                    {
                        pre = this._maxId;
                        current = this.UpdateMaxIdAndGetMinID(count);
                        if (current != (pre + 1))
                        {
                            this._currentId = current;// 这个case是pool内存耗尽(不考虑服务重启)                            
                        }
                    }
                    long value = this._currentId;
                    this._currentId = this._currentId + count;
                    return value;
                }
                else
                {
                    throw new Exception("获取序列号的数量不能小于1");
                }
            }

            /// <summary>取得最小的ID</summary>
            /// <returns>最小的ID</returns>
            private long UpdateMaxIdAndGetMinID(long count)
            {
                // Every reservation is _poolSize values long whatever count was requested, and
                // GetNext has already ensured count is at most _poolSize. The existence check
                // decides between incrementing the row and inserting it.
                long minID = 1;//缺省的起始ID
                string G_EXISTS = LiteDB.ExecuteScalar<string>(this._my_EXISTS_G_SQL, (IParameterSet parameters) =>
                {
                    parameters.AddWithValue(":Name", this._sequenceName, DbType.String);
                }, null, this._impl._dataSourceName);

                // int.Parse throws if the scalar text is null or not a number.
                int existsCount = int.Parse(G_EXISTS);

                if (existsCount > 0)
                {
                    this._maxId = this.UpdateAndGetMax(this._poolSize);
                    // The row now holds the top of the new block, so the block starts one pool
                    // size below it plus one; a row at 100 with pool 50 becomes 150, and minID is
                    // 101.
                    minID = this._maxId - this._poolSize + 1;
                }
                else
                {
                    // A new row is written with the pool size as its value, which claims
                    // 1..poolSize, and minID stays 1.
                    long maxV = this._poolSize;
                    this._maxId = maxV;
                    try
                    {
                        this.Insert(maxV);
                    }
                    catch (DbException)
                    {
                        // Another generator inserted the name first (NAME is the key), so the
                        // block after its own is reserved.
                        this._maxId = this.UpdateAndGetMax(this._poolSize);
                        minID = this._maxId - this._poolSize + 1;
                    }
                }
                return minID;
            }

            /// <summary>从序列费表中删除某种类型名称的序列</summary>
            public void Delete()
            {                
                // Deletes this name's row in this generator's table and data source; the pool's
                // in-memory range is left as it is.
                LiteDB.ExecuteNonQuery(this._my_DELETE_G_SQL, (IParameterSet parameters) =>
                {
                    parameters.AddWithValue(":Name", this._sequenceName, DbType.String);
                }, false, null, this._impl._dataSourceName);
            }

            /// <summary>按步长更新序列值并取得最大的ID</summary>
            /// <param name="count">步长</param>
            /// <returns>更新后的最大ID</returns>
            private long UpdateAndGetMax(long count)
            {
                // count is added to the value column and the updated value is selected back in the
                // same command; long.Parse turns that scalar text into the new upper bound.
                string G_MAX = LiteDB.ExecuteScalar<string>(this._my_UPDATE_AND_GET_G_SQL, (IParameterSet parameters) =>
                {
                    parameters.AddWithValue(":Name", this._sequenceName, DbType.String);
                    parameters.AddWithValue(":SeqCount", count, DbType.Int64);
                }, null, this._impl._dataSourceName);

                return long.Parse(G_MAX);
            }

            /// <summary>完成同时执行插入</summary>
            private void Insert(long value)
            {
                // Called only after the existence check found no row for this name.
                LiteDB.ExecuteNonQuery(this._my_INSERT_G_SQL, (IParameterSet parameters) =>
                {
                    parameters.AddWithValue(":Name", this._sequenceName, DbType.String);
                    parameters.AddWithValue(":Value", value, DbType.Int64);
                }, false, null, this._impl._dataSourceName);
            }
        }
        #endregion
    }
}
