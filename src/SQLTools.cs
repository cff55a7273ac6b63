using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Data;
using NetCommunicationLibrary;
using System.Windows.Forms;


namespace NetCommunicationLibrary
    {
    /// <summary>
    /// Maps a returned field to the field it replaces, with the value that was returned.
    /// </summary>
    public class BindingRecord
        {
        public string ReturnField;
        public string ReplaceField;
        public string ReturnValue;
        }    
    /// <summary>
    /// Parameters and value are meant to be read by matching index.
    /// </summary>
    public class SQLStoredProcedureParams
        {
        public string[] Parameters;
        public Object[] value;
        }
    /// <summary>
    /// Holds one named database connection with its live connection, command and reader. The
    /// password is kept here as plain text.
    /// </summary>
    public class SQLConnectionParams
        {
        public string Name; // имя подключения к БД 
        public string ServerName;
        public string DataBase;
        public string Login;
        public string Password;
        public string ConnectionState;
        public SqlConnection SQLConn;
        public SqlCommand SQLCmd;
        public SqlDataReader Reader;
        }
    public class SQLTagSaveFunctionRelation
        {
        public string PlcName;
        public string NameParseStruct;
        public List<SQLStoredProcedureDefinition> NameSaveStoredProcedure;
        }
}
