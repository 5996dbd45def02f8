// Stand-in for the GSql client (VALRELIO.Runtime.GSql.Client.ADO), which is not to be had: the
// command turns its GSql text and parameters into a native MySqlConnector command and runs that.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Text.RegularExpressions;

namespace VALRELIO.Runtime.GSql.Client.ADO
{
    public class GSqlCommand
    {
        private static readonly Regex Marker = new Regex(@"(?<![\w:]):([A-Za-z_]\w*)");

        private static readonly Regex DeleteWithoutFrom = new Regex(@"\bdelete\s+(?!from\b)(\w+)\s+where\b", RegexOptions.IgnoreCase);

        private DbCommand _nativeCommand;

        public GSqlConnection Connection { get; set; }

        public string CommandText { get; set; }

        public CommandType CommandType { get; set; } = CommandType.Text;

        public GSqlParameterCollection Parameters { get; } = new GSqlParameterCollection();

        public GSqlTransaction Transaction { get; set; }

        /// <summary>
        /// Built anew on each read, from the command as it stands, with the transaction set now.
        /// </summary>
        public DbCommand NativeCommand
        {
            get
            {
                _nativeCommand = Connection.NativeConnection.CreateCommand();
                _nativeCommand.CommandType = CommandType;
                _nativeCommand.CommandText = CommandType == CommandType.Text ? ToNativeText(CommandText) : CommandText;
                _nativeCommand.Transaction = Transaction == null ? null : Transaction.NativeTransaction;
                foreach (GSqlParameter parameter in Parameters)
                {
                    DbParameter nativeParameter = _nativeCommand.CreateParameter();
                    nativeParameter.ParameterName = ToNativeName(parameter.ParameterName);
                    nativeParameter.Value = parameter.Value ?? DBNull.Value;
                    if (parameter.DbType.HasValue)
                    {
                        nativeParameter.DbType = parameter.DbType.Value;
                    }
                    // The native provider takes only input parameters on a text command.
                    nativeParameter.Direction = CommandType == CommandType.Text ? ParameterDirection.Input : parameter.Direction;
                    if (parameter.Size != 0)
                    {
                        nativeParameter.Size = parameter.Size;
                    }
                    _nativeCommand.Parameters.Add(nativeParameter);
                }
                return _nativeCommand;
            }
        }

        /// <summary>
        /// The parameter of the native command that ran last, found by its GSql or native name.
        /// </summary>
        public DbParameter GetNativeParameter(string name)
        {
            return _nativeCommand.Parameters[ToNativeName(name)];
        }

        public int ExecuteNonQuery()
        {
            return NativeCommand.ExecuteNonQuery();
        }

        public IDataReader ExecuteReader()
        {
            return NativeCommand.ExecuteReader();
        }

        public object ExecuteScalar()
        {
            return NativeCommand.ExecuteScalar();
        }

        private static string ToNativeName(string name)
        {
            return "@" + name.TrimStart(':', '@');
        }

        private static string ToNativeText(string gsql)
        {
            return DeleteWithoutFrom.Replace(Marker.Replace(gsql, "@$1"), "delete from $1 where");
        }
    }

    public class GSqlParameter
    {
        public string ParameterName { get; set; }

        public object Value { get; set; }

        public DbType? DbType { get; set; }

        public ParameterDirection Direction { get; set; } = ParameterDirection.Input;

        public int Size { get; set; }
    }

    public class GSqlParameterCollection : List<GSqlParameter>
    {
        public int IndexOf(string parameterName)
        {
            return FindIndex(p => string.Equals(p.ParameterName, parameterName, StringComparison.OrdinalIgnoreCase));
        }
    }
}
