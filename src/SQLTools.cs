/*
 * Extends the S7Tools helpers with SQL Server support: connection lists, a connectivity check,
 * stored-procedure calls, save-procedure relations and trigger definitions, plus the grids that
 * show them. SQLConnectionParams holds both the connection settings read from file and the live
 * connection, command and reader. SQLQueryRequest sets these three and SQLCloseCorrect releases
 * them, so calls on one object come in pairs. The trigger loaders are line-driven state machines,
 * where keyword lines switch a paramsSelector state and other lines become parameters or bindings
 * of the current trigger. Trigger grids resolve PLC, tag and parse names against S7Server lists to
 * show block and offset.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Data;
using System.Linq;
using NetCommunicationLibrary;
using System.Windows.Forms;


namespace NetCommunicationLibrary
    {
    /// <summary>
    /// One template substitution for a print trigger. ReturnField names a field and ReplaceField
    /// the placeholder it replaces. LoadPrintTriggerList sets ReturnValue to empty, and
    /// PrinterPatternFindFileExist later reads it as a file path.
    /// </summary>
    public class BindingRecord
        {
        public string ReturnField;
        public string ReplaceField;
        public string ReturnValue;
        }    
    /// <summary>
    /// Holds parameter names and values as two arrays, the same pair SQLQueryRequest takes and
    /// matches by index.
    /// </summary>
    public class SQLStoredProcedureParams
        {
        public string[] Parameters;
        public Object[] value;
        }
    /// <summary>
    /// One database entry as read by GreateDBListFromFile, plus the connection, command and reader
    /// of the current query. SQLQueryRequest overwrites all three on every call, so the previous
    /// query is closed with SQLCloseCorrect before the next one on the same object.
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
    /// <summary>
    /// Links a PLC and a parse structure to its stored procedures. GreateDBTagSaveRelationFromFile
    /// fills the list with one entry per definition in its maket argument.
    /// </summary>
    public class SQLTagSaveFunctionRelation
        {
        public string PlcName;
        public string NameParseStruct;
        public List<SQLStoredProcedureDefinition> NameSaveStoredProcedure;
        }
}

namespace NetCommunicationLibrary
{
    /// <summary>
    /// Inherits StringIsComment, LogWrite and GreateHeaderTable, so the SQL file loaders follow the
    /// same comment-line and logging rules as the PLC loaders.
    /// </summary>
    public class SQLTools: S7Tools
    {
        public string GetConnectionString(SQLConnectionParams DB)
        {
            string resault;
            // SQL Server authentication is used: the login and password from the file go into
            // UserID and Password, and no integrated-security option is set. Null fields are
            // replaced by empty strings before being set.
            System.Data.SqlClient.SqlConnectionStringBuilder builder = new System.Data.SqlClient.SqlConnectionStringBuilder();
            builder.DataSource = DB.ServerName ?? "";
            builder.InitialCatalog = DB.DataBase ?? "";
            builder.UserID = DB.Login ?? "";
            builder.Password = DB.Password ?? "";
            // A one-second connect timeout keeps each Open call in UpdateDBTableStateConnection
            // short when a server cannot be reached.
            builder.ConnectTimeout = 1;
            resault = builder.ConnectionString;
            return resault;
        }

        public List<SQLConnectionParams> GreateDBListFromFile(string FileName)
        {
            // The list is created at the first line with five or more fields, so a missing file or
            // a file with no such line returns null.
            List<SQLConnectionParams> DBList = null;

            if (System.IO.File.Exists(FileName))
            {
                using (System.IO.StreamReader sr = System.IO.File.OpenText(FileName))
                {
                    string s = "";

                    while ((s = sr.ReadLine()) != null)
                    {
                        if (!StringIsComment(s))
                        {
                            string[] s1 = s.Split(';');

                            try
                            {
                                // Fields in order are: connection name, server, database, login
                                // and password; extra fields are ignored. No field is converted,
                                // so short lines are the only rejection and they are logged.
                                if (s1.Count() >= 5)
                                {
                                    if (DBList == null) DBList = new List<SQLConnectionParams>();
                                    SQLConnectionParams DB = new SQLConnectionParams();

                                    DB.Name = s1[0];
                                    DB.ServerName = s1[1];
                                    DB.DataBase = s1[2];
                                    DB.Login = s1[3];
                                    DB.Password = s1[4];

                                    DBList.Add(DB);
                                }
                                else LogWrite("Строка проигнорирована :: " + s, "GreateDBListFromFile");

                            }
                            catch (Exception ex)
                            {
                                LogWrite("Возникло исключение :: " + ex.Message, "GreateDBListFromFile");
                            }
                        }
                    }
                }
            }
            else
            {
                LogWrite(" Файл не найден :: " + FileName, "GreateDBListFromFile");
            }

            return DBList;

        }

        public void GreateDBTableFromList(ref DataGridView dg, ref List<SQLConnectionParams> DBList)
        {
            if (dg == null) return;
            if (DBList == null) return;

            // Seven columns. Status and time start empty and are filled by
            // UpdateDBTableStateConnection, which finds each row's entry by the connection name in
            // column 1. The password is not shown.
            string[] head = { "№", "Имя соединения", "SQL сервер", "База данных", "Логин", "Статус", "Время последнего обращения" };

            GreateHeaderTable(ref dg, head);

            for (int i = 0; i < DBList.Count; i++)
            {
                object[] s = { (i + 1).ToString(), DBList[i].Name, DBList[i].ServerName, DBList[i].DataBase, DBList[i].Login, "", "" };
                dg.Rows.Add(s);
            }
        }

        /// <summary>
        /// Creates only the headers, so the grid has no rows until other code adds them.
        /// </summary>
        public void GreateBindingTable(ref DataGridView dg)
        {
            if (dg == null) return;
            string[] head = { "№", "Возвращаемое поле", "Подменяемое поле в шаблоне" };
            GreateHeaderTable(ref dg, head);
        }

        public void GreateSignalListTableFromDB(ref DataGridView dg)
        {
            if (dg == null) return;

            // Creates only the headers for a list of signal lists; rows are added by other code.
            string[] head = { "№", "Имя списка", "Дата создания", "Комментарий" };
            GreateHeaderTable(ref dg, head);
        }


        /// <summary>
        /// Tests every grid row by opening a fresh connection from its settings. Column 5 gets a
        /// failure or success text and column 6 the current time. Returns false if any row failed;
        /// a null DBList returns true without touching the grid. Example: three rows with the
        /// second unreachable update all three times and return false.
        /// </summary>
        public bool UpdateDBTableStateConnection(ref DataGridView dg, ref List<SQLConnectionParams> DBList)
        {
            string ConnectionName;
            bool r = true;
            SQLConnectionParams DB;
            System.Data.SqlClient.SqlConnection conn;

            if (DBList == null) return r;

            for (int i = 0; i < dg.Rows.Count; i++)
            {
                // Ищем в списке подключений нужную запись
                ConnectionName = dg.Rows[i].Cells[1].Value.ToString();
                DB = DBList.Find(x => x.Name == ConnectionName);

                // A new connection is made for each row and closed right after a successful open,
                // so the check leaves no connection open.
                conn = new System.Data.SqlClient.SqlConnection(GetConnectionString(DB));

                try
                {
                    // Open waits up to the timeout set in GetConnectionString. Its exception is
                    // logged here, and the result is then judged from conn.State rather than from
                    // the catch.
                    conn.Open();
                }
                catch (Exception ex)
                {
                    LogWrite("Произошло исключение :: " + ex.Message + " :: " + conn.DataSource + " :: " + conn.Database, "UpdateDBTableStateConnection");
                }

                if (conn.State != System.Data.ConnectionState.Open)
                {
                    dg.Rows[i].Cells[5].Value = "Cбой подключения";
                    r = false;
                }
                else
                {
                    dg.Rows[i].Cells[5].Value = "Соединение установлено";
                    conn.Close();
                }

                if (dg != null)
                {
                    // The time uses the same day.month.year | hours:minutes:seconds.milliseconds
                    // pattern as the tag status table.
                    dg.Rows[i].Cells[6].Value = DateTime.Now.ToString("dd.MM.yyyy | HH:mm:ss.fff ");
                }
            }

            return r;
        }

        /// <summary>
        /// Runs a stored procedure and leaves its reader in DB.Reader, with the connection open,
        /// for the caller to read until SQLCloseCorrect. Parameters and values are paired by index
        /// and added only when both arrays are non-null. A Reader that is still null afterwards
        /// means the open or the execute failed and was logged.
        /// </summary>
        public void SQLQueryRequest(ref SQLConnectionParams DB, string StoredProcedure, string[] Parameters, object[] value)
        {
            // Создаем соединение
            DB.SQLConn = new System.Data.SqlClient.SqlConnection(GetConnectionString(DB));
            // Сбрасываем результат прошлого запроса
            DB.Reader = null;

            // Создаем объект Command
            DB.SQLCmd = new System.Data.SqlClient.SqlCommand();
            // Указываем, какую хранимую процедуру выполнять
            DB.SQLCmd.CommandText = StoredProcedure;
            // Устанавливаем тип команды (Stored Procedure)
            DB.SQLCmd.CommandType = System.Data.CommandType.StoredProcedure;

            //Если в запросе есть параметры, формируем их
            if (Parameters != null && value != null)
            {
                // Добавляем входящие параметры SQL функции
                for (int i = 0; i < Parameters.Length; i++)
                {
                    // Each name/value pair becomes one SqlParameter with the name exactly as
                    // given. Example: Parameters {"@id"} with value {5} adds @id = 5.
                    System.Data.SqlClient.SqlParameter paramName = new System.Data.SqlClient.SqlParameter((Parameters[i]), value[i]);
                    DB.SQLCmd.Parameters.Add(paramName);
                }
            }

            // Открываем соединение
            try
            {
                // If Open fails, the method returns with DB.Reader null.
                DB.SQLConn.Open();
            }
            catch (Exception ex)
            {
                LogWrite("Исключение :: " + ex.Message + " :: " + DB.Name + " :: " +  StoredProcedure + " :: " + DB.SQLConn.DataSource + " :: " + DB.SQLConn.Database, "SQLQueryRequest");
                return;
            }

            // Проверяем открылось ли соединение
            if (DB.SQLConn.State == System.Data.ConnectionState.Open)
            {
                //Добавляем в SQLCmd информацию об объекте SQLConn.
                DB.SQLCmd.Connection = DB.SQLConn;

                try
                {
                    // If the execute throws, the reader stays null while the connection remains
                    // open; SQLCloseCorrect still closes it because it checks the connection
                    // state.
                    DB.Reader = DB.SQLCmd.ExecuteReader();
                }
                catch (Exception ex)
                {
                    LogWrite("Исключение :: " + ex.Message + " :: " + DB.Name + " :: " + StoredProcedure + " :: " + DB.SQLConn.DataSource + " :: " + DB.SQLConn.Database, "SQLQueryRequest");
                }
            }
        }

        /// <summary>
        /// Closes the reader, if there is one, then disposes the command and connection.
        /// </summary>
        public void SQLCloseCorrect(ref SQLConnectionParams DB)
        {
            // Returns at once when SQLQueryRequest was never run on DB, since there is nothing to
            // release.
            if (DB == null || DB.SQLConn == null) return;
            try
            {
                if (DB.Reader != null) DB.Reader.Close();
            }
            catch (Exception ex)
            {
                LogWrite("Исключение :: " + ex.Message , "SQLCloseCorrect");
                // If closing the reader throws, the method returns here and leaves the command and
                // connection as they are.
                return;
            }

            // The command and connection are disposed only while the connection is open. A
            // connection that never opened is left as it is.
            if (DB.SQLConn.State == System.Data.ConnectionState.Open)
            {
                try
                {
                    DB.SQLCmd.Dispose();
                    DB.SQLConn.Close();
                    DB.SQLConn.Dispose();
                }
                catch (Exception ex)
                {
                    LogWrite("Исключение :: " + ex.Message, "SQLCloseCorrect");
                }
            }
        }

        /// <summary>
        /// Reads lines of the form PLC;structure;proc1;proc2;... and pairs the procedure names with
        /// maket by position: field i + 2 takes maket[i].FunctionDefinition. Example: with two
        /// definitions, "P1;S1;spA;spB" links spA to the first definition and spB to the second.
        /// </summary>
        public List<SQLTagSaveFunctionRelation> GreateDBTagSaveRelationFromFile(string FileName, List<SQLStoredProcedureDefinition> maket)
        {
            List<SQLTagSaveFunctionRelation> list = null;

            if (System.IO.File.Exists(FileName))
            {
                SQLStoredProcedureDefinition SPD;
                using (System.IO.StreamReader sr = System.IO.File.OpenText(FileName))
                {
                    string s = "";

                    while ((s = sr.ReadLine()) != null)
                    {
                        if (!StringIsComment(s))
                        {
                            string[] s1 = s.Split(';');

                            try
                            {
                                if (s1.Count() >= maket.Count)
                                {
                                    if (list == null) list = new List<SQLTagSaveFunctionRelation>();

                                    SQLTagSaveFunctionRelation save = new SQLTagSaveFunctionRelation();
                                    save.PlcName = s1[0];
                                    save.NameParseStruct = s1[1];
                                    save.NameSaveStoredProcedure = new List<SQLStoredProcedureDefinition>();

                                    //Формируем список хранимых процедур
                                    SPD = new SQLStoredProcedureDefinition();
                                    for (int i = 0; i < maket.Count; i++)
                                    {
                                        SPD.FunctionDefinition = maket[i].FunctionDefinition;
                                        SPD.FunctionName = s1[i + 2];
                                        save.NameSaveStoredProcedure.Add(SPD);
                                    }

                                    list.Add(save);
                                }
                                else LogWrite("Строка проигнорирована :: " + s, "GreateDBTagSaveRelationFromFile");

                            }
                            catch (Exception ex)
                            {
                                LogWrite("Возникло исключение :: " + ex.Message + " :: втроке " + s, "GreateDBTagSaveRelationFromFile");
                            }
                        }
                    }
                }
            }
            else
            {
                LogWrite(" Файл не найден :: " + FileName, "GreateDBTagSaveRelationFromFile");
            }

            return list;

        }

        /// <summary>
        /// Returns the procedure name stored for a PLC, a structure and a definition. The result is
        /// null when any argument is null, when no relation matches, or when the relation has no
        /// entry for FunctionDefinition. Any exception in the lookup is logged with the three keys
        /// and also yields null.
        /// </summary>
        public string GetDBFunctionNameFromSaveList(string PlcName, string NameParseStruct, string FunctionDefinition, ref List<SQLTagSaveFunctionRelation> list)
        {
            string result = null;

            if (list == null) return result;
            if (PlcName == null) return result;
            if (NameParseStruct == null) return result;
            if (FunctionDefinition == null) return result;

            try
            {
                SQLTagSaveFunctionRelation rel = list.Find(x => (x.PlcName == PlcName && x.NameParseStruct == NameParseStruct));
                if (rel == null) return result;

                result = rel.NameSaveStoredProcedure.Find(x => x.FunctionDefinition == FunctionDefinition).FunctionName;
            }


            catch (Exception ex)
            {
                LogWrite("Возникло исключение :: " + ex.Message + " :: PlcName - " + PlcName + " :: NameParseStruct - " + NameParseStruct + " :: FunctionDefinition - " + FunctionDefinition, "GetDBFunctionNameFromSaveList");
            }

            return result;
        }

        /// <summary>
        /// Parses a block-structured trigger file. "trigger;name;plc;tag;parse;supervisor" starts a
        /// new EventTrigger. Lines "name;plc;tag;parse" go to its input or output list depending on
        /// the selector state. "stored_procedure;db;proc" sets the database and procedure. Triggers
        /// keep file order; a missing file or no valid trigger line returns null.
        /// </summary>
        public List<EventTrigger> LoadTriggerList(string FileName)
        {
            List<EventTrigger> list = null;
            EventTrigger trigger = null;
            ParamsDefinition P = null;
            paramsSelector ps = paramsSelector.trigger;
            // Counts every physical line, comments included, so the line numbers in log messages
            // match the file.
            int rec = 0;

            if (System.IO.File.Exists(FileName))
            {
                using (System.IO.StreamReader sr = System.IO.File.OpenText(FileName))
                {
                    string s = "";

                    while ((s = sr.ReadLine()) != null)
                    {
                        rec++;
                        if (!StringIsComment(s))
                        {
                            string[] s1 = s.Split(';');

                            // The first field picks the line kind. Keywords are compared
                            // case-sensitively, and any other first field is read as a parameter
                            // name.
                            switch (s1[0])
                            {
                                case "trigger":
                                    if (s1.Count() >= 6)
                                    {
                                        // A trigger line with fewer than six fields is logged and
                                        // ignored. The previous trigger stays current, so the
                                        // parameter lines that follow are added to it.
                                        if (trigger != null)
                                        {
                                            if (list == null) list = new List<EventTrigger>();
                                            list.Add(trigger);
                                        }

                                        trigger = new EventTrigger();
                                        trigger.TriggerSource = new ParamsDefinition();

                                        trigger.Name = s1[1];
                                        trigger.TriggerSource.PlcName = s1[2];
                                        trigger.TriggerSource.Tag = s1[3];
                                        trigger.TriggerSource.Parse = s1[4];
                                        trigger.Supervisor = s1[5];

                                        // After a trigger line the state is input, so parameter
                                        // lines directly after it count as inputs even without an
                                        // input keyword.
                                        ps = paramsSelector.input;
                                    }
                                    else
                                    {
                                        LogWrite("Недостаточно данных описания триггера:: строка № " + rec.ToString() + " :: " + s, "LoadTriggerList");
                                    }
                                    break;
                                case "input":
                                    ps = paramsSelector.input;
                                    break;
                                case "output":
                                    ps = paramsSelector.output;
                                    break;
                                case "stored_procedure":
                                    // A stored_procedure line is ignored while the selector is
                                    // still in its initial trigger state. After the line is
                                    // accepted the state turns to output, so the lines that follow
                                    // become outputs.
                                    if (ps != paramsSelector.trigger)
                                    {
                                        if (s1.Count() >= 3)
                                        {
                                            if (trigger != null)
                                            {
                                                trigger.DataBase = s1[1];
                                                trigger.StoredProcedure = s1[2];
                                                ps = paramsSelector.output;
                                            }
                                            else
                                            {
                                                LogWrite("Хранимая процедура не привязана к триггеру :: строка № " + rec.ToString() + " :: " + s, "LoadTriggerList");
                                            }
                                        }
                                        else
                                        {
                                            LogWrite("Недостаточно данных описания хранимой процедуры:: строка № " + rec.ToString() + " :: " + s, "LoadTriggerList");
                                        }
                                    }
                                    break;
                                // end_input switches to output and end_output back to input. Once
                                // the selector leaves its initial state no keyword returns it
                                // there, so from then on every non-keyword line is read as an
                                // input or an output.
                                case "end_input":
                                    ps = paramsSelector.output;
                                    break;
                                case "end_output":
                                    ps = paramsSelector.input;
                                    break;
                                default:
                                    {
                                        // Example: "trigger;T1;P1;Tg;Ps;S", "A;P1;Tg;x",
                                        // "stored_procedure;Db;sp", "B;P1;Tg;y" gives trigger T1
                                        // with input A, procedure sp on Db, and output B.
                                        switch (ps)
                                        {
                                            case paramsSelector.input:
                                                if (trigger != null)
                                                {
                                                    if (s1.Count() >= 4)
                                                    {
                                                        P = new ParamsDefinition();
                                                        P.Name = s1[0];
                                                        P.PlcName = s1[1];
                                                        P.Tag = s1[2];
                                                        P.Parse = s1[3];
                                                        if (trigger.input == null) trigger.input = new List<ParamsDefinition>();
                                                        trigger.input.Add(P);
                                                    }
                                                    else
                                                    {
                                                        LogWrite("Недостаточно данных описания входного параметра:: строка № " + rec.ToString() + " :: " + s, "LoadTriggerList");
                                                    }

                                                }
                                                else
                                                {
                                                    LogWrite("input параметр не привязан к триггеру :: строка № " + rec.ToString() + " :: " + s, "LoadTriggerList");
                                                }
                                                break;
                                            case paramsSelector.output:
                                                if (trigger != null)
                                                {
                                                    if (s1.Count() >= 4)
                                                    {
                                                        P = new ParamsDefinition();
                                                        P.Name = s1[0];
                                                        P.PlcName = s1[1];
                                                        P.Tag = s1[2];
                                                        P.Parse = s1[3];
                                                        if (trigger.output == null) trigger.output = new List<ParamsDefinition>();
                                                        trigger.output.Add(P);
                                                    }
                                                    else
                                                    {
                                                        LogWrite("Недостаточно данных описания выходного параметра:: строка № " + rec.ToString() + " :: " + s, "LoadTriggerList");
                                                    }
                                                }
                                                else
                                                {
                                                    LogWrite("output параметр не привязан к триггеру :: строка № " + rec.ToString() + " :: " + s, "LoadTriggerList");
                                                }
                                                break;
                                        }
                                    }
                                    break;
                            }
                        }
                    }
                    // A trigger is stored in the loop only when the next one starts, so the last
                    // trigger is added here after the file ends.
                    if (trigger != null)
                    {
                        if (list == null) list = new List<EventTrigger>();
                        list.Add(trigger);
                    }
                }
            }
            else
            {
                LogWrite(" Файл не найден :: " + FileName, "LoadTriggerList");
            }

            return list;

        }


        /// <summary>
        /// Uses the same block parsing as LoadTriggerList for print triggers, with a longer chain.
        /// After the inputs come "stored_procedure;db;proc", then "printer;name", then binding
        /// lines "returnField;replaceField", then "field_file;name" and "default_file;name". Print
        /// triggers have no output parameters.
        /// </summary>
        public List<EventPrintTrigger> LoadPrintTriggerList(string FileName)
        {
            List<EventPrintTrigger> list = null;
            EventPrintTrigger trigger = null;
            ParamsDefinition P = null;
            BindingRecord BR = null;
            paramsSelector ps = paramsSelector.trigger;
            int rec = 0;

            if (System.IO.File.Exists(FileName))
            {
                using (System.IO.StreamReader sr = System.IO.File.OpenText(FileName))
                {
                    string s = "";

                    while ((s = sr.ReadLine()) != null)
                    {
                        rec++;
                        if (!StringIsComment(s))
                        {
                            string[] s1 = s.Split(';');

                            switch (s1[0])
                            {
                                case "trigger":
                                    if (s1.Count() >= 6)
                                    {
                                        if (trigger != null)
                                        {
                                            if (list == null) list = new List<EventPrintTrigger>();
                                            list.Add(trigger);
                                        }

                                        trigger = new EventPrintTrigger();
                                        trigger.TriggerSource = new ParamsDefinition();
                                        // BindingList is created with the trigger, so a trigger
                                        // without binding lines has an empty list rather than
                                        // null.
                                        trigger.BindingList = new List<BindingRecord>();

                                        trigger.Name = s1[1];
                                        trigger.TriggerSource.PlcName = s1[2];
                                        trigger.TriggerSource.Tag = s1[3];
                                        trigger.TriggerSource.Parse = s1[4];
                                        trigger.Supervisor = s1[5];

                                        ps = paramsSelector.input;
                                    }
                                    else
                                    {
                                        LogWrite("Недостаточно данных описания триггера:: строка № " + rec.ToString() + " :: " + s, "LoadPrintTriggerList");
                                    }
                                    break;
                                case "input":
                                    ps = paramsSelector.input;
                                    break;
                                case "stored_procedure":
                                    if (ps != paramsSelector.trigger)
                                    {
                                        if (s1.Count() >= 3)
                                        {
                                            if (trigger != null)
                                            {
                                                trigger.DataBase = s1[1];
                                                trigger.StoredProcedure = s1[2];
                                                // After stored_procedure the state is printer, which
                                                // matches no parameter case. Stray lines between it
                                                // and the printer line are therefore ignored without
                                                // a log entry.
                                                ps = paramsSelector.printer;
                                            }
                                            else
                                            {
                                                LogWrite("Хранимая процедура не привязана к триггеру :: строка № " + rec.ToString() + " :: " + s, "LoadPrintTriggerList");
                                            }
                                        }
                                        else
                                        {
                                            LogWrite("Недостаточно данных описания хранимой процедуры:: строка № " + rec.ToString() + " :: " + s, "LoadPrintTriggerList");
                                        }
                                    }
                                    break;
                                case "printer":
                                    // printer, field_file and default_file are accepted in every
                                    // state except the initial trigger state and storedProcedure.
                                    // Only end_input sets storedProcedure, and a stored_procedure
                                    // line then moves on to printer.
                                    if (ps != paramsSelector.storedProcedure && ps != paramsSelector.trigger)
                                    {
                                        if (s1.Count() >= 2)
                                        {
                                            if (trigger != null)
                                            {
                                                trigger.Printer = s1[1];
                                                ps = paramsSelector.bindingList;
                                            }
                                            else
                                            {
                                                LogWrite("Принтер не привязан к триггеру :: строка № " + rec.ToString() + " :: " + s, "LoadPrintTriggerList");
                                            }
                                        }
                                        else
                                        {
                                            LogWrite("Недостаточно данных описания принтера:: строка № " + rec.ToString() + " :: " + s, "LoadPrintTriggerList");
                                        }
                                    }
                                    break;
                                case "binding_list":
                                    ps = paramsSelector.bindingList;
                                    break;
                                case "end_input":
                                    ps = paramsSelector.storedProcedure;
                                    break;
                                case "end_binding_list":
                                    // end_binding_list returns to input, so the lines that follow
                                    // are read again as input parameters of the same trigger.
                                    ps = paramsSelector.input;
                                    break;

                                case "field_file":
                                    if (ps != paramsSelector.storedProcedure && ps != paramsSelector.trigger)
                                    {
                                        if (s1.Count() >= 2)
                                        {
                                            if (trigger != null)
                                            {
                                                trigger.FieldFile = s1[1];
                                                // field_file leaves the state at defaultFile, which
                                                // matches no parameter case, so lines up to
                                                // default_file are ignored.
                                                ps = paramsSelector.defaultFile;
                                            }
                                            else
                                            {
                                                LogWrite("Принтер не привязан к триггеру :: строка № " + rec.ToString() + " :: " + s, "LoadPrintTriggerList");
                                            }
                                        }
                                        else
                                        {
                                            LogWrite("Недостаточно данных описания принтера:: строка № " + rec.ToString() + " :: " + s, "LoadPrintTriggerList");
                                        }
                                    }
                                    break;

                                case "default_file":
                                    if (ps != paramsSelector.storedProcedure && ps != paramsSelector.trigger)
                                    {
                                        if (s1.Count() >= 2)
                                        {
                                            if (trigger != null)
                                            {
                                                trigger.DefaultFile = s1[1];
                                                // default_file puts the selector back to its initial
                                                // trigger state. Parameter, printer, field_file,
                                                // default_file and stored_procedure lines are then
                                                // ignored until a trigger, input, binding_list or
                                                // end keyword changes the state.
                                                ps = paramsSelector.trigger;
                                            }
                                            else
                                            {
                                                LogWrite("Принтер не привязан к триггеру :: строка № " + rec.ToString() + " :: " + s, "LoadPrintTriggerList");
                                            }
                                        }
                                        else
                                        {
                                            LogWrite("Недостаточно данных описания принтера:: строка № " + rec.ToString() + " :: " + s, "LoadPrintTriggerList");
                                        }
                                    }
                                    break;
                                default:
                                    {
                                        switch (ps)
                                        {
                                            // Example: after "printer;P", the line
                                            // "Total;TOTAL_MARK" adds a binding with ReturnField
                                            // Total, ReplaceField TOTAL_MARK and an empty
                                            // ReturnValue.
                                            case paramsSelector.bindingList:
                                                if (trigger != null)
                                                {
                                                    if (s1.Count() >= 2)
                                                    {
                                                        BR = new BindingRecord();
                                                        BR.ReturnField = s1[0];
                                                        BR.ReplaceField = s1[1];
                                                        BR.ReturnValue = "";

                                                        if (trigger.BindingList == null) trigger.BindingList = new List<BindingRecord>();
                                                        trigger.BindingList.Add(BR);
                                                    }
                                                    else
                                                    {
                                                        LogWrite("Недостаточно данных описания binding list:: строка № " + rec.ToString() + " :: " + s, "LoadPrintTriggerList");
                                                    }

                                                }
                                                else
                                                {
                                                    LogWrite("binding list не привязан к триггеру :: строка № " + rec.ToString() + " :: " + s, "LoadPrintTriggerList");
                                                }
                                                break;
                                            case paramsSelector.input:
                                                if (trigger != null)
                                                {
                                                    if (s1.Count() >= 4)
                                                    {
                                                        P = new ParamsDefinition();
                                                        P.Name = s1[0];
                                                        P.PlcName = s1[1];
                                                        P.Tag = s1[2];
                                                        P.Parse = s1[3];
                                                        if (trigger.input == null) trigger.input = new List<ParamsDefinition>();
                                                        trigger.input.Add(P);
                                                    }
                                                    else
                                                    {
                                                        LogWrite("Недостаточно данных описания входного параметра:: строка № " + rec.ToString() + " :: " + s, "LoadPrintTriggerList");
                                                    }

                                                }
                                                else
                                                {
                                                    LogWrite("input параметр не привязан к триггеру :: строка № " + rec.ToString() + " :: " + s, "LoadPrintTriggerList");
                                                }
                                                break;
                                            default:
                                                break;
                                        }
                                    }
                                    break;
                            }
                        }
                    }
                    // As in LoadTriggerList, the last trigger is added here after the loop, and
                    // the list stays null when no valid trigger line was seen.
                    if (trigger != null)
                    {
                        if (list == null) list = new List<EventPrintTrigger>();
                        list.Add(trigger);
                    }
                }
            }
            else
            {
                LogWrite(" Файл не найден :: " + FileName, "LoadPrintTriggerList");
            }

            return list;

        }


        /// <summary>
        /// One row per trigger with its source PLC, tag and parse names. When all three resolve in
        /// Servers, Block is the tag's data block, Offset is the tag offset plus the parse offset,
        /// and Type is the parse type. Otherwise -1, -1 and typeByte are shown. Example: tag offset
        /// 20 and parse offset 3 show 23.
        /// </summary>
        public void GreateTriggerListTable(ref DataGridView dg, ref List<EventTrigger> items, List<S7Server> Servers)
        {
            if (dg == null) return;

            string[] head = { "№", "Имя триггера", "ПЛК", "Тэг", "Парсер", "Блок", "Смещение", "Тип" };
            GreateHeaderTable(ref dg, head);

            S7Server ser;
            RawTag tag;
            TagParse parse;
            int Offset = -1;
            int DBNumber = -1;
            TagType tip = TagType.typeByte;
            string PlcName;
            string TagName;
            string ParseName;

            for (int i = 0; i < items.Count; i++)
            {
                // Reset on every pass so an unresolved trigger shows the -1 defaults instead of
                // the previous row's values.
                DBNumber = -1;
                Offset = -1;
                tip = TagType.typeByte;

                PlcName = items[i].TriggerSource.PlcName;
                ser = Servers.Find(x => x.Name == PlcName);
                if (ser != null)
                {
                    TagName = items[i].TriggerSource.Tag;
                    tag = ser.CyclicTag.Find(x => x.Name == TagName);
                    if (tag != null)
                    {
                        ParseName = items[i].TriggerSource.Parse;
                        parse = tag.Parse.Find(x => x.Name == ParseName);

                        if (parse != null)
                        {
                            DBNumber = ((S7TagProperties)tag.Properties).DataBlockNumber;
                            Offset = ((S7TagProperties)tag.Properties).Offset + parse.Offset;
                            tip = parse.Type;
                        }
                    }
                }

                object[] s = { (i + 1).ToString(), items[i].Name, items[i].TriggerSource.PlcName, items[i].TriggerSource.Tag, items[i].TriggerSource.Parse, DBNumber.ToString(), Offset.ToString(), tip.ToString() };
                dg.Rows.Add(s);
            }
        }

        /// <summary>
        /// Same layout and resolution as the EventTrigger overload; only Name and TriggerSource of
        /// each print trigger are read.
        /// </summary>
        public void GreateTriggerListTable(ref DataGridView dg, ref List<EventPrintTrigger> items, List<S7Server> Servers)
        {
            if (dg == null) return;

            string[] head = { "№", "Имя триггера", "ПЛК", "Тэг", "Парсер", "Блок", "Смещение", "Тип" };
            GreateHeaderTable(ref dg, head);

            S7Server ser;
            RawTag tag;
            TagParse parse;
            int Offset = -1;
            int DBNumber = -1;
            TagType tip = TagType.typeByte;
            string PlcName;
            string TagName;
            string ParseName;

            for (int i = 0; i < items.Count; i++)
            {
                // Reset on every pass for the same reason as in the other overload.
                DBNumber = -1;
                Offset = -1;
                tip = TagType.typeByte;

                PlcName = items[i].TriggerSource.PlcName;
                ser = Servers.Find(x => x.Name == PlcName);
                if (ser != null)
                {
                    TagName = items[i].TriggerSource.Tag;
                    tag = ser.CyclicTag.Find(x => x.Name == TagName);
                    if (tag != null)
                    {
                        ParseName = items[i].TriggerSource.Parse;
                        parse = tag.Parse.Find(x => x.Name == ParseName);

                        if (parse != null)
                        {
                            DBNumber = ((S7TagProperties)tag.Properties).DataBlockNumber;
                            Offset = ((S7TagProperties)tag.Properties).Offset + parse.Offset;
                            tip = parse.Type;
                        }
                    }
                }

                object[] s = { (i + 1).ToString(), items[i].Name, items[i].TriggerSource.PlcName, items[i].TriggerSource.Tag, items[i].TriggerSource.Parse, DBNumber.ToString(), Offset.ToString(), tip.ToString() };
                dg.Rows.Add(s);
            }
        }


        /// <summary>
        /// Resolves each parameter's PLC, tag and parse names the same way as the trigger grids,
        /// but shows no type column. A null list leaves only the headers.
        /// </summary>
        public void GreateTableInputOutput(ref DataGridView dg, ref List<ParamsDefinition> items, List<S7Server> Servers)
        {
            if (dg == null) return;

            string[] head = { "№", "Имя параметра", "ПЛК", "Тэг", "Парсер", "Блок", "Смещение"};
            GreateHeaderTable(ref dg, head);

            S7Server ser;
            RawTag tag;
            TagParse parse;
            int Offset = -1;
            int DBNumber = -1;
            string PlcName;
            string TagName;
            string ParseName;

            if (items != null)
            {
                for (int i = 0; i < items.Count; i++)
                {
                    // Reset so a parameter that cannot be resolved shows -1 instead of the values
                    // of the row before it.
                    DBNumber = -1;
                    Offset = -1;

                    PlcName = items[i].PlcName;
                    ser = Servers.Find(x => x.Name == PlcName);
                    if (ser != null)
                    {
                        TagName = items[i].Tag;
                        tag = ser.CyclicTag.Find(x => x.Name == TagName);
                        if (tag != null)
                        {
                            ParseName = items[i].Parse;
                            parse = tag.Parse.Find(x => x.Name == ParseName);

                            if (parse != null)
                            {
                                DBNumber = ((S7TagProperties)tag.Properties).DataBlockNumber;
                                Offset = ((S7TagProperties)tag.Properties).Offset + parse.Offset;
                            }
                        }
                    }

                    object[] s = { (i + 1).ToString(), items[i].Name, items[i].PlcName, items[i].Tag, items[i].Parse, DBNumber.ToString(), Offset.ToString() };
                    dg.Rows.Add(s);
                }
            }
        }


        /// <summary>
        /// Lists ReturnField and ReplaceField of each binding with one-based numbering; ReturnValue
        /// is not shown.
        /// </summary>
        public void GreateTableBindingList(ref DataGridView dg, ref List<BindingRecord> BList)
        {
            if (dg == null) return;

            string[] head = { "№", "Имя параметра", "Псевдоним в шаблоне"};
            GreateHeaderTable(ref dg, head);
            dg.Rows.Clear();

            for (int i = 0; i < BList.Count; i++)
            {
                object[] s = { (i + 1).ToString(), BList[i].ReturnField, BList[i].ReplaceField };
                dg.Rows.Add(s);
            }
        }

        /// <summary>
        /// Parser state shared by LoadTriggerList and LoadPrintTriggerList. It tells which kind of
        /// non-keyword line is expected next. trigger is also the start state, in which non-keyword
        /// lines are ignored.
        /// </summary>
        enum paramsSelector
        {
            trigger,
            input,
            output,
            storedProcedure,
            printer,
            fieldFile,
            bindingList,
            defaultFile
        }

        /// <summary>
        /// Finds the first binding whose ReturnField equals FieldFile and returns true only when
        /// its ReturnValue names an existing file. In that case FileExists receives the path;
        /// otherwise FileExists keeps its previous value and the result is false.
        /// </summary>
        public bool PrinterPatternFindFileExist(string FieldFile, List<BindingRecord> BList, ref string FileExists)
        {
            bool result = false;
            BindingRecord BR = BList.Find(x => x.ReturnField == FieldFile);
            if (BR != null)
            {
                if (System.IO.File.Exists(BR.ReturnValue))
                {
                    result = true;
                    FileExists = BR.ReturnValue;
                }
            }
            return result;
        }
    }
}
