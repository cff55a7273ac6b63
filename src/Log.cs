using System;
using System.Collections.Concurrent;
using System.Windows.Forms;
using System.IO;

namespace NetCommunicationLibrary
{
    //Что бы отрисовывать по горизонтали и вертикали мы работаем с явном ложениженном списке классов!
    //Это представление нашего интерфейса в разрезе четырех классов, Log - хозяин таблиц 
    public class LogMessage
    {
        public DateTime TimeStamp;
        public string Message;
        public string ObjectName;
        public string ProcessName;
    }

    public class Log
    {
        /// <summary>
        /// Producers on any thread may enqueue; only PushLogMessage drains, and it touches the grid
        /// so it must run on the UI thread.
        /// </summary>
        ConcurrentQueue<LogMessage> logItems; //Очередь потоков обработки! Можем туда писать в любой момент времени!
        public string LogFileName; //Файл для сохранения лога
        /// <summary>
        /// 10485760 bytes = 10 MiB; once the file exceeds this it is renamed to a .bak before
        /// appending.
        /// </summary>
        public int LogFullSize = 10485760;//Файл 10 метрах - штука инертная - гигабайты на нас завалятся!  

        public Log()
        {
            logItems = new ConcurrentQueue<LogMessage>();
            LogFullSize = 10485760;
        }

        public void AddLogMessage(string Message, string ObjectName, string ProcessName)
        {
            LogMessage newMessage = new LogMessage();
            newMessage.TimeStamp = DateTime.Now;//В поток
            newMessage.Message = Message;
            newMessage.ObjectName = ObjectName;
            newMessage.ProcessName = ProcessName;

            logItems.Enqueue(newMessage);
        }

        /// <summary>
        /// Rebuilds the grid with the five columns PushLogMessage requires; PushLogMessage does
        /// nothing while fewer than five exist.
        /// </summary>
        public void GreateTable(ref DataGridView dg)
        {
            if (dg == null)
                return;

            //Создаем чудестныеColumns
            string[] names = new string[5] { "№" , "Время" ,"Объект", "Процесс", "Текст сообщения" };

            dg.Rows.Clear();
            dg.Columns.Clear();
            dg.RowHeadersVisible = false;
            dg.ReadOnly = true;

            DataGridViewTextBoxColumn column;
            for (int i = 0; i < names.Length; i++)
            {
                column = new DataGridViewTextBoxColumn();
                dg.Columns.Add(column);
                dg.Columns[i].ReadOnly = true;
                dg.Columns[i].Name = names[i];
                dg.Columns[i].HeaderText = names[i];
                dg.Columns[i].AutoSizeMode = DataGridViewAutoSizeColumnMode.AllCells;
            }
        }

        public void PushLogMessageToFile(ref StreamWriter sw, LogMessage item)
        {
            if (sw == null || item == null)
                return;

            string del = " -- ";

            try
            {
                string text = item.TimeStamp.ToString("dd.MM.yyyy | HH:mm:ss.fff ") + del + item.ObjectName + del +
                    item.ProcessName + del + item.Message;

                sw.WriteLine(text);
            }
            catch (Exception e)
            {
            }
        }

        //Заполняет таблицу TableLog
        public void PushLogMessageToTable(ref DataGridView dg, LogMessage item)
        {
            if (dg == null || item == null)
                return;

            //Заполняем таблицу - она ОБЯЗАТЕЛЬНО со встроенными фильтрами и настройками TableLog
            string[] row = new string[5] { dg.Rows.Count.ToString(), item.TimeStamp.ToString("dd.MM.yyyy | HH:mm:ss.fff "), item.ObjectName,
                                        item.ProcessName, item.Message };
            dg.Rows.Add(row); //Никогда не укладывается в диапазон когда пытаемся заполнить не заполненую таблицу
            // Scrolls to the newest row so the grid stays anchored at the bottom.
            dg.FirstDisplayedCell = dg.Rows[dg.Rows.Count - 1].Cells[0]; //Закрепили или анкоровку вниз

        }
        private void LogBackup(string fileName, int FullSize)
        {
            FileInfo fInfo = new FileInfo(fileName);

            if (fInfo.Length > FullSize)
            {
                // Example: log.txt rotated at 14:05:09 on 3 Feb 2024 becomes
                // log03022024_140509.bak in the same folder, also when the name has no folder.
                string bakupFileName = (Path.GetDirectoryName(Path.GetFullPath(fileName)) + @"\" + Path.GetFileNameWithoutExtension(fileName)
                    + DateTime.Now.ToString("ddMMyyyy_HHmmss") + ".bak");

                // Two rotations in the same second produce the same name, and File.Move then
                // throws because the target exists.
                File.Move(fileName, bakupFileName);
            }
        }

        public void PushLogMessage(ref DataGridView dg)
        {
            //Фильтруем - что бы заполнить таблицу с этим классом она ОБЯЗАТЕЛЬНО дожна иметь файл настроек
            if (dg == null)
                return;

            if (dg.Columns.Count < 5)
                return;            

            //Выталкиваем записи в файл и в таблицу - если они есть
            if (!(logItems.Count > 0))
                return;
       
            StreamWriter streamWrite = null;
            if (LogFileName != "" && LogFileName != null)// Cоздаем Hэt StreamWriter
            {
                if (File.Exists(LogFileName))
                {
                    LogBackup(LogFileName, LogFullSize);//Если больше лимита 10М- сбрасываем в бак
                    streamWrite = new StreamWriter(File.Open(LogFileName, FileMode.Append)); //Cоздаем поток дозаписи 
                }
                else
                {
                    streamWrite = new StreamWriter(File.Open(LogFileName, FileMode.Create)); //Cоздаем основной поток записи
                }
            }

            LogMessage newMessage;

            // The count is taken once, so every message queued before the call is drained.
            for (int i = 0, count = logItems.Count; i < count; i++)
            {
                if (logItems.TryDequeue(out newMessage))
                {
                    PushLogMessageToFile(ref streamWrite, newMessage);
                    PushLogMessageToTable(ref dg, newMessage);
                }
            }

            if (streamWrite != null)
            {
                try
                {
                    streamWrite.Close();
                }
                catch (Exception e)
                {
                }
            }
        }
    }
}
