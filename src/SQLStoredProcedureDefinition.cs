using System.Data.SqlTypes;

namespace NetCommunicationLibrary
{
    public struct SQLStoredProcedureDefinition
    {
        /// <summary>
        /// Holds the procedure text beside its name, which identifies it when run.
        /// </summary>
        public string FunctionDefinition;
        public string FunctionName;
    }
}
