/*
 * Wraps one SQL Server connection and runs stored procedures on it, either for their side effects,
 * to read the first result table, or to read one scalar value as a string. The constructor only
 * creates the connection; TestConnection opens it, and CloseConnection or Dispose release it. Each
 * execution method builds its own command on that shared connection, applies the same timeout and
 * adds parameters from the same three-element array format.
 */
namespace VeltaTor
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Data.SqlClient;

    public class TelmeRa
    {
        #region Public API

        /// <summary>
        /// Opens the connection only when it is closed, so repeated calls on an open connection do
        /// nothing; a failure to connect surfaces as the exception from Open.
        /// </summary>
        public void TestConnection()
        {
            if (_objSqlConnection.State == ConnectionState.Closed)
            {
                _objSqlConnection.Open();
            }
        }

        /// <summary>
        /// No server contact happens here; the connection stays closed until TestConnection opens
        /// it.
        /// </summary>
        public TelmeRa(string strConnectionString)
        {
            _objSqlConnection = new SqlConnection(strConnectionString);
        }

        /// <summary>
        /// Disposing the connection also closes it, and the connection is the only resource this
        /// class holds.
        /// </summary>
        public void Dispose()
        {
            if (_objSqlConnection != null)
            {
                _objSqlConnection.Dispose();
            }
        }

        public void CloseConnection()
        {
            if (_objSqlConnection.State != ConnectionState.Closed)
            {
                _objSqlConnection.Close();
            }
        }

        public void ExecuteNonQueryByCommand(string strProcedureName, List<Array> parameterList = null)
        {
            using (var comm = new SqlCommand())
            {
                comm.Connection = _objSqlConnection;
                comm.CommandType = CommandType.StoredProcedure;
                comm.CommandText = strProcedureName;
                comm.CommandTimeout = CommandTimeout;

                // Add the parameters
                if (parameterList != null)
                {
                    parameterList.ForEach(
                        delegate(Array parameter)
                        {
                            // The type name is matched case-insensitively, and an unknown name
                            // makes Enum.Parse throw before the procedure runs.
                            var sqlDataType = (SqlDbType)Enum.Parse(typeof(SqlDbType), parameter.GetValue(1).ToString(), true);
                            comm.Parameters.Add(parameter.GetValue(0).ToString(), sqlDataType);
                            comm.Parameters[parameter.GetValue(0).ToString()].Value = parameter.GetValue(2);
                        });
                }
                // The connection must already be open here, because SqlCommand does not open it
                // itself.
                comm.ExecuteNonQuery();
            }
        }

        public DataTable GetDataSetByCommand(string strProcedureName, List<Array> parameterList = null)
        {
            using (var comm = new SqlCommand())
            {
                comm.Connection = _objSqlConnection;
                comm.CommandText = strProcedureName;
                comm.CommandTimeout = CommandTimeout;
                comm.CommandType = CommandType.StoredProcedure;

                //add the parameters
                if (parameterList != null)
                {
                    parameterList.ForEach(

                        delegate(Array parameter)
                        {
                            var sqlDataType = (SqlDbType)Enum.Parse(typeof(SqlDbType), parameter.GetValue(1).ToString(), true);
                            comm.Parameters.Add(parameter.GetValue(0).ToString(), sqlDataType);
                            comm.Parameters[parameter.GetValue(0).ToString()].Value = parameter.GetValue(2);
                        });
                }

                using (var dataAdapter = new SqlDataAdapter(comm))
                using (var dataSet = new DataSet())
                {
                    // Fill opens a closed connection for the call and closes it again afterwards,
                    // so this method also works without TestConnection.
                    dataAdapter.Fill(dataSet);
                    // Only the first result set is returned, and a procedure that returns no
                    // result set gives an empty table rather than null.
                    return dataSet.Tables.Count > 0 ? dataSet.Tables[0] : new DataTable();
                }
            }
        }

        public string GetExecuteNonQueryByCommand(string strCommand, List<Array> parameterList)
        {
            try
            {
                object result;
                using (var comm = new SqlCommand())
                {
                    comm.Connection = _objSqlConnection;
                    comm.CommandText = strCommand;
                    comm.CommandTimeout = CommandTimeout;
                    comm.CommandType = CommandType.StoredProcedure;

                    // Add the parameters
                    if (parameterList != null)
                    {
                        parameterList.ForEach(
                            delegate(Array parameter)
                            {
                                var sqlDataType = (SqlDbType)Enum.Parse(typeof(SqlDbType), parameter.GetValue(1).ToString(), true);
                                comm.Parameters.Add(parameter.GetValue(0).ToString(), sqlDataType);
                                comm.Parameters[parameter.GetValue(0).ToString()].Value = parameter.GetValue(2);
                            });
                    }
                    // Only the first column of the first row is read, and any other rows or
                    // columns are ignored.
                    result = comm.ExecuteScalar();
                }
                return Convert.ToString(result);
            }
            catch (Exception ex)
            {
                // Any failure, including a bad parameter type name, is rethrown with fixed method
                // and class labels, and the original exception appears only as text in the
                // message.
                throw new ApplicationException(string.Format("Method {0} failed in class {1} with error: {2}", "GetExecuteScalarByCommand", "TorvodorDataAccessLayer", ex));
            }
        }

        #endregion

        #region Private implementation

        /// <summary>
        /// The limit is in seconds and applies to every command built by the three execution
        /// methods.
        /// </summary>
        private const int CommandTimeout = 30;

        /// <summary>
        /// The SQL Server connection
        /// </summary>
        private readonly SqlConnection _objSqlConnection;

        #endregion
    }
}
