/*
 * Defines a disposable database command contract: settings for connection, command text, retries,
 * timeout and command type, plus non-query and scalar execution.
 */
using System;
using System.Data;

namespace DalbeTia.Common.BaseObjects
{
    interface DatabaseOperationInterface: IDisposable
    {
		string ConnectionString
		{
			get;
			set;
		}

		string CommandText
		{
			get;
			set;
		}

        int NumRetries
        {
            get;
            set;
        }

		int CommandTimeout
		{
			get;
			set;
		}

		CommandType CommandType
		{
			get;
			set;
		}

		bool ExecuteNonQuery();
		object ExecuteScalar();
    }
}
