/*
 * Collects log messages into one text kept in memory. Each level method wraps its text in a LogJob
 * and passes it to Write, which filters by level, prints to the console, appends, trims to the
 * newest MaxNumberOfLines lines and raises PropertyChanged for LogText. Write and the LogText
 * setter share one lock.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace mibelia.LogBase
{
    /// <summary>
    /// Writes every call, as a LogJob, in call order to LogText and to standard output. A message
    /// passes when its level is at most LogLevel by ordinal, so None passes nothing.
    /// </summary>
    public class Logger : ILogger
    {
        private readonly object _locker = new object();
        private string _logText = string.Empty;
        private TLogLevel _logLevel = TLogLevel.Debug;

        public event PropertyChangedEventHandler PropertyChanged;

        public int MaxNumberOfLines { get; set; } = 10000;

        public string LogText
        {
            get { return _logText; }
            set
            {
                lock (_locker)
                {
                    _logText = value;
                }
                OnPropertyChanged("LogText");
            }
        }

        public TLogLevel LogLevel
        {
            get { return _logLevel; }
            set
            {
                _logLevel = value;
                OnPropertyChanged("LogLevel");
            }
        }

        public string LogLevelAsString
        {
            get { return _logLevel.ToString(); }
        }

        public void Info(string Message)
        {
            Write(new LogJob(TLogLevel.Info, Message));
        }

        public void Info(string header, List<string> list)
        {
            // Example: header "Ports: " and the list [COM1, COM2] are logged as "Ports: COM1,
            // COM2" followed by a new line.
            Write(new LogJob(TLogLevel.Info, header + string.Join(", ", list) + "\n"));
        }

        public void Warning(string Message)
        {
            Write(new LogJob(TLogLevel.Warning, Message));
        }

        public void Error(string Message)
        {
            Write(new LogJob(TLogLevel.Error, Message));
        }

        public void Error(string Message, string ExceptionText)
        {
            Write(new LogJob(TLogLevel.Error, Message, ExceptionText));
        }

        public void Debug(string Message)
        {
            Write(new LogJob(TLogLevel.Debug, Message));
        }

        private void Write(LogJob job)
        {
            if (job.Ltype > _logLevel)
                return;

            // The exception text follows the message with no separator, so a message that should
            // stand apart from it must end in its own space or new line.
            string text = job.Message + job.ExceptionMessage;
            lock (_locker)
            {
                Console.Write(text);
                // Example with MaxNumberOfLines 3: old text "a\nb\nc\n" plus "d\n" splits into a,
                // b, c, d and an empty piece. Keep is 4, so a is dropped and the text becomes
                // "b\nc\nd\n".
                string[] lines = (_logText + text).Split('\n');
                // A text ending in a new line leaves an empty last piece, which is no line.
                int keep = MaxNumberOfLines + (lines[lines.Length - 1].Length == 0 ? 1 : 0);
                if (lines.Length > keep)
                    lines = lines.Skip(lines.Length - keep).ToArray();
                _logText = string.Join("\n", lines);
            }
            // Raised after the lock is released, so listeners that read LogText run outside the
            // lock.
            OnPropertyChanged("LogText");
        }

        private void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
