/*
 * Holds one log entry's level, message and optional exception text.
 */
namespace mibelia.LogBase
{
    class LogJob
    {
        internal TLogLevel Ltype { get; set; }
        internal string Message { get; set; }
        internal string ExceptionMessage { get; set; }
        /// <summary>
        /// The default is an Info entry with an empty message, and ExceptionMessage stays null
        /// here. Only the three-argument constructor sets ExceptionMessage.
        /// </summary>
        internal LogJob() { Ltype = TLogLevel.Info; Message = ""; }
        internal LogJob(TLogLevel logLevel, string logMsg) { Ltype = logLevel; Message = logMsg; }
        internal LogJob(TLogLevel logLevel, string logMsg, string exceptionMessage) { Ltype = logLevel; Message = logMsg; ExceptionMessage = exceptionMessage; }


    }
}
