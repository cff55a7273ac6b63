using System.Collections.Generic;

/// <summary>
/// Библиотека загружает и проверяет значения из указанных в файле параметров.
/// </summary>
namespace NetCommunicationLibrary
{
    /// <summary>
    /// Параметры обрабатываемой переменной
    /// </summary>
    public class ParamsDefinition
    {
        public string Name; //Имя входного параметра в файле
        public string PlcName; //Имя PLC из которого берем значение
        public string Tag; //Тэг из которого берем значение
        public string Parse; //Имя сгенерированного парсинга
    }

    /// <summary>
    /// Заводим переменную для работы с передачей значений SQL
    /// </summary>
    public class EventTrigger
    {
        public string Name;
        /// <summary>
        /// TriggerSource is not read by either TriggerRun overload; queued triggers run whatever
        /// their trigger source.
        /// </summary>
        public ParamsDefinition TriggerSource;
        /// <summary>
        /// Each input name becomes an "@"-prefixed stored procedure parameter; a null list calls
        /// the procedure with no parameters.
        /// </summary>
        public List<ParamsDefinition> input; //входные параметры
        /// <summary>
        /// Output entries are matched to result columns by Name; columns with no matching entry are
        /// skipped.
        /// </summary>
        public List<ParamsDefinition> output; //выходные параметры
        public string Supervisor; //Имя PLC -> Контроллер генерирует
        /// <summary>
        /// TriggerRun uses this as the key into DBConnections; when null, no query is made and the
        /// trigger still returns done.
        /// </summary>
        public string DataBase; //Тэг записи результата для PLC Supervisor
        public string StoredProcedure; //Процедура
    }

    /// <summary>
    /// Заводим переменную для работы с печатью
    /// </summary>
    public class EventPrintTrigger
    {
        public string Name; //Имя тригера
        /// <summary>
        /// TriggerSource is not read by the print TriggerRun overload.
        /// </summary>
        public ParamsDefinition TriggerSource; //Описывает обработку данных для событийных семафоров
        public List<ParamsDefinition> input; //Входные параметры
        public string Printer; //Имя принтера
        public string Supervisor; //Имя PLC -> Контроллер генерирует
        public string DataBase; //Тэг записи результата для PLC Supervisor
        public string StoredProcedure; //Процедура, которая возвращает параметры этикетки
        /// <summary>
        /// Passed to the pattern file lookup with the filled BindingList; if no pattern is found,
        /// DefaultFile is printed instead.
        /// </summary>
        public string FieldFile;
        public string DefaultFile;
        /// <summary>
        /// ReturnValue in these records is overwritten by each result row, so after a multi-row
        /// result only the last row's values reach the printer.
        /// </summary>
        public List<BindingRecord> BindingList; //параметры подключения из БД

    }
}
