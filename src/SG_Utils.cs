/*
 * Declares the callback shapes used around command execution: reading output parameters by key,
 * and filling an object from a data record.
 */
using VALRELIO.Runtime.GSql.Client.ADO;
using System.Data;

namespace VALRELIO.Services.GSqlWraper
{
    public interface IOutParameterSet
    {
        object GetValue(string key);
        T GetValue<T>(string key);
    }

    public delegate void OutputParameterMapper(IOutParameterSet outputParameters);

    public delegate void RecordMapper<T>(IDataReader record, T objectInstance);
}
