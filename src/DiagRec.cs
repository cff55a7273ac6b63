namespace NetCommunicationLibrary
{
    //Запись диагностического буфера
    /// <summary>
    /// Identifies a controller and a data block for a diagnostic buffer entry.
    /// </summary>
    public class DiagRec
    {
        public string PlcName;
        public int DataBlockNumber;
    }
}
