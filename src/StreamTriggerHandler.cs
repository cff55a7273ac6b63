/*
 * Two worker loops drain queues of triggers and run each one against S7 servers and database
 * connections. For a data trigger, input tag values are read from the server named by each input's
 * PlcName, passed as "@"-prefixed parameters to the stored procedure on the connection named by
 * DataBase, and result columns whose names match output definitions are written back to PLC tags.
 * For a print trigger, matching result columns fill ReturnValue in the trigger's BindingList, then
 * the printer named by Printer prints a pattern found from FieldFile or else DefaultFile. The
 * request and its results are logged through sqlTools.LogWrite. Both loops poll every
 * ThreadSleepTime milliseconds until OnlineStop is set, wait while ThreadBlocking is set, and
 * report their state through OnlineRun.
 */
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Threading;
using System;
using System.Data.SqlClient;

namespace NetCommunicationLibrary
{
    /// <summary>
    /// Описывает один поток работы с триггерами для конкретного обработчика сервера ввод-вывода
    /// что бы не прописывать хэн-дшейкинг в конкретном сервере ввода-вывода и потоковой безопасности 
    /// - она подойдет для 90 процентов решения задач автоматизации , я надеюсь
    /// </summary>
    public class StreamTriggerHandler
    {
        public string Name;
        /// <summary>
        /// Searched by Name against each ParamsDefinition.PlcName. A null list makes any trigger
        /// that has inputs or mapped outputs return errorServerNotFound.
        /// </summary>
        public List<S7Server> Servers;  //Список подключенных серверов ввода-вывода
        /// <summary>
        /// Searched by Name against trigger.DataBase. If no entry matches, no query runs and the
        /// trigger still returns done.
        /// </summary>
        public List<SQLConnectionParams> DBConnections; //Параметры запросов базы данных
        public List<Zebra> PrinterList;
        /// <summary>
        /// Checked only once per outer pass, so a stop takes effect after the current queue is
        /// drained and the sleep ends.
        /// </summary>
        public bool OnlineStop; //Программа просит завершить поток
        public bool OnlineRun;  //Поток остановлен по просьбе или авторски с ответом наружу - хэн-даншейкинг
        /// <summary>
        /// While true, the loops spin before running a trigger they have already dequeued. That
        /// trigger waits; it is not put back into the queue.
        /// </summary>
        public bool ThreadBlocking; //Устанавливаем на время выполнения опасных операций - модификаций очереди триггеров
        /// <summary>
        /// Pause in milliseconds between queue drains. With 100, a newly queued trigger waits up to
        /// about 100 ms plus the time spent on earlier triggers.
        /// </summary>
        public int ThreadSleepTime = 100; //Текущее время ожидания потока

        public ConcurrentQueue<EventTrigger> QueueTrig = new ConcurrentQueue<EventTrigger>(); //Входящая очередь сообщений для SQL
        public ConcurrentQueue<EventPrintTrigger> QueuePrintTrig = new ConcurrentQueue<EventPrintTrigger>(); //Входящая очередь сообщений для печати
        public SQLTools sqlTools = new SQLTools();

        public StreamTriggerHandler(string name)
        {
            Name = name;
            // Replaces the QueueTrig made by the field initializer with a new empty queue.
            // QueuePrintTrig keeps the one from its initializer.
            QueueTrig = new ConcurrentQueue<EventTrigger>();
        }

        //Запускаем процесс триггирования
        /// <summary>
        /// Runs one trigger: reads input values from the PLCs, calls the stored procedure and
        /// writes matching result columns back to PLC tags.
        /// </summary>
        public RunTriggerState TriggerRun(EventTrigger trigger)
        {
            // Never reassigned. Every path that does not return an error returns done, including a
            // null DataBase or an unmatched connection name.
            RunTriggerState result = RunTriggerState.done;
            // First holds the input list for the request log, then is reused for the summary of
            // write-backs.
            string Message = "";
            string MessageAll = "";

            // Both stay null when trigger.input is null, and are passed to the query as null.
            string[] Names = null;
            object[] Params = null;
            ParamsDefinition ParamItem;
            S7Server Server = null;
            //Формируем список входных переменных для функции
            if (trigger.input != null)
            {
                // Index i of Names pairs with index i of Params.
                Params = new object[trigger.input.Count];
                Names = new string[trigger.input.Count];

                for(int i= 0; i <trigger.input.Count; i++)
                {
                    ParamItem = trigger.input[i];

                    if (Servers == null)
                        return RunTriggerState.errorServerNotFound;
                    // Takes the first server whose Name matches, so a duplicate name is never
                    // reached.
                    Server = Servers.Find(x => x.Name == ParamItem.PlcName);
                    if (Server != null)
                    {
                        // Example: an input named Weight is sent as parameter "@Weight".
                        Names[i] = "@" + trigger.input[i].Name;
                        Params[i] = Server.GetObjectValue(ParamItem.Tag, ParamItem.Parse, 0);
                    }
                    else
                    {
                        sqlTools.LogWrite("Сервер входного параметра не найден :: "+ ParamItem.PlcName + " триггера " +trigger.Name, "TriggerRun");
                        // Returns before any database work, so values already read for earlier
                        // inputs are dropped.
                        return RunTriggerState.errorServerNotFound;
                    }
                }

                // Example: inputs A=1 and B=2 give " @A = 1, @B = 2", which is later logged as
                // "Proc( @A = 1, @B = 2);".
                for(int i = 0; i < Names.Length; i++)
                {
                    Message += (" " + Names[i] + " = " + Params[i].ToString());
                    if (i < Names.Length - 1)
                        Message += ",";
                }
            }

            //Отправляем запросы в базу данных
            if (trigger.DataBase != null)
            {
                // con is the entry from the shared list, and SQLQueryRequest leaves its result
                // reader in con.Reader.
                SQLConnectionParams con = DBConnections.Find(x => x.Name == trigger.DataBase);

                if(con != null)
                {
                    //Производим вычисления для входящих параметров

                    Message = trigger.StoredProcedure + "(" + Message + ");";
                    // Logs the request before it runs, so it is still recorded if the query fails.
                    sqlTools.LogWrite( Message, "TriggerRun");//Записали запрос

                    // Cleared so Message can now collect only the tag writes.
                    Message = "";

                    //Производим обычный запрос.
                    sqlTools.SQLQueryRequest(ref con, trigger.StoredProcedure, Names, Params);
                    // A null reader counts as an error only when outputs are expected. Without
                    // outputs the method still logs, closes and returns done.
                    if (con.Reader == null)
                    {
                        if(trigger.output != null)
                        {
                            sqlTools.SQLCloseCorrect(ref con);
                            return RunTriggerState.errorDbConnect;
                        }
                    }

                    //Мы можем извелечь дополнительные параметры только в том случае если у нас построенный по алгоритму результат чтения
                    //запрошенных полей - извлекаем результаты в правильное место 

                    if (con.Reader != null && !con.Reader.IsClosed)
                    {
                        if (con.Reader.HasRows)
                        {
                            // Every row is applied in turn, so when several rows come back, later
                            // rows overwrite the same tags and the last row wins.
                            while (con.Reader.Read())
                            {
                                //Запись результатов
                                if(trigger.output != null)
                                {
                                    //Запись результатов
                                    for (int i = 0, j = 0; j < con.Reader.FieldCount && i < trigger.output.Count; j++)
                                    {
                                        // The enclosing loop walks columns with j and counts
                                        // written outputs with i. It stops once as many columns
                                        // have been written as there are output definitions, or
                                        // when the columns run out.
                                        string value = con.Reader[j].ToString();
                                        string fieldName = con.Reader.GetName(j);

                                        // Columns match outputs by exact column name, not by
                                        // position. For example, a column "Status" goes to the
                                        // output named "Status", and a column with no matching
                                        // output is skipped.
                                        ParamItem = trigger.output.Find(x=>x.Name == fieldName);
                                        if(ParamItem != null)
                                        {
                                        if (Servers == null)
                                                return RunTriggerState.errorServerNotFound;
                                            Server = Servers.Find(x => x.Name == ParamItem.PlcName);
                                            if (Server != null)
                                            {
                                                // The column value is passed as its ToString text.
                                                Server.SetValue(ParamItem.Tag, ParamItem.Parse, value, 0);
                                                i++; //В зависимости от мы заполнили 100 процентов или нет - это команда может закончиться неудачно! Номер ошибки 3
                                                Message += (" " + fieldName + " => " + ParamItem.Tag + "." + ParamItem.Parse + " = " + value + ";");
                                            }
                                            else
                                            {
                                                sqlTools.LogWrite("Сервер выходного параметра не найден :: " + ParamItem.PlcName + " триггера " + trigger.Name, "TriggerRun");
                                                // Earlier rows and columns have already been written
                                                // to the PLC when this return happens.
                                                sqlTools.SQLCloseCorrect(ref con);
                                                return RunTriggerState.errorServerNotFound;
                                            }
                                        }
                                    }
                                }
                                //Формируем строку со всеми результатами
                                for (int j = 0; j < con.Reader.FieldCount; j++)
                                {
                                    // Collects every column of every row, whether or not it maps
                                    // to an output.
                                    string value = con.Reader[j].ToString();
                                    string fieldName = con.Reader.GetName(j);
                                    MessageAll += (" " + fieldName + " = " + value + " ;");
                                }
                            }
                        }
                    }

                    // Two log entries are written: the mapped writes, and all returned values.
                    sqlTools.LogWrite(trigger.StoredProcedure + " -> " + Message, "TriggerRun");//Записали срабатывание
                    sqlTools.LogWrite(trigger.StoredProcedure + " -> " + MessageAll, "TriggerRun (Все значения)");//Записали срабатывание

                    sqlTools.SQLCloseCorrect(ref con);
                }
            }

            return result;
        }

        //Запускаем получение триггеров в эту функцию
        public RunTriggerState TriggerRun(EventPrintTrigger trigger)
        {
            RunTriggerState result = RunTriggerState.done;
            string Message = "";

            string[] Names = null;
            object[] Params = null;
            ParamsDefinition ParamItem;
            S7Server Server = null;

            //Формируем список входных переменных для функции
            if (trigger.input != null)
            {
                // Same input gathering as the data trigger, logged under "PrintTriggerRun".
                Params = new object[trigger.input.Count];
                Names = new string[trigger.input.Count];
                for (int i = 0; i < trigger.input.Count; i++)
                {
                    ParamItem = trigger.input[i];
                    if (Servers == null)
                        return RunTriggerState.errorServerNotFound;
                    Server = Servers.Find(x => x.Name == ParamItem.PlcName);
                    if (Server != null)
                    {
                        Names[i] = "@" + trigger.input[i].Name;
                        Params[i] = Server.GetObjectValue(ParamItem.Tag, ParamItem.Parse, 0);
                    }
                    else
                    {
                        sqlTools.LogWrite("Сервер входного параметра не найден :: " + ParamItem.PlcName + " триггера " + trigger.Name, "PrintTriggerRun");
                        return RunTriggerState.errorServerNotFound;
                    }
                }

                for (int i = 0; i < Names.Length; i++)
                {
                    Message += (" " + Names[i] + " = " + Params[i].ToString());
                    if (i < Names.Length - 1)
                        Message += ",";
                }
            }

            //Отправляем запросы в базу данных
            if (trigger.DataBase != null)
            {
                SQLConnectionParams con = DBConnections.Find(x => x.Name == trigger.DataBase);
                if (con != null)
                {
                    Message = trigger.StoredProcedure + "(" + Message + ");";
                    sqlTools.LogWrite(Message, "PrintTriggerRun");//Записали запрос

                    Message = "";

                    //Производим обычный запрос.
                    sqlTools.SQLQueryRequest(ref con, trigger.StoredProcedure, Names, Params);

                    // A null reader counts as an error only when a BindingList is present.
                    if(con.Reader == null)
                    {
                        if(trigger.BindingList != null)
                        {
                            sqlTools.SQLCloseCorrect(ref con);
                            return RunTriggerState.errorDbConnect;
                        }
                    }

                    if (con.Reader != null && !con.Reader.IsClosed)
                    {
                        if (con.Reader.HasRows)
                        {
                            while (con.Reader.Read())
                            {
                                //Запись результатов
                                if (trigger.BindingList != null)
                                {
                                    // j counts bindings filled in this row, and i walks the
                                    // columns. The loop ends when every binding is filled or the
                                    // columns run out.
                                    int j = 0;
                                    // Reset for each row, so only the last row's mapping reaches
                                    // the log.
                                    Message = " ";
                                    for (int i = 0; i < con.Reader.FieldCount && j < trigger.BindingList.Count; i++)
                                    {
                                        string value = con.Reader[i].ToString();
                                        string fieldName = con.Reader.GetName(i);

                                        // FindIndex returns the first binding with that
                                        // ReturnField, so a second binding with the same
                                        // ReturnField is never filled.
                                        int index = trigger.BindingList.FindIndex(x => x.ReturnField == fieldName);
                                        if (index > -1)
                                        {
                                            // Writes into the trigger's own BindingList objects.
                                            // These values persist on the trigger and are what the
                                            // printer receives below.
                                            trigger.BindingList[index].ReturnValue = value;
                                            Message += (" " + fieldName + " => " + trigger.BindingList[index].ReturnField + " -> " + trigger.BindingList[index].ReplaceField + " = " + trigger.BindingList[index].ReturnValue + ";");
                                            j++;
                                        }
                                    }
                                }
                            }
                        }
                    }

                    sqlTools.LogWrite(trigger.StoredProcedure + " -> " + Message, "PrintTriggerRun");//Записали срабатывание
                    // The connection is closed before printing starts.
                    sqlTools.SQLCloseCorrect(ref con);

                    //Заводим с принтера шаблон печати - обычный
                    Message = " ";

                    // If no printer matches, nothing is printed and the last log entry shows only
                    // the reset Message.
                    Zebra printer = PrinterList.Find(x => x.Name == trigger.Printer);

                    if (printer != null)
                    {
                        //Получили параметры печати
                        string s = "";
                        // When this returns true, s holds the pattern chosen from FieldFile and
                        // the bindings. Otherwise DefaultFile is printed.
                        if (sqlTools.PrinterPatternFindFileExist(trigger.FieldFile, trigger.BindingList, ref s))
                        {
                            Message = "  Шаблон  = " + s + ";";
                            printer.Print(s, trigger.BindingList);
                        }
                        else
                        {
                            Message = "  Шаблон  = " + trigger.DefaultFile + ";";
                            printer.Print(trigger.DefaultFile, trigger.BindingList);
                        }
                    }

                    // Third log entry, recording which pattern was sent to the printer.
                    sqlTools.LogWrite(trigger.StoredProcedure + " -> " + Message, "PrintTriggerRun");//Записали срабатывание
                }
            }

            return result;
        }

        //Запускаем очередь тригерров на исполнение
        public void EventTriggerTread()
        {
            OnlineRun = true;

            while (!OnlineStop)
            {
                // QueueTrig is thread-safe, so producers may enqueue while this thread dequeues;
                // the ThreadBlocking spin only delays execution.
                while (QueueTrig.TryDequeue(out EventTrigger trigger))
                {
                    // Busy-wait burns a CPU core while ThreadBlocking is set.
                    while (ThreadBlocking) //Обеспечиваем потокобезопасность для разработчика
                    { }

                    // The returned state is discarded, so failures are visible only through the
                    // log entries written inside TriggerRun.
                    TriggerRun(trigger);
                }


                // Sleeps only after the queue is empty, so a burst of triggers runs back to back.
                Thread.Sleep(ThreadSleepTime);
            }
            OnlineRun = false;
        }

        /// <summary>
        /// Mirrors EventTriggerTread for QueuePrintTrig, and uses the same OnlineStop, OnlineRun
        /// and ThreadBlocking fields.
        /// </summary>
        public void EventPrintTriggerTread()
        {
            OnlineRun = true;

            while (!OnlineStop)
            {
                while (QueuePrintTrig.TryDequeue(out EventPrintTrigger trigger))
                {
                    while (ThreadBlocking) //Обеспечиваем потокобезопасность для разработчика
                    { }

                    TriggerRun(trigger);
                }


                Thread.Sleep(ThreadSleepTime);
            }
            OnlineRun = false;
        }
    }
}
