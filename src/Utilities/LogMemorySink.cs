/*
 * Serilog sink that renders each event to a text line and keeps every line in an observable
 * collection. A viewer can replay the collection and then follow new lines through
 * CollectionChanged. Add and Clear both lock on the collection, the same object a reader locks on.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using Serilog.Core;
using Serilog.Events;
using Serilog.Formatting;
using Serilog.Formatting.Display;

namespace QuickImage.Utilities
{
    public class LogMemorySink : ILogEventSink
    {
        readonly ITextFormatter _textFormatter = new MessageTemplateTextFormatter(OutputTemplate);
        /// <summary>
        /// Produces lines like a timestamp with milliseconds and UTC offset, a three-letter
        /// uppercase level such as INF, and the message with strings unquoted. A newline and any
        /// exception text follow.
        /// </summary>
        private const string OutputTemplate = "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:l}{NewLine}{Exception}";

        public void Emit(LogEvent logEvent)
        {
            if (logEvent == null)
            {
                throw new ArgumentNullException(nameof(logEvent));
            }

            using var renderSpace = new StringWriter();
            _textFormatter.Format(logEvent, renderSpace);
            // CollectionChanged fires synchronously on the logging thread, inside the lock that
            // keeps two logging threads from changing the collection at once.
            lock (Events)
            {
                Events.Add(renderSpace.ToString());
            }
        }

        public ObservableCollection<string> Events { get; } = new ObservableCollection<string>();

        public void Clear()
        {
            lock (Events)
            {
                Events.Clear();
            }
        }
    }
}
