using System.Data.SqlTypes;

namespace NetCommunicationLibrary
{
    public struct SQLStoredProcedureDefinition
    {
        /// <summary>
        /// Says what the procedure is for (a template entry such as save or load); FunctionName is
        /// the stored procedure that does it for one structure.
        /// </summary>
        public string FunctionDefinition;
        public string FunctionName;
    }
}
