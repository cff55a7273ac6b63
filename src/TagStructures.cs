using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

/// <summary>
/// Это библиотека для работы с тегами для любых устройств передачи по Всемирной паутине
/// описывает основу классов для S7 контроллера, минимальный набор
/// PM просят сейчас только S7 контроллер, поэтому мы пестуем внутренний набор функций.
/// Это 85 процентов рабочих функций уже написанно! В последствии это плагины которые непрерывно обновляются
/// </summary>
namespace NetCommunicationLibrary
{
    //Описываем тэг - это абстрактный тэг, обслуживающий устройство вся хардкодная работа должна быть описана в классе S7Communication
    //Это общая инфорация для всех библиотек
    public class TagParse
    {
        public RawTag Tag;
        public string Name;      //Имя пользователя, обслуживания
        public string Comment;   //Комментарий, как коммент в программе которая обслуживает контроллер, как в CodeSys 3.3 комментарии видны в exel таблицу для конфигурации, здесь они есть
        public string Help;      //Help - Подсказка должна быть обязательно - ведь человек понятия не имеет где вы
        public int Offset;       //Offset функционально описывает положение тэга в области памяти.
        public TagType Type;     //Тип тэга читать одну и ту же ячейку памяти можно по разному в зависимости от типа, по этому тип тэга должен быть описан
        public int TagTypeStringSize; //Это размер строки если тэг - строка
        public string order;    //Порядок байт
        public int bit;         //Бит для работы с флагами - хотя строку тоже можно свою сделать. Разберемся.
        //Информация о состоянии тэга
        public bool LL;       //Авария LL Очепь плохо 
        public bool L;        //Авария L Плохо
        public bool H;        //Авария H Хуже не будет
        public bool HH;       //Авария HH Хуже уже не может быть
        public bool D;
        /// <summary>
        /// Set on entering an alarm state for external handlers to consume; this class never clears
        /// them.
        /// </summary>
        public bool iLL, iL, iH, iHH, iD; //В эту переменную мы закидываем информацию для внешних обработчиков, аварии только в одном направлении
        /// <summary>
        /// Set on leaving an alarm state; consumers are expected to reset them.
        /// </summary>
        public bool oLL, oL, oH, oHH, oD; //Обработано внешними сервисами или цепочками

        public float LFacktor = 1;
        public float LOffset = 0;

        public PlcAlarmD AlarmD = null; //Дискретный триггер - 
        public PlcAlarmA AlarmA = null; //Аналоговый триггер

        public bool archParse = false; //поток парсинга будет сохранять данные для себя
        public int archId; //номер в массиве

        /// <summary>
        /// Returns the byte size used to step array elements in LoadTag; Bool and Byte count as 2,
        /// and an unknown type gives 0.
        /// </summary>
        public int GetSize()
        {
            int tagSize = 0;

            switch (Type)
            {
                case TagType.typeBool:
                case TagType.typeByte:
                case TagType.typeWord:
                case TagType.typeInt:
                    tagSize = 2;
                    break;
                case TagType.typeChar:
                    tagSize = 1;
                    break;
                case TagType.typeDword:
                case TagType.typeDint:
                case TagType.typeReal:
                    tagSize = 4;
                    break;

                case TagType.typeString: //Если мы строка
                    tagSize = TagTypeStringSize;
                    break;
                case TagType.typeDouble: 
                    tagSize = 8;
                    break;
            }

            return tagSize;
        }

        //Конструктор
        public TagParse(string Name, int Offset, TagType Type, string order)
        {
            this.Name = Name;
            this.Offset = Offset;
            this.Type = Type;
            this.order = order;
        }

        //Конструктор
        public TagParse(string Name, int Offset, TagType Type, int TagTypeStringSize, string order)
        {
            this.Name = Name;
            this.Offset = Offset;
            this.Type = Type;
            this.order = order;
            this.TagTypeStringSize = TagTypeStringSize;
        }

        private string PreviousValue = "";
        private TagState PreviousTagState = TagState.InitState;

        /// <summary>
        /// Накладываем проверку на достигнутый
        /// </summary>
        /// <param name="Value"></param>
        /// <param name="A"></param>
        private void checkaAlarm(string Value, PlcAlarmA A)
        {
            if (A == null)
                return;

            if (A.enLL)
            {
                if (Convert.ToSingle(Value) < A.LL)
                {
                    if (!LL)
                    {
                        LL = true; iLL = true;
                    }
                }
                else
                {
                    if (LL)
                    {
                        LL = false; oLL = true;
                    }
                }
            }

            if (A.enL)
            {
                if (Convert.ToSingle(Value) < A.L)
                {
                    if (!L)
                    {
                        L = true; iL = true;
                    }
                }
                else
                {
                    if (L)
                    {
                        L = false; oL = true;
                    }
                }
            }

            if (A.enH)
            {
                if (Convert.ToSingle(Value) >= A.H)
                {
                    if (!H)
                    {
                        H = true; iH = true;
                    }
                }
                else
                {
                    if (H)
                    {
                        H = false; oH = true;
                    }
                }
            }

            if (A.enHH)
            {
                if (Convert.ToSingle(Value) >= A.HH)
                {
                    if (!HH)
                    {
                        HH = true; iHH = true;
                    }
                }
                else
                {
                    if (HH)
                    {
                        HH = false; oHH = true;
                    }
                }
            }
  
        }

        //Для связи с адаптерами с необходимость обработки изменения параметров
        //добавляем обработку сигнала на изменения состояния

        //Сработали при изменении параметра параметра.
        public event EventHandler OnChanges;

        //Проверяем изменились ли параметры и вызываем событие
        public void CheckChanges(string Value, string ServerName, string TagName, TagState State)
        {
            //1.Не самая хорошая идея выдавать события автоматически при чтении
            if ((PreviousValue != Value) && (PreviousTagState == TagState.ReadOk || PreviousTagState == TagState.WriteOk))
            {
                //Если есть дискретная тревога то OnChanges не будет - каждое изменение вызывает новую тревогу
                if(AlarmD != null)
                {
                    if(AlarmD.Value == Value)
                    {
                        if (!D)
                        {
                            D = true; iD = true;
                        }
                    }
                    else
                    {
                        if (D)
                        {
                            D = false; oD = true;
                        }
                    }
                }

                //Если у нас аналоговая тревога
                checkaAlarm(Value, AlarmA);

                if (OnChanges != null)
                {
                    string[] temp = new string[5] { ServerName, TagName, Name, PreviousValue, Value };
                    // The sender is a string array: server, tag, parse name, old value, new value;
                    // EventArgs is null.
                    OnChanges(temp, null);
                }
            }
            
            PreviousValue = Value;
            PreviousTagState = State;
        }

        public bool HasHandlerOnChanges() //Проверяем создали ли ивенты или не создали
        {
            if (OnChanges == null && AlarmD == null && AlarmA == null)
                return false;
            else
                return true;
        }
    }

    public class RawTag //Класс для работы с областями памяти контроллера
    {
        public object Server;               //Ссылка на сервер в котором находится сырой тэг
        public List<TagParse> Parse = new List<TagParse>();        //Параметры порабинга данных тэга
        public string Name;                 //Общее имя для тэга - сервер не знает юзерских не сетевых вообще имен
        public string Comment;              //Комментарий - может и не понадобится серверу - а для конфигуратора нужено
        public string Help;                 //Подсказка для помощи - гдето должен быть выбор вывода 
        public string NameParseStruct;                 //Подсказка для помощи - гдето должен быть выбор вывода 
        public object Properties;           //Свойства тэга которые к конкретному драйверу 
        public int size;                    //Размер тэга для чтения
        public TagState lastReadState;      //Состояние чтения тэга
        public DateTime lastReadDateTime;   //Время чтения тега - Можно считать сколько в учете времени работает
        public bool lastError = true;        //Удаленное устройство получило корректный запрос и выдало ответ - ну а что ответило - забота наверху
        public bool needCyclicUpdate;       //Нужно циклически обновлять данные в этом тэге
        public byte[] ReadRawData;          //Прочитанные сырые данные
        public byte[] WriteRawData;         //Сырые данные под запись

        public bool archTag;                //Где-то может понадобиться хранение тэгов - например для ревизий - флаг можно будет выставить из клиента!

        public RawTag()
        {
            lastReadState = TagState.InitState;
        }
    }

    //Класс для работы с записью данных
    public class WriteTag
    {
        public RawTag Tag;  //Тэг в который нужно записать
        public string ParseName; //Имя парсинга
        public string NewValue;
        public int arrayId;
        public byte[] RawData;
    }

    //Область обеспечения взаимодействия с протоколом и пользователем S7 контроллера
    //Начинаем строить коммуникацию для S7 протокола - вкладываем в пользовательский класс
    public class S7Communication
    {
        public System.Net.IPAddress IpAddr;
        public int Rack;
        public int Slot;
        Snap7.S7Client Client = new Snap7.S7Client();

        public S7Communication(string IpAddr, int Rack, int Slot)
        {
            this.IpAddr = System.Net.IPAddress.Parse(IpAddr);
            this.Rack = Rack;
            this.Slot = Slot;
        }

        //Пробуем прочитать содержимое тэга
        public bool UploadTag(ref RawTag Tag)
        {
            bool result = true;
            Tag.lastError = false;

            // Tag is dereferenced on the line above, so a null Tag throws before this check is
            // reached.
            if (Tag == null)
            {
                result = false;
                return result;
            }
            try
            {
                // con stays 0 when already connected, so an existing connection is reused without
                // reconnecting.
                int con = 0;

                if (!Client.Connected())
                {
                    con = Client.ConnectTo(IpAddr.ToString(), Rack, Slot);
                }

                if (con == 0)
                {
                    int res;
                    // 65535 bytes is the upper bound for Tag.size; a larger size makes ReadArea or
                    // Array.Copy fail and the tag reports ConnectionLost.
                    byte[] buffer = new byte[65535];
                    res = Client.ReadArea(Snap7.S7Client.S7AreaDB, ((S7TagProperties)Tag.Properties).DataBlockNumber, ((S7TagProperties)Tag.Properties).Offset, Tag.size, Snap7.S7Client.S7WLByte, buffer);
                    if (res == 0)
                    {
                        Tag.lastReadDateTime = DateTime.Now;
                        Tag.lastReadState = TagState.ReadOk;

                        Tag.ReadRawData = new byte[Tag.size];
                        Array.Copy(buffer, Tag.ReadRawData, Tag.size);
                    }
                    else
                    {
                        Tag.lastReadDateTime = DateTime.Now;
                        Tag.lastReadState = TagState.ReadError;
                        result = false;
                    }
                }
                else
                {
                    Tag.lastReadDateTime = DateTime.Now;
                    Tag.lastReadState = TagState.ConnectionError;
                    result = false;
                }
            }
            catch (Exception e)
            {
                Tag.lastReadDateTime = DateTime.Now;
                Tag.lastReadState = TagState.ConnectionLost;
                result = false;
            }

            // Any failure disconnects the client, so the next call reconnects from scratch.
            Tag.lastError = !result;

            if (!result)
            {
                try
                {
                    Client.Disconnect();
                }
                catch (Exception)
                { }
            }

            return result;
        }

        //Пробуем записать содержимое тэга
        public bool LoadTag(ref WriteTag Tag)
        {
            bool result = true; 

            if (Tag == null)
            {
                result = false;
                return result;
            }

            Tag.Tag.lastError = false;

            try
            {
                int con = 0;

                if (!Client.Connected())
                {
                    con = Client.ConnectTo(IpAddr.ToString(), Rack, Slot);
                }

                if (con == 0)
                {
                    int res;
                    byte[] buffer = new byte[65535];
                    string name = Tag.ParseName;
                    // If ParseName has no match, parse is null and the resulting exception is
                    // recorded as ConnectionLost.
                    TagParse parse = Tag.Tag.Parse.Find(x => x.Name == name);
                    //Указываем что и куда копировать
                    Array.Copy(Tag.RawData, 0, buffer, 0, parse.GetSize());

                    //Пишем в данные в хардваре - сразу асинхронно без задержки нельзя - что бы не получилась гонка потоков с цикличным чтением
                    res = Client.WriteArea(Snap7.S7Client.S7AreaDB, ((S7TagProperties)Tag.Tag.Properties).DataBlockNumber, ((S7TagProperties)Tag.Tag.Properties).Offset+ parse.Offset + Tag.arrayId * parse.GetSize(), parse.GetSize(), Snap7.S7Client.S7WLByte, buffer);
                    if (res == 0)
                    {
                        Tag.Tag.lastReadDateTime = DateTime.Now;
                        Tag.Tag.lastReadState = TagState.WriteOk;
                    }
                    else
                    {
                        Tag.Tag.lastReadDateTime = DateTime.Now;
                        Tag.Tag.lastReadState = TagState.WriteError;
                        result = false;
                    }
                }
                else
                {
                    Tag.Tag.lastReadDateTime = DateTime.Now;
                    Tag.Tag.lastReadState = TagState.ConnectionError;
                    result = false;
                }
            }
            catch (Exception e)
            {
                Tag.Tag.lastReadDateTime = DateTime.Now;
                Tag.Tag.lastReadState = TagState.ConnectionLost;
                result = false;
            }

            Tag.Tag.lastError = !result;

            if (!result)
            {
                try
                {
                    Client.Disconnect();
                }
                catch (Exception)
                { }
            }

            return result;
        }
    }

    //--------------- S7 Server----------------------

    //Сервер наследован абстрактным от родительского класса, что бы реализовать со всеми подробностями
    //взаимодействие с ПЛК програмно - клиент только указывает нам на наши объекты ПО
    public class S7Server : CommunicationServer
    {
        public S7Communication S7Comm;
        public short PLC_ID; //ID конкретного ПО
        public bool Main; //Что бы не возникало импровизаций - объявляем пользователей - тогда только команды от главного сервера

        //Определяем состояние соединения - влияет на тока верхнюю граничную задачу - для оболочки - можно ввести уровни
        public bool ConnectionError; //Ошибка соединения
        public TagState ConnectionState; //Примерное состояние линии
        public DateTime lastConnectionDateTime; //Ошибка подключения - последнее 
        public RawTag lastTag;
        public bool ExchangeError; //Состояние подключение - произведено сравнение и ошибка в обмене уверено констатируется

        /// <summary>
        /// Counts consecutive failed exchanges; it is capped at 3, and ExchangeError is raised only
        /// when the count would pass 3, so a fourth consecutive failure is needed.
        /// </summary>
        public int ConnectionErrorCount = 0; //Небольшой таймер для проверки обмена данными, если в течении 3 опросов нет нормального чтения - машина формирует связь нарушена

        bool PreviousConnectionError = false;
        TagState PreviousConnectionState = TagState.InitState;

        /// <summary>
        /// Starts true so the first successful exchange raises ConnectionStateOnChanged once.
        /// </summary>
        bool PreviousExchangeError = true; //Поднимаем не активным - контроллер не на связи!

        public S7Server( string Name, string IpAddr, int Rack, int Slot)
        {
            this.Name = Name;
            S7Comm = new S7Communication(IpAddr, Rack, Slot);
        }

        //Вызывает Событие об изменениях подключения к контроллеру !!!
        public event EventHandler ConnectionStateOnChanged;

        private void UpdateConnectionState(RawTag Tag)
        {
            ConnectionError = Tag.lastError;
            ConnectionState = Tag.lastReadState;
            lastConnectionDateTime = Tag.lastReadDateTime;
            lastTag = Tag;

            //Производим группировку оборванной цепочки 
            if (ConnectionError || (!(ConnectionState == TagState.ReadOk || ConnectionState == TagState.WriteOk)))
            {
                ConnectionErrorCount++;
            }
            else
            {
                ConnectionErrorCount = 0;
            }

            if (ConnectionErrorCount > 3)
            {
                ConnectionErrorCount = 3;
                ExchangeError = true;
            }
            else
            {
                ExchangeError = false;
            }

            //Записываем изменения в состоянии обмена Ipi IO
            if (ExchangeError != PreviousExchangeError)
            {
                if (ConnectionStateOnChanged != null)
                {
                    EventArgs args = new EventArgs();
                    ConnectionStateOnChanged(this, args);
                }
            }

            PreviousConnectionError = ConnectionError;
            PreviousConnectionState = ConnectionState;
            PreviousExchangeError = ExchangeError;
        }

        public override void UploadTag(ref RawTag Tag)
        {
            //Пробуем обработать запись параметра
            S7Comm.UploadTag(ref Tag);
            UpdateConnectionState(Tag);
        }

        public override void LoadTag(ref WriteTag Tag)
        {
            if (Tag.Tag == null) return; 

            try
            {
                S7Comm.LoadTag(ref Tag);
                UpdateConnectionState(Tag.Tag);
            }
            catch (Exception)
            { }
        }

        //Добавляем обрабатываемый тег. Парсинг относится к тегам не к запросам
        public void AddRawTag(string Name, string NameParseStruct, int dbnum, int offset, int size, bool needcyclic)
        {
            // Re-adding an existing name updates it in place and replaces its read and write
            // buffers with zeroed ones; its parses are kept.
            RawTag tag = CyclicTag.Find(x => x.Name == Name);
            bool newTag = false;

            if (tag == null)
            {
                tag = new RawTag();
                newTag = true;
            }

            S7TagProperties Properties = new S7TagProperties();

            tag.Name = Name;
            tag.NameParseStruct = NameParseStruct;
            Properties.DataBlockNumber = dbnum;
            Properties.Offset = offset;
            Properties.size = size;
            tag.size = size;
            tag.Properties = Properties;
            tag.ReadRawData = new byte[size];
            tag.WriteRawData = new byte[size];
            tag.needCyclicUpdate = needcyclic;

            if (newTag) CyclicTag.Add(tag);
        }

        //Добавляем обрабатываемый парс.
        public void AddParse(string NameTag, string NameParse, int offset, TagType type, int TagTypeStringSize, string order)
        {
            RawTag tag = CyclicTag.Find(x => x.Name == NameTag);

            if (tag == null) return;

            TagParse Parse = tag.Parse.Find(x => x.Name == NameParse);

            if (Parse == null)
            {
                Parse = new TagParse(NameParse, offset, type, TagTypeStringSize, order);
                tag.Parse.Add(Parse);
            }
            else
            {
                Parse.Name = NameParse;
                Parse.Offset = offset;
                Parse.Type = type;
                Parse.TagTypeStringSize = TagTypeStringSize;
                Parse.order = order;
            }
        }

        //Добавляем парсинг данных, что бы из сырого тега извлечь кусочек этого тэга в структурированном виде
        public void AddStructParse(string NameParseStruct, string NameParse, int offset, TagType type, int TagTypeStringSize, string order)
        {
            foreach (RawTag tag in CyclicTag)
            {
                if (tag != null)
                {
                    if (tag.NameParseStruct == NameParseStruct)
                    {
                        TagParse Parse = tag.Parse.Find(x => x.Name == NameParse);

                        if (Parse == null)
                        {
                            Parse = new TagParse(NameParse, offset, type, TagTypeStringSize, order);
                            tag.Parse.Add(Parse);
                        }
                        else
                        {
                            Parse.Name = NameParse;
                            Parse.Offset = offset;
                            Parse.Type = type;
                            Parse.TagTypeStringSize = TagTypeStringSize;
                            Parse.order = order;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// One line per parse, fields separated by "!": tag name, size, DB number, offset, size,
        /// then parse name, offset, type, string size, order. A tag with no parses is not saved.
        /// </summary>
        public void SaveCyclicTag(string FileName)
        {
            if (FileName != "")
            {
                // Create a file to write to.
                using (StreamWriter sw = File.CreateText(FileName))
                {
                    string text;
                    string text_second = "";
                    {
                        for (int i = 0; i < CyclicTag.Count; i++)
                        {
                            text = CyclicTag[i].Name + "!" + CyclicTag[i].size.ToString() + "!" + ((S7TagProperties)CyclicTag[i].Properties).DataBlockNumber.ToString() + "!" + ((S7TagProperties)CyclicTag[i].Properties).Offset.ToString() + "!"
                                + ((S7TagProperties)CyclicTag[i].Properties).size.ToString()+ "!";

                            for (int j = 0; j < CyclicTag[i].Parse.Count; j++)
                            {
                                text_second = CyclicTag[i].Parse[j].Name + "!" + CyclicTag[i].Parse[j].Offset.ToString() + "!" + CyclicTag[i].Parse[j].Type.ToString() + "!" + CyclicTag[i].Parse[j].TagTypeStringSize.ToString() + "!" + CyclicTag[i].Parse[j].order + "!";

                                try
                                {
                                    sw.WriteLine(text + text_second);
                                }
                                catch (Exception)
                                { }
                            }
                        }
                    }
                    sw.Close();
                }
            }
        }

        public void LoadCyclicTag(string FileName)
        {
            if (File.Exists(FileName))
            {
                // Open the file to read from.
                using (StreamReader sr = File.OpenText(FileName))
                {
                    string s = "";
                    while ((s = sr.ReadLine()) != null)
                    {
                        //Определяем количество параметров - Parse обязательно должен присутствовать
                        string[] param = s.Split('!');

                        try
                        {
                            // The saved format yields 11 fields because of the trailing "!", so at
                            // least 10 are required; malformed numbers are silently skipped.
                            if (param.Count() >= 10)
                            {
                                // Field order is name, size, DB, offset; note size is field 1 and
                                // is passed last. Loaded tags are always cyclic with no parse
                                // struct.
                                AddRawTag(param[0], "", Convert.ToInt32(param[2]), Convert.ToInt32(param[3]), Convert.ToInt32(param[1]), true);
                                AddParse(param[0], param[5], Convert.ToInt32(param[6]), GetParseType(param[7]), Convert.ToInt32(param[8]), param[9]);
                            }
                            else
                            { }//Не конфигурируем - нет синтаксического анализа

                        }
                        catch (Exception)
                        { }
                    }
                }
            }
        }
    }
}
