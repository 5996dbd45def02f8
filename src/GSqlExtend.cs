/*
 * Extension methods that read a column of an IDataReader by name, turn database NULL into a
 * default value and, in one overload, retry failed casts by parsing the value's text.
 */
using System;
using System.Data;

namespace VALRELIO.Services.GSqlWraper
{
    public static class GSqlExtend
    {
        public static bool IsDBNull(this IDataReader reader, string fieldName)
        {
            return reader.IsDBNull(reader.GetOrdinal(fieldName));
        }

        /// <summary>
        /// Unboxes the stored value directly, so the column's runtime type must match T; an Int64
        /// column read as int throws InvalidCastException here.
        /// </summary>
        public static T Get<T>(this IDataReader reader, string fieldName, T defaultValue)
        {
            if (!reader.IsDBNull(fieldName))
            {
                return (T)reader[fieldName];
            }
            return defaultValue;
        }

        public static T Get<T>(this IDataReader reader, string fieldName)
        {
            if (reader.IsDBNull(fieldName))
            {
                return default(T);
            }
            // The plain cast is tried first, and only if it throws are the listed types parsed
            // from ToString(). For example, a decimal column read as int fails the cast; text "5"
            // then parses to 5, but text "5.50" makes int.Parse throw FormatException.
            try
            {
                return (T)reader[fieldName];
            }
            catch (Exception ex)
            {
                if (typeof(T) == typeof(int) || typeof(T) == typeof(int?))
                {
                    // Boxing the parsed int and casting to T works when T is int? too, since a
                    // boxed int unboxes to either.
                    return (T)(object)int.Parse(reader[fieldName].ToString());
                }
                if (typeof(T) == typeof(long) || typeof(T) == typeof(long?))
                {
                    return (T)(object)long.Parse(reader[fieldName].ToString());
                }
                if (typeof(T) == typeof(short) || typeof(T) == typeof(short?))
                {
                    return (T)(object)short.Parse(reader[fieldName].ToString());
                }
                if (typeof(T) == typeof(float) || typeof(T) == typeof(float?))
                {
                    return (T)(object)float.Parse(reader[fieldName].ToString());
                }
                if (typeof(T) == typeof(double) || typeof(T) == typeof(double?))
                {
                    return (T)(object)double.Parse(reader[fieldName].ToString());
                }
                if (typeof(T) == typeof(byte) || typeof(T) == typeof(byte?))
                {
                    return (T)(object)byte.Parse(reader[fieldName].ToString());
                }
                if (typeof(T) == typeof(bool) || typeof(T) == typeof(bool?))
                {
                    return (T)(object)bool.Parse(reader[fieldName].ToString());
                }
                // Any other T is wrapped with the original cast exception as the inner exception.
                throw new Exception($"Gsql暂不支持该类型[{typeof(T)}]转换，原始异常:{ex}", ex);
            }
        }
    }
}
