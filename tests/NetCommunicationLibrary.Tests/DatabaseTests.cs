/*
 * Tests of SQLTools against a SqlServerStandIn that each test starts on a free loopback port. They
 * cover reading a connection list from a text file into a grid and checking each link, calling
 * stored procedures with named parameters and reading their rows, logging a call to an absent
 * procedure, and looking up save and load procedure names. Connection builds its ServerName from
 * sql.Port, so the constructor's Start must have run first.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;
using NetCommunicationLibrary;
using StandIns;
using Xunit;

namespace NetCommunicationLibrary.Tests
{
    public class DatabaseTests : IDisposable
    {
        /// <summary>
        /// Port 0 lets the server pick a free port; the tests read the chosen one from sql.Port.
        /// </summary>
        readonly SqlServerStandIn sql = new SqlServerStandIn("127.0.0.1", 0);

        public DatabaseTests()
        {
            sql.Start();
        }

        public void Dispose()
        {
            sql.Stop();
        }

        SQLConnectionParams Connection()
        {
            // In the host,port form the port follows a comma in ServerName.
            return new SQLConnectionParams { Name = "main", ServerName = "127.0.0.1," + sql.Port, DataBase = "plant", Login = "hmi", Password = "secret" };
        }

        // J14
        [Fact]
        public void ConnectionListGridAndConnectionCheck()
        {
            // Binding to port 0 and stopping at once gives a loopback port with no listener, so
            // the spare entry cannot connect.
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int closedPort = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            var tools = new SQLTools();
            // The comment line and the three-field short line are dropped, leaving main and spare
            // in file order; the password stays in the list but no grid cell shows it.
            var list = tools.GreateDBListFromFile(TestSupport.WriteFile(
                "-- name;server;database;login;password\nmain;127.0.0.1," + sql.Port + ";plant;hmi;secret\nspare;127.0.0.1," + closedPort + ";plant;hmi;secret\nshort;127.0.0.1;plant\n"));
            var dg = TestSupport.Grid();

            tools.GreateDBTableFromList(ref dg, ref list);
            // Returns false because spare fails even though main connects.
            bool allUp = tools.UpdateDBTableStateConnection(ref dg, ref list);

            Assert.Equal(new[] { "main", "spare" }, list.ConvertAll(x => x.Name));
            Assert.Equal("secret", list[1].Password);
            Assert.Equal(2, dg.Rows.Count);
            foreach (DataGridViewRow row in dg.Rows)
                foreach (DataGridViewCell cell in row.Cells)
                    Assert.NotEqual("secret", cell.Value);
            Assert.Equal("127.0.0.1," + sql.Port, dg.Rows[0].Cells[2].Value);
            Assert.Equal("Соединение установлено", dg.Rows[0].Cells[5].Value);
            Assert.Equal("Cбой подключения", dg.Rows[1].Cells[5].Value);
            Assert.False(allUp);
        }

        // J15
        [Fact]
        public void StoredProcedureGetsItsParametersAndGivesRows()
        {
            IDictionary<string, object> received = null;
            sql.Register("dbo.Sum", p => { received = p; return new SqlServerStandIn.ResultSet("total", "label").Row((int)p["@a"] + (short)p["@b"], "sum").Row(0, null); });
            var tools = new SQLTools();
            var db = Connection();

            // Names and values pair up by index; the short stays a short, so the handler's casts
            // succeed and 40 + 2 gives 42.
            tools.SQLQueryRequest(ref db, "dbo.Sum", new[] { "@a", "@b" }, new object[] { 40, (short)2 });

            Assert.Equal(40, received["@a"]);
            Assert.True(db.Reader.Read());
            // The indexer by column name yields the text "42", not an int.
            Assert.Equal("42", db.Reader["total"]);
            Assert.Equal("sum", db.Reader.GetString(1));
            Assert.True(db.Reader.Read());
            // The second row's null label comes back as DBNull.
            Assert.True(db.Reader.IsDBNull(1));
            Assert.False(db.Reader.Read());
            tools.SQLCloseCorrect(ref db);
            Assert.Equal(System.Data.ConnectionState.Closed, db.SQLConn.State);
        }

        // J15: a procedure the server lacks
        [Fact]
        public void UnknownProcedureLeavesNoReaderAndIsLogged()
        {
            var tools = new SQLTools { logTools = new Log() };
            var db = Connection();

            tools.SQLQueryRequest(ref db, "dbo.Missing", null, null);
            Assert.Null(db.Reader);
            tools.SQLCloseCorrect(ref db);

            Assert.Equal(System.Data.ConnectionState.Closed, db.SQLConn.State);
            // The logged exception names the procedure and begins with the fixed prefix checked
            // here.
            Assert.Contains(TestSupport.LogMessages(tools.logTools), m => m.Contains("dbo.Missing") && m.StartsWith("Исключение"));
        }

        // J16
        [Fact]
        public void SaveRelationsFindTheProcedureOfAStructure()
        {
            var tools = new SQLTools { logTools = new Log() };
            var maket = new List<SQLStoredProcedureDefinition> {
                new SQLStoredProcedureDefinition { FunctionDefinition = "save" },
                new SQLStoredProcedureDefinition { FunctionDefinition = "load" } };
            // Three data rows give two entries; a lookup needs controller, structure and one of
            // the maket's FunctionDefinition names.
            var list = tools.GreateDBTagSaveRelationFromFile(TestSupport.WriteFile(
                "-- plc;struct;save;load\nPLC1;Motor;dbo.SaveMotor;dbo.LoadMotor\nPLC1;Valve;dbo.SaveValve\nPLC2;Motor;dbo.SaveMotor2;dbo.LoadMotor2\n"), maket);

            Assert.Equal(2, list.Count);
            Assert.Equal("dbo.LoadMotor", tools.GetDBFunctionNameFromSaveList("PLC1", "Motor", "load", ref list));
            Assert.Equal("dbo.SaveMotor2", tools.GetDBFunctionNameFromSaveList("PLC2", "Motor", "save", ref list));
            // The Valve row has no load column, and even its save name is not found.
            Assert.Null(tools.GetDBFunctionNameFromSaveList("PLC1", "Valve", "save", ref list));
            // delete is not among the maket definitions, so the lookup gives null.
            Assert.Null(tools.GetDBFunctionNameFromSaveList("PLC1", "Motor", "delete", ref list));
        }
    }
}
