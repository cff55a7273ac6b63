/*
 * Loads text configuration (PLC servers, raw tags, parse structures, signal lists, diagnostic
 * blocks) into S7Server and related objects, and fills WinForms grids and labels from them. The
 * loaders read line by line, skip lines that StringIsComment marks with a leading "--", split the
 * rest on ';' ('/' for parse files), and report missing files and conversion errors through
 * LogWrite. Loaders that build a list return null until a line with enough fields is seen. Grid
 * builders rebuild columns through GreateHeaderTable or GreateMaketTable, and update methods
 * address cells by the positions those builders set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.IO;
using System.Drawing;

namespace NetCommunicationLibrary
    {
    public class S7Tools
        {
        // ---------------------------------  API интеграции с Log ------------------------

        public Log logTools;

        /// <summary>
        /// Forwards a message to logTools, tagging it with "S7Tools" as source and proc as the
        /// calling method. This tag is kept even when the call comes from SQLTools. While logTools
        /// is null every message is dropped, so the loaders run the same with or without a log
        /// attached.
        /// </summary>
        public void LogWrite(string mes, string proc)
            {
                if(logTools != null )
                    {
                        logTools.AddLogMessage(mes, "S7Tools", proc);
                    }
            }

        // ---------------------------------  API интеграции с DataGridView ------------------------
        public void GreateHeaderTable(ref DataGridView dg, string []Column)
            {
                // A null grid or header array leaves everything untouched. Otherwise the grid is
                // rebuilt from nothing: all rows and all columns are removed, so any earlier data,
                // widths and column settings are lost.
                if (dg == null || Column == null) return;

                dg.Rows.Clear();
                dg.Columns.Clear();
                // Read-only with full-row selection makes these header tables display-only. Grids
                // whose cells must be edited are built with GreateMaketTable, which leaves the
                // grid itself editable.
                dg.RowHeadersVisible = false;
                dg.ReadOnly = true;
                dg.SelectionMode = DataGridViewSelectionMode.FullRowSelect;

                // One text column is added per header string, in array order. Because the grid was
                // just emptied, the column added in pass i sits at index i. Name and HeaderText
                // both take the string, and sorting is turned off, so rows stay in the order the
                // callers add them.
                for (int i = 0; i < Column.Length; i++)
                {
                    var Col = new System.Windows.Forms.DataGridViewTextBoxColumn();
                    dg.Columns.Add(Col);

                    dg.Columns[i].ReadOnly = true;
                    dg.Columns[i].Name = Column[i];
                    dg.Columns[i].HeaderText = Column[i];

                    dg.Columns[i].AutoSizeMode = DataGridViewAutoSizeColumnMode.AllCells;
                    dg.Columns[i].SortMode = DataGridViewColumnSortMode.NotSortable;
                }
            }
        /// <summary>
        /// A line counts as a comment only when its first two characters are "--". An empty string
        /// returns false before Substring is reached. Example: "-- servers" gives true, "PLC1;..."
        /// gives false.
        /// </summary>
        public bool StringIsComment(string Str)
            {
            bool result = false;

            if (Str == "") return result;

            // Substring(0, 2) throws for a one-character line or a null string. The empty catch
            // turns both cases into false, so a lone "-" is treated as data.
            try
                {
                    if (Str.Substring(0, 2) == "--") result = true;
                }
            catch (Exception Ex)
                {
                }
            
            return result;
            }
        // ---------------------------------  API интеграции с PlC ------------------------
        public List<S7Server> GreatePlcListFromFile(string FileName)
            {
            // The list is created only when the first line with five or more fields arrives,
            // before its numbers are converted. A missing file, or a file with only comments and
            // short lines, therefore returns null. A file whose long lines all fail conversion
            // returns an empty list.
            List<S7Server> resultList = null;

            if (File.Exists(FileName) == true)
                {
                    using (StreamReader sr = File.OpenText(FileName))
                        {
                            String s = "";

                            while ((s = sr.ReadLine()) != null)
                                {
                                if (StringIsComment(s) == false)
                                    {
                                        // Fields in order are: server name, address, two integers
                                        // handed to the S7Server constructor, and a PLC_ID.
                                        // Anything after the fifth field is ignored. Example:
                                        // "PLC1;addr;0;2;7" creates one server named PLC1 with
                                        // PLC_ID 7.
                                        string[] DataArray = s.Split(new char[] { ';' });

                                        try
                                        {
                                            if (DataArray.Count() >= 5 )
                                                {
                                                    if (resultList == null) resultList = new List<S7Server>();
                                                    // Non-numeric text throws in Convert, and a PLC_ID
                                                    // outside the Int16 range throws in ToInt16. The
                                                    // catch logs the message and reading continues with
                                                    // the next line, so one bad line drops only that
                                                    // server.
                                                    S7Server plc = new S7Server(DataArray[0], DataArray[1], Convert.ToInt32(DataArray[2]), Convert.ToInt32(DataArray[3]));
                                                    plc.PLC_ID = Convert.ToInt16(DataArray[4]);
                                                    resultList.Add(plc);
                                                }
                                            else LogWrite("Строка проигнорирована :: " + s, "GreatePlcListFromFile");
                                        }
                                        catch (Exception E)
                                        {
                                            LogWrite("Возникло исключение :: " + E.Message, "GreatePlcListFromFile");
                                        }
                                    }
                                }
                            }
                }
            else
                {
                LogWrite(" Файл не найден :: " + FileName, "GreatePlcListFromFile");
                }

            return resultList;
            }

        /// <summary>
        /// Builds the eight-column server grid and adds one row per server, in list order, with
        /// one-based numbering. Only number, name, address, rack, slot and an empty connection cell
        /// are filled. The status and last-access columns stay empty until
        /// UpdatePlcTableStateConnection runs.
        /// </summary>
        public void GreatePlcTableFromList(ref DataGridView dg, ref List<S7Server> srvList)
            {
                if (dg == null || srvList == null) return;

                string[] header = new string[] {"№", "Имя сервера", "IP - адрес", "Rack", "Slot", "Состояние связи", "Статус", "Время последнего обращения" };

                GreateHeaderTable(ref dg, header);

                for (int index = 0; index < srvList.Count; index++)
                {
                    var data = new object[] { 
                        (index + 1).ToString(), srvList[index].Name,  srvList[index].S7Comm.IpAddr.ToString(),
                        srvList[index].S7Comm.Rack.ToString(), srvList[index].S7Comm.Slot.ToString(),"" } ;
                    dg.Rows.Add(data);
                }
            }
        /// <summary>
        /// Refreshes columns 5 to 7 of a grid built by GreatePlcTableFromList. Each row's server is
        /// looked up again by the name in column 1, not by row position. Column 5 gets a fault text
        /// when ConnectionError is set and a connected text otherwise. Column 6 gets
        /// ConnectionState and column 7 the last connection time.
        /// </summary>
        public void UpdatePlcTableStateConnection(ref DataGridView dg, ref List<S7Server> srvList)
            {
                if (dg == null || srvList == null) return;
                string strServer;

                S7Server srv;

                for (int ind = 0; ind < dg.Rows.Count; ind++)
                {
                    strServer = dg.Rows[ind].Cells[1].Value.ToString();
                    // List.Find returns the first server with that name. If two servers share a
                    // name, every row with that name shows the state of the first one.
                    srv = srvList.Find(x => x.Name == strServer);
                    if (srv.ConnectionError == true)
                        {
                            dg.Rows[ind].Cells[5].Value = "Есть сбой";
                        }
                    else
                        {
                            dg.Rows[ind].Cells[5].Value = "Соединение установлено";
                        }
                    dg.Rows[ind].Cells[6].Value = srv.ConnectionState;
                    dg.Rows[ind].Cells[7].Value = srv.lastConnectionDateTime;
                }
            }

        public void UpdatePlcLabelStateConnection(ref Label lbState, ref S7Server Server)
            {
            if (lbState == null || Server == null) return;

            // The label shows the connected look only when ConnectionError is false and the state
            // is ReadOk or WriteOk. Any other state turns the label red even without an error
            // flag.
            if (Server.ConnectionError == true || !(Server.ConnectionState == TagState.ReadOk || 
                Server.ConnectionState == TagState.WriteOk ))
                {
                lbState.Text = "Связь не установлена или потеряна";
                lbState.BackColor = Color.Red;
                lbState.ForeColor = Color.White ;
                }
            else
                {
                lbState.Text = "Связь установлена";
                lbState.BackColor = Color.YellowGreen;
                lbState.ForeColor = Color.Black;
                }
            }
        // ---------------------------------  API интеграции с S7RawTag -------------------------
        public void LoadTagListFromFile(ref List<S7Server> Plc, string FileName)
            {
            // Raw tags are added only to servers that already exist in Plc. A null list returns
            // before the file is checked, so nothing at all is logged in that case.
            if (Plc == null) return;

            if (File.Exists(FileName) == true)
                {
                using (StreamReader sr = File.OpenText(FileName))
                    {
                    String s = "";

                    while ((s = sr.ReadLine()) != null)
                        {
                        if (StringIsComment(s) == false)
                            {
                            string[] DataArray = s.Split(new char[] { ';' });

                            try
                                {
                                // A tag line needs at least seven fields. Field 0 selects the
                                // server. AddRawTag then receives field 3, field 1, the integers
                                // from fields 4 to 6, and field 2 read as an integer and turned
                                // into a bool (0 gives false, any other number gives true).
                                // Example: "PLC1;T1;1;X;10;0;20" calls AddRawTag("X", "T1", 10, 0,
                                // 20, true).
                                if (DataArray.Count() >= 7)
                                    {
                                    // A line naming a server that is not in Plc is logged and
                                    // skipped; no server is created for it.
                                    S7Server srv = Plc.Find(x => x.Name == DataArray[0]);
                                    if (srv != null)
                                        {
                                        srv.AddRawTag(DataArray[3], DataArray[1],
                                            Convert.ToInt32(DataArray[4]), 
                                            Convert.ToInt32(DataArray[5]),
                                            Convert.ToInt32(DataArray[6]),
                                            Convert.ToBoolean(Convert.ToInt32(DataArray[2])));
                                        }
                                    else
                                        {
                                        LogWrite("Сервер не найден :: " + s, "LoadTagListFromFile");
                                        }
                                    }
                                else LogWrite("Строка проигнорирована :: " + s, "LoadTagListFromFile");
                                }
                            catch (Exception E)
                                {
                                LogWrite("Возникло исключение :: " + E.Message + " :: " + s, "LoadTagListFromFile");
                                }
                            }
                        }
                    }
                }
            else
                {
                LogWrite(" Файл не найден :: " + FileName, "LoadTagListFromFile");
                }
            }

        /// <summary>
        /// Compares the text, case-sensitively, with the ToString name of each TagType member in
        /// turn and returns the first match. Any name that matches no member falls back to typeBool
        /// and writes no log entry. Example: "typeReal" gives typeReal, while "real" gives
        /// typeBool.
        /// </summary>
        public TagType ConvertToTagType(string type)
            {
            TagType Result = TagType.typeBool;

            if (TagType.typeBool.ToString() == type ) Result = TagType.typeBool;
            else
                if (TagType.typeByte.ToString() == type) Result = TagType.typeByte;
            else
                if (TagType.typeChar.ToString() == type) Result = TagType.typeChar;
            else
                if (TagType.typeDint.ToString() == type) Result = TagType.typeDint;
            else
                if (TagType.typeDouble.ToString() == type) Result = TagType.typeDouble;
            else
                if (TagType.typeDword.ToString() == type) Result = TagType.typeDword;
            else
                if (TagType.typeInt.ToString() == type) Result = TagType.typeInt;
            else
                if (TagType.typeReal.ToString() == type) Result = TagType.typeReal;
            else
                if (TagType.typeString.ToString() == type) Result = TagType.typeString;
            else
                if (TagType.typeWord.ToString() == type) Result = TagType.typeWord;

            return Result;
            }
        public void LoadParseListFromFile(ref List<S7Server> Plc, string FileName)
            {
            // Same null-list early return as the tag loader: with a null Plc, neither the file nor
            // the log is touched.
            if (Plc == null) return;

            if (File.Exists(FileName) == true)
                {
                using (StreamReader sr = File.OpenText(FileName))
                    {
                    String s = "";

                    while ((s = sr.ReadLine()) != null)
                        {
                        if (StringIsComment(s) == false)
                            {
                            // Parse lines are split on '/' rather than ';'. The fields go to
                            // AddStructParse in this order: field 1, field 2, an integer, a type
                            // converted by ConvertToTagType, another integer, and field 6. Field 0
                            // selects the server.
                            string[] DataArray = s.Split(new char[] { '/' });

                            try
                                {
                                // A line with fewer than seven fields is dropped without any log
                                // entry; the other loaders log such lines.
                                if (DataArray.Count() >= 7)
                                    {
                                    S7Server srv = Plc.Find(x => x.Name == DataArray[0]);
                                    if (srv != null)
                                        {
                                        srv.AddStructParse(DataArray[1], DataArray[2],
                                            Convert.ToInt32(DataArray[3]),
                                            ConvertToTagType(DataArray[4]),
                                            Convert.ToInt32(DataArray[5]),
                                            DataArray[6]);
                                        }
                                    else
                                        {
                                        LogWrite("Сервер не найден :: " + s, "LoadParseListFromFile");
                                        }
                                    }
                                }
                            catch (Exception E)
                                {
                                LogWrite("Возникло исключение :: " + E.Message + " :: " + s, "LoadParseListFromFile");
                                }
                            }
                        }
                    }
                }
            else
                {
                LogWrite(" Файл не найден :: " + FileName, "LoadParseListFromFile");
                }
            }


        // ================================= Блок функций для работы с сигналами ==============
        public List<SignalList> GreateSignalListFromFile(string FileName, string ListName)
            {
            // The result list is created at the first line with four or more fields, so a missing
            // file or a file with no such line returns null.
            List<SignalList> resultList = null;

            if (File.Exists(FileName) == true)
                {
                using (StreamReader sr = File.OpenText(FileName))
                    {
                    String s = "";

                    while ((s = sr.ReadLine()) != null)
                        {
                        if (StringIsComment(s) == false)
                            {
                            string[] DataArray = s.Split(new char[] { ';' });

                            try
                                {
                                if (DataArray.Count() >= 4)
                                    {
                                    if (resultList == null)
                                        {
                                        resultList = new List<SignalList>();
                                        }
                                    // Signals are grouped by the server name in field 0. Each
                                    // distinct server gets one SignalList, and every list carries
                                    // the same ListName. Example: lines for P1/A, P2/B and P1/C
                                    // give two lists: P1 holding A and C, and P2 holding B.
                                    SignalList Plc = resultList.Find(x => x.ServerName == DataArray[0]);
                                    if (Plc == null)
                                        {
                                        Plc = new SignalList();
                                        Plc.Name = ListName;
                                        Plc.ServerName = DataArray[0];
                                        resultList.Add(Plc);
                                        }
                                    if (Plc.SignalRecord == null)
                                        {
                                        Plc.SignalRecord = new List<SignalRec>();
                                        }
                                    // Within one server, a repeated signal name keeps the first
                                    // record. Later lines with the same name are dropped silently,
                                    // even if their state or config names differ.
                                    SignalRec Sig = Plc.SignalRecord.Find(x => x.Name == DataArray[1]);
                                    if (Sig == null)
                                        {
                                        Sig = new SignalRec();
                                        Sig.Name = DataArray[1];
                                        Sig.NameState = DataArray[2];
                                        Sig.NameCfg = DataArray[3];
                                        Plc.SignalRecord.Add(Sig);
                                        }
                                    }
                                }
                            catch (Exception E)
                                {
                                LogWrite("Возникло исключение :: " + E.Message + " :: " + s, "GreateSignalListFromFile");
                                }
                            }
                        }
                    }
                }
            else
                {
                LogWrite(" Файл не найден :: " + FileName, "GreateSignalListFromFile");
                }
            return resultList;
            }
        /// <summary>
        /// Headers are built before sig and plc are checked. A null sig or plc, or a server name
        /// that does not match sig.ServerName, therefore leaves a grid with headers and no rows.
        /// </summary>
        public void GreateTableFromSignalList(ref DataGridView dg, ref SignalList sig, ref S7Server plc)
            {
            if (dg == null) return;

            string[] header = new string[] { "№", "Сингал", "DB состояния", "Offset состояния", "DB настроек", "Offset настроек" };

            GreateHeaderTable(ref dg, header);

            if (sig == null || plc == null) return;
            // защита от несоответствия имен- сигнал не выводим
            if (plc.Name != sig.ServerName ) return;

            // A signal gets a row only when both its state tag and its config tag exist in
            // plc.CyclicTag. Row numbers are index + 1, so a skipped signal leaves a gap in the
            // numbering.
            for (int index = 0; index < sig.SignalRecord.Count; index++)
                {
                string NameTagState = sig.SignalRecord[index].NameState;
                RawTag StatusTag = plc.CyclicTag.Find(x => x.Name == NameTagState);
                string NameTagCfg = sig.SignalRecord[index].NameCfg;
                RawTag CfgTag = plc.CyclicTag.Find(x => x.Name == NameTagCfg);

                if (CfgTag != null && StatusTag != null)
                    {
                    // Properties is cast to S7TagProperties to read the data block number and
                    // offset of the state tag and the config tag.
                    S7TagProperties StatusProps = (S7TagProperties)StatusTag.Properties;
                    S7TagProperties CfgProps = (S7TagProperties)CfgTag.Properties;
                    var data = new object[] {
                                        index + 1, sig.SignalRecord[index].Name, StatusProps.DataBlockNumber,
                                    StatusProps.Offset, CfgProps.DataBlockNumber,
                                    CfgProps.Offset };
                    dg.Rows.Add(data);
                    }
                }
            }

        /// <summary>
        /// Builds columns from S7Column descriptors. Select columns become checkbox columns and
        /// every other type becomes a text column. Each column's Tag keeps its descriptor, and Name
        /// is set to the ColType name, so two descriptors of the same type produce two columns with
        /// the same name.
        /// </summary>
        public void GreateMaketTable(ref DataGridView dg, List<S7Column> Column)
            {
            if (dg == null || Column == null) return;

            dg.Rows.Clear();
            dg.Columns.Clear();
            dg.RowHeadersVisible = false;
             // With no user-added row, the grid holds only rows the code adds, so row indexes line
             // up with the data those rows were built from.
             dg.AllowUserToAddRows = false;

            for (int i = 0; i < Column.Count; i++)
                {
                    if (Column[i].ColType == VATColumnType.select)
                    {
                        var Col = new System.Windows.Forms.DataGridViewCheckBoxColumn();
                        dg.Columns.Add(Col);
                    }

                    else
                    {
                        var Col = new System.Windows.Forms.DataGridViewTextBoxColumn();
                        dg.Columns.Add(Col);
                    }

                    // Unlike GreateHeaderTable, the grid is not made read-only. Only columns
                    // flagged ReadOnly are locked, which leaves new-value and select cells
                    // editable.
                    if (Column[i].ReadOnly == true)
                        {
                            dg.Columns[i].ReadOnly = true;
                        }

                    dg.Columns[i].Tag = Column[i];

                    dg.Columns[i].Name = Column[i].ColType.ToString();

                    dg.Columns[i].HeaderText = Column[i].HeaderName;

                    dg.Columns[i].AutoSizeMode = DataGridViewAutoSizeColumnMode.AllCells;
                }
            }
        public void GreateVATTable(ref DataGridView dg, RawTag Tag, List<S7Column> Column)
            {
            GreateMaketTable(ref dg, Column);
            dg.Rows.Clear();

            if (Tag == null) return;

            // Adds one row per entry of Tag.Parse, in that order, and fills each cell according to
            // its column's type. The column list alone decides the layout. Value, view and
            // new-value cells start empty and select cells start unchecked; a column type with no
            // case here leaves its cell null.
            for (int index = 0; index < Tag.Parse.Count; index++)
                {
                    var data = new object[Column.Count];

                    for (int c = 0; c < Column.Count; c++)
                    {
                        switch (Column[c].ColType)
                        {
                            case VATColumnType.number:
                                data[c] = index + 1;
                                break;
                            case VATColumnType.offset:
                                // Example: a tag at offset 100 with a parse entry at offset 4
                                // shows 104.
                                data[c] = (Tag.Parse[index].Offset + ((S7TagProperties)Tag.Properties).Offset).ToString();    // внимание - тут важно смешение самого тэга
                                break;
                            case VATColumnType.name:
                                data[c] = Tag.Parse[index].Name;
                                break;
                            case VATColumnType.type:
                                data[c] = Tag.Parse[index].Type.ToString();
                                break;
                            case VATColumnType.value:
                                data[c] = "";
                                break;
                            case VATColumnType.view:
                                data[c] = "";
                                break;
                            case VATColumnType.newvalue:
                                data[c] = "";
                                break;
                            case VATColumnType.select:
                                data[c] = false;
                                break;
                        }
                    }
                    dg.Rows.Add(data);
                }
            }

        public void UpdateVATTable(ref DataGridView dg, ref S7Server Server, string TagName, List<S7Column> Column)
            {
            // The column list must be the one the grid was built with, since column positions are
            // found by type in it. FindIndex returns -1 for any type the list lacks.
            if (Server == null) return;

            RawTag Tag = Server.CyclicTag.Find(x => x.Name == TagName);
            if (Tag == null) return;

            int ColValue = Column.FindIndex(x => x.ColType == VATColumnType.value);
            int ColParse = Column.FindIndex(x => x.ColType == VATColumnType.name);
            int ColView = Column.FindIndex(x => x.ColType == VATColumnType.view);

            // Walks rows 0 to Tag.Parse.Count - 1, treating row i as the row GreateVATTable built
            // for Parse[i]. The parse entry used for the value is looked up again by the name
            // shown in that row.
            for (int index = 0; index < Tag.Parse.Count; index++)
                {
                // An exception for one row is caught and ignored, and the loop moves on, so a
                // single bad row does not stop the refresh of the rest.
                try
                    {
                    if (dg.Rows[index].Cells[ColParse].Value != null)
                        {
                        if (ColView > -1)
                            {
                                string ParseName = dg.Rows[index].Cells[ColParse].Value.ToString();
                                TagParse tag = Tag.Parse.Find(x => x.Name == ParseName);

                                // The else belongs to the inner if. For a found non-char entry
                                // whose view cell has a value, that view text is passed to
                                // GetValue; a found char entry, or one with an empty view cell,
                                // passes "". When the name is not found in Tag.Parse, the value
                                // cell keeps its old content.
                                if (tag != null) if (tag.Type != TagType.typeChar && dg.Rows[index].Cells[ColView].Value != null)
                                        dg.Rows[index].Cells[ColValue].Value = Server.GetValue(Tag.Name,
                                        dg.Rows[index].Cells[ColParse].Value.ToString(), 0, dg.Rows[index].Cells[ColView].Value.ToString());
                                    else
                                        dg.Rows[index].Cells[ColValue].Value = Server.GetValue(Tag.Name, 
                                        dg.Rows[index].Cells[ColParse].Value.ToString(), 0, "");
                                }
                            else
                                {
                                dg.Rows[index].Cells[ColValue].Value = Server.GetValue(Tag.Name,
                                         dg.Rows[index].Cells[ColParse].Value.ToString(), 0, "");
                                }
                        }
                    }
                catch (Exception E)
                    { }
                }
            }

        /// <summary>
        /// Writes the new-value text of each checked row to the server through SetValue. The parse
        /// entry is addressed by the name in the name column. Nothing is written unless the column
        /// list has new-value, name and select columns, and rows are written top to bottom in grid
        /// order.
        /// </summary>
        public void VATTableApplyNewValue(ref DataGridView dg, ref S7Server Server, string TagName, List<S7Column> Column)
            {
            int ColNewVal = Column.FindIndex(x => x.ColType == VATColumnType.newvalue);
            int ColParse = Column.FindIndex(x => x.ColType == VATColumnType.name);
            int ColSelect = Column.FindIndex(x => x.ColType == VATColumnType.select);

            RawTag Tag = Server.CyclicTag.Find(x => x.Name == TagName);
            if (Tag == null) return;

            if (ColNewVal > -1 && ColParse > -1 && ColSelect > -1)
                {
                    for (int index = 0 ; index < dg.Rows.Count; index++ )
                    {
                        // The select cell is unboxed as a Boolean. GreateVATTable starts every
                        // select cell as false, and only rows whose cell holds true are written.
                        if((Boolean)dg.Rows[index].Cells[ColSelect].Value == true )
                            {
                                Server.SetValue(Tag.Name, dg.Rows[index].Cells[ColParse].Value.ToString(),
                                dg.Rows[index].Cells[ColNewVal].Value.ToString(), 0);
                            }
                    }
                }
            }
        /// <summary>
        /// Builds a three-column key/value grid (number, parameter label, value) with one row per
        /// status label. UpdateTagStatusTable later matches rows by the label in column 1 and
        /// writes the value into column 2.
        /// </summary>
        public void GreateTagStatusTable(ref DataGridView dg)
            {
            if (dg == null) return;

            List<S7Column> Column = new List<S7Column>();
            S7Column Col;

            Col = new S7Column();
            Col.ColType = VATColumnType.number;
            Col.HeaderName = "№";
            Col.ReadOnly = true;
            Column.Add(Col);

            // S7Column is a struct, so each Add keeps a copy and Col can be reused for the next
            // column.
            Col.ColType = VATColumnType.name;
            Col.HeaderName = "параметр";
            Col.ReadOnly = true;
            Column.Add(Col);

            Col.ColType = VATColumnType.value;
            Col.HeaderName = "значение";
            Col.ReadOnly = true;
            Column.Add(Col);

            GreateMaketTable(ref dg, Column);

            // These labels must match the case labels in UpdateTagStatusTable character for
            // character; a row whose label differs is never filled.
            string[] rows = new string[8] {"имя тэга", "имя структуры", "номер блока", "смещение", 
            "размер в байтах", "ошибка", "статус", "время" };

            dg.Rows.Clear();
            object[] row;

            for (int index = 0; index < rows.Length; index++)
                {
                row = new object[Column.Count];
                for (int c = 0; c < Column.Count; c++)
                    {
                    switch (Column[c].ColType)
                        {
                        case VATColumnType.number:
                            row[c] = index + 1;
                            break;
                        case VATColumnType.name:
                            row[c] = rows[index];
                            break;
                        case VATColumnType.value:
                            row[c] = "";
                            break;
                        }
                    }
                    dg.Rows.Add(row);
                }
            }

        /// <summary>
        /// Rows are matched by their label text, not by position, so their order does not matter
        /// and rows with unknown labels are skipped. Cell 1 holds the label and cell 2 the value,
        /// as GreateTagStatusTable lays them out.
        /// </summary>
        public void UpdateTagStatusTable(ref DataGridView dg, RawTag Tag)
            {
            if (dg == null || Tag == null) return;

            string[] rows = new string[8] {"имя тэга", "имя структуры", "номер блока", "смещение",
            "размер в байтах", "ошибка", "статус", "время" };

            DataGridViewRow row;
            for (int rind = 0; rind < dg.Rows.Count; rind++)
                {
                row = dg.Rows[rind];
                string t = row.Cells[1].Value.ToString();
                switch (t)
                    {
                    case "имя тэга":
                        row.Cells[2].Value = Tag.Name;
                        break;
                    case "имя структуры":
                        row.Cells[2].Value = Tag.NameParseStruct;
                        break ;
                    case "номер блока":
                        row.Cells[2].Value = ((S7TagProperties)Tag.Properties).DataBlockNumber.ToString();
                        break;
                    case "смещение":
                        row.Cells[2].Value = ((S7TagProperties)Tag.Properties).Offset.ToString();
                        break;
                    case "размер в байтах":
                        row.Cells[2].Value = Tag.size.ToString();
                        break;
                    case "ошибка":
                        row.Cells[2].Value = Tag.lastError;
                        break;
                    case "статус":
                        row.Cells[2].Value = Tag.lastReadState;
                        break;
                    case "время":
                        // The time is written as day.month.year, a bar, then
                        // hours:minutes:seconds.milliseconds, with a trailing space.
                        row.Cells[2].Value = Tag.lastReadDateTime.ToString("dd.MM.yyyy | HH:mm:ss.fff ");
                        break;
                    }
                }
            }
        // нужно сохранить тэги для дальнейшей работы, так как мы будем его менять, для этого создаим переменную
        // куда все поместим
        public List<RawTag> UploadTagList(ref S7Server Server, SignalList sig)
            {
            // Gathers, in signal order, the config tag of every signal whose NameCfg names a tag
            // in Server.CyclicTag. Signals without a matching tag are skipped, so the result can
            // be shorter than SignalRecord.
            List<RawTag> resultList = new List<RawTag>();
            RawTag tg;

            for (int index = 0; index < sig.SignalRecord.Count; index++)
                {
                tg = Server.CyclicTag.Find(x => x.Name == sig.SignalRecord[index].NameCfg );
                if (tg != null)
                    {
                    // ThreadBlocking is set just before the locked UploadTag call and cleared just
                    // after it. tg is passed by ref, so the list receives whatever tg holds once
                    // UploadTag returns.
                    Server.ThreadBlocking = true;
                    lock (Server) Server.UploadTag(ref tg);
                    Server.ThreadBlocking = false;
                    resultList.Add(tg);
                    }
                }

            return resultList;
            }
        public string[] GetParseStructComment(RawTag tag)
            {
            string Struct = "";

            // Builds a " name;" run for each parse entry. Example: entries A and B give " A; B;",
            // so the second header line ends in "; A; B;". Both header lines begin with "--", so
            // StringIsComment skips them when the file is read back.
            for ( int index = 0; index < tag.Parse.Count ; index ++) Struct = Struct + " " + tag.Parse[index].Name + ";"; 

            string[] header = new string[] {
                "-- Структура данных " + tag.NameParseStruct + " в строках ",
                "-- Тэг ;"+ Struct ,
                };

            return header;
            }
        /// <summary>
        /// The list must not be empty: tag[0] is read for the header before the file is opened. The
        /// file is overwritten. A throwaway server wraps the list only so GetValue can format the
        /// values.
        /// </summary>
        public void SaveTagListToFile(string FileName, List<RawTag> tag)
            {
            string[] header = GetParseStructComment(tag[0]);

            StreamWriter sw = new StreamWriter(File.Open(FileName, FileMode.Create));

            string[] LeadString = new string[] {
                "-- Файл : " + FileName + "  - (комментарий формируется автоматически)" ,

                } ;

            // Header write errors are ignored, so the data lines are still attempted after a
            // failed header.
            try
                {
                WriteMultiLineToFile(sw, LeadString);
                WriteMultiLineToFile(sw, header);
                }
            catch (Exception E)
                { }

            string s;
            S7Server Server = new S7Server("Empty", "127.0.0.1", 0, 0);

            Server.CyclicTag = tag;

            // Each line is the tag name followed by "; value" for every parse entry in Parse
            // order. This is the format the server overload of LoadTagListFromFile reads back.
            // Example: tag T with values 1 and 2 gives "T; 1; 2".
            for (int index = 0; index < tag.Count; index++)
                {
                s = tag[index].Name;
                if (index > 0)
                    {
                    // A new structure comment is written only when NameParseStruct differs from
                    // the previous tag's. Consecutive tags of one structure therefore share a
                    // single header.
                    if (tag[index].NameParseStruct != tag[index - 1].NameParseStruct)
                        {
                        header = GetParseStructComment(tag[index]);
                        WriteMultiLineToFile(sw, header);
                        }
                }
                for (int rind = 0; rind < tag[index].Parse.Count; rind++)
                    {
                    s = s + "; " + Server.GetValue(tag[index].Name, tag[index].Parse[rind].Name, 0, "");
                    }
                try
                {
                    sw.WriteLine(s);
                }
                catch (Exception E)
                {
                }
            }
            sw.Close();
            }
        /// <summary>
        /// Writes each string as its own line. A write error stops the remaining lines and is
        /// ignored; a null writer writes nothing.
        /// </summary>
        private void WriteMultiLineToFile(StreamWriter sw, string[] fHeader)
            {
            if (sw == null) return;
            try
            {
                for (int index = 0; index < fHeader.Length; index++) sw.WriteLine(fHeader[index]);
            }
            catch (Exception E)
            {
            }
        }
        /// <summary>
        /// This overload puts values saved by SaveTagListToFile back into existing tags of one
        /// server. A line whose first field names no tag in CyclicTag is skipped without a log
        /// entry.
        /// </summary>
        public void LoadTagListFromFile(ref S7Server Plc, string FileName)
            {
                if (Plc == null) return;
                // предполагается что тэги в файле гарантированно идут по порядку и в пределах одного сервера
                // создавать каждый раз новый тэг по имени и так далее здесь я не вижу смысла

                if (File.Exists(FileName) == true)
                {
                    using (StreamReader sr = File.OpenText(FileName))
                    {
                        String s = "";

                        while ((s = sr.ReadLine()) != null)
                        {
                            // Splits on ';'; the one leading space that SaveTagListToFile writes
                            // before each value is dropped before SetValue.
                            if (StringIsComment(s) == false)
                            {
                                string[] DataArray = s.Split(new char[] { ';' });

                                try
                                {
                                    string TagName = DataArray[0];

                                    RawTag tg = Plc.CyclicTag.Find(x => x.Name == TagName);

                                    if (tg != null )
                                        {
                                        // Field i, counting from 1, goes to Parse[i - 1], so
                                        // values are matched by position, not by name. Example:
                                        // "T; 5; 7" sets T's first parse entry to "5" and its
                                        // second to "7". A line with more values than parse
                                        // entries throws at the extra index; the catch logs it,
                                        // and values already set keep their new content.
                                        for ( int index = 1; index < DataArray.Length ; index ++ )
                                            {
                                                Plc.SetValue(TagName, tg.Parse[index-1].Name, DataArray[index].StartsWith(" ") ? DataArray[index].Substring(1) : DataArray[index], 0);
                                            }

                                        }
                                }
                                catch (Exception E)
                                {
                                    LogWrite("Возникло исключение :: " + E.Message + " :: " + s, "LoadTagListFromFile");
                                }
                            }
                        }
                    }
                }
                else
                {
                    LogWrite(" Файл не найден :: " + FileName, "LoadTagListFromFile");
                }
            }


        // ------------ DIAG функции
        public List<DiagRec> GreateDiagListFromFile(string FileName)
            {
            // The list is created at the first line with at least two fields, so a missing file or
            // a file with only comments returns null.
            List<DiagRec> resultList = null;

            if (File.Exists(FileName) == true)
                {
                using (StreamReader sr = File.OpenText(FileName))
                    {
                    String s = "";

                    while ((s = sr.ReadLine()) != null)
                        {
                        if (StringIsComment(s) == false)
                            {
                            string[] DataArray = s.Split(new char[] { ';' });

                            try
                                {
                                // Each line with at least two fields becomes one record: PLC name
                                // and data block number. Duplicate lines are all kept, in file
                                // order.
                                if (DataArray.Count() >= 2)
                                    {
                                    if (resultList == null) resultList = new List<DiagRec>();
                                    DiagRec diag = new DiagRec() ;
                                    diag.PlcName = DataArray[0];
                                    diag.DataBlockNumber = Convert.ToInt32(DataArray[1]);
                                    resultList.Add(diag); 
                                    }
                                else LogWrite("Строка проигнорирована :: " + s, "GreateDiagListFromFile");
                                }
                            catch (Exception E)
                                {
                                LogWrite("Возникло исключение :: " + E.Message, "GreateDiagListFromFile");
                                }
                            }
                        }
                    }
                }
            else
                {
                LogWrite(" Файл не найден :: " + FileName, "GreateDiagListFromFile");
                }

            return resultList;
            }
        /// <summary>
        /// Clears only the rows and keeps the existing columns, so the grid's columns come from
        /// elsewhere. Each record adds its PLC name and block number as text, and a null list
        /// leaves the grid empty.
        /// </summary>
        public void GreateDiagListTable(ref DataGridView dg, List<DiagRec> DiagList)   
            {
            dg.Rows.Clear();

            if (DiagList != null)
                {
                for (int index = 0; index < DiagList.Count; index++)
                    {
                    string[] rows = new string[] { DiagList[index].PlcName, DiagList[index].DataBlockNumber.ToString() };
                    dg.Rows.Add(rows);
                    }
                }
            }
        }
    }
