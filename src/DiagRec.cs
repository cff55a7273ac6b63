namespace NetCommunicationLibrary
{
    //Запись диагностического буфера
    public class DiagRec
    {
        /// <summary>
        /// Identifies a controller and a data block for a diagnostic buffer entry.
        /// </summary>
        public string PlcName;
        public int DataBlockNumber;
    }
}
