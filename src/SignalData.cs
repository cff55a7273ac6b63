using System.Collections.Generic;

namespace NetCommunicationLibrary
{
    //Сигнал
    public class SignalRec
    {
        public string Name; //Имя пользователя
        public string NameState; //Тег состояния
        public string NameCfg; //Тег конфигурации
    }

    //Сигнальный список
    /// <summary>
    /// Groups state and configuration tag names for one server.
    /// </summary>
    public class SignalList
    {
        public string Name; //ИМЯ списка
        public string ServerName; //Где находится сигнал
        public List<SignalRec> SignalRecord; //Прием сигнала от PLC

    }
}
