/*
 * Declares a logging contract with one write method per level, a text buffer, a line cap and a
 * level filter, and it inherits property-change notification through INotifyPropertyChanged.
 */
using System.Collections.Generic;
using System.ComponentModel;
namespace mibelia.LogBase
{
    /// <summary>
    /// The declared order gives None 0, Info 1, Warning 2, Error 3 and Debug 4, so Debug has the
    /// highest value.
    /// </summary>
    public enum TLogLevel { None, Info, Warning, Error, Debug }
    public interface ILogger : INotifyPropertyChanged
    {
        int MaxNumberOfLines { get; set; }
        string LogText { get; set; }
        TLogLevel LogLevel { get; set; }
        string LogLevelAsString { get; }
        void Info(string Message);
        void Info(string header, List<string> list);
        void Warning(string Message);
        void Error(string Message);
        void Error(string Message, string ExceptionText);
        void Debug(string Message);
    }
}
