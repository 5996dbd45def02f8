/*
 * Lets callers fill and read a GSql command's parameters by name. ParameterSet wraps a command's
 * parameter collection and first normalises every key to a ':' prefix. It then either updates an
 * existing parameter of that name in place or appends a new one, so adding the same key twice
 * never creates two parameters. Output values are read back through the command's native
 * parameters by the same normalised key, with DBNull mapped to the type's default.
 */
using System.Collections.Generic;
using System.Data;
using System.Data.Common;

using VALRELIO.Runtime.GSql.Client.ADO;

namespace VALRELIO.Services.GSqlWraper
{
    public delegate void ParameterMapper(IParameterSet parameters);

    public interface IParameterSet
    {
        void AddWithValue(GSqlParameter parameter);
        void AddWithValue(string key, object value);
        void AddWithValue(string key, object value, ParameterDirection direction);
        void AddWithValue(string key, object value, ParameterDirection direction, int? size);
        void AddWithValue(string key, object value, ParameterDirection direction, int? size, DbType? dbType);
        void AddWithValue(string key, DbType dbType, object value);
        void AddWithValue(string key, object value, DbType dbType);
    }

    class ParameterSet : IParameterSet, IOutParameterSet
    {
        internal GSqlParameterCollection Parameters;
        GSqlCommand _gSqlCommand;
        Dictionary<string, DbParameter> _parametersDic = new Dictionary<string, DbParameter>(10);

        internal ParameterSet(GSqlCommand gSqlCommand)
        {
            _gSqlCommand = gSqlCommand;
            Parameters = gSqlCommand.Parameters;            
        }

        /// <summary>
        /// A null parameter is ignored. A new one is renamed to the normalised key and added as the
        /// same object; for an existing name only Value is copied, so the passed parameter's
        /// direction, size and type are dropped.
        /// </summary>
        public void AddWithValue(GSqlParameter parameter)
        {
            if (null == parameter)
            {
                return;
            }
            string key = NormalizeKey(parameter.ParameterName);
            int index = Parameters.IndexOf(key);
            if (index == -1)
            {
                parameter.ParameterName = key;
                Parameters.Add(parameter);
            }
            else
            {
                Parameters[index].Value = parameter.Value;
            }
        }

        static string NormalizeKey(string key)
        {
            if (!key.StartsWith(":"))
            {
                return string.Format(":{0}", key.TrimStart(new char[] { '@' }));
            }
            return key;
        }
        /// <summary>
        /// 获取输出参数值
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public object GetValue(string key)
        {
            // Reads through the command's GetNativeParameter rather than the Parameters
            // collection, using the normalised key, so "@out" and ":out" read the same value.
            return _gSqlCommand.GetNativeParameter(NormalizeKey(key)).Value;
        }

        public T GetValue<T>(string key)
        {
            var value = _gSqlCommand.GetNativeParameter(NormalizeKey(key)).Value;
            // DBNull gives default(T): 0 for int, and null for int? or string.
            if (value == System.DBNull.Value)
            {
                return default(T);
            }
            try
            {
                // A type mismatch, such as a decimal read as long, is converted; a value that
                // cannot be converted throws.
                return (T)value;
            }
            catch (System.Exception)
            {
                // For a nullable T the conversion targets the underlying type; a decimal 5
                // requested as long? is converted to long 5 and then unboxed as long?.
                return (T)System.Convert.ChangeType(value, System.Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T));
            }
        }

        public void AddWithValue(string key, object value)
        {
            // A null value becomes DBNull. No direction, size or type is set here, and for an
            // existing name only its value changes.
            if (value == null)
            {
                value = System.DBNull.Value;
            }
            key = NormalizeKey(key);
            int index = Parameters.IndexOf(key);
            if (index == -1)
            {
                Parameters.Add(new GSqlParameter()
                {
                    ParameterName = key,
                    Value = value
                });
            }
            else
            {
                Parameters[index].Value = value;
            }
        }
        public void AddWithValue(string key, DbType dbType, object value)
        {
            // Both DbType overloads fix the direction at InputOutput, which also overwrites the
            // direction of an existing parameter with that name.
            AddWithValue(key, value, ParameterDirection.InputOutput, null, dbType);
        }

        public void AddWithValue(string key, object value, DbType dbType)
        {
            AddWithValue(key, value, ParameterDirection.InputOutput, null, dbType);
        }

        public void AddWithValue(string key, object value, ParameterDirection direction)
        {
            AddWithValue(key, value, direction, null, null);
        }

        public void AddWithValue(string key, object value, ParameterDirection direction, int? size)
        {
            AddWithValue(key, value, direction, size, null);
        }

        /// <summary>
        /// The full overload that the shorter ones delegate to. A DbType is applied only to a
        /// non-null value, so a null value keeps the parameter's default type. Updating an existing
        /// name sets its direction, size and value but not its DbType, so a type given in a later
        /// call is not applied to it.
        /// </summary>
        public void AddWithValue(string key, object value, ParameterDirection direction, int? size, DbType? dbType)
        {
            if (value == null)
            {
                value = System.DBNull.Value;
            }
            key = NormalizeKey(key);
            var newParameter = new GSqlParameter
            {
                ParameterName = key,
                Value = value
            };
            if (value != System.DBNull.Value && dbType.HasValue)
            {
                newParameter.DbType = dbType.Value;
            }
            int index = this.Parameters.IndexOf(key);
            if (index == -1)
            {
                // A new parameter gets the direction, as an existing one does.
                newParameter.Direction = direction;
                if (size.HasValue)
                {
                    newParameter.Size = size.Value;
                }
                Parameters.Add(newParameter);
            }
            else
            {
                this.Parameters[index].Direction = direction;
                if (size.HasValue)
                {
                    this.Parameters[index].Size = size.Value;
                }
                this.Parameters[index].Value = value;
            }
        }
    }    
}
