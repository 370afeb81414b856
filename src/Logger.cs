using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace Google.Play.Games.Logging
{
    /// <summary>
    /// Writes one line per message to every registered writer: time, level, the name of the
    /// logging type and the messages.
    /// </summary>
    public class Logger
    {
        private static readonly List<ILogWriter> _writers = new List<ILogWriter>();
        private static readonly Dictionary<string, Func<object, string>> _formatHandlers =
            new Dictionary<string, Func<object, string>>();

        private readonly string _name;

        private Logger(string name)
        {
            _name = name;
        }

        /// <summary>
        /// Creates a logger named after the type whose static field initializer calls this.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Logger ForEnclosingType()
        {
            return new Logger(new StackFrame(1).GetMethod().DeclaringType.Name);
        }

        /// <summary>
        /// Registers the format "full", which writes an exception with its stack and inner
        /// exceptions.
        /// </summary>
        public static void AddStandardGlobalFormatHandlers()
        {
            lock (_writers)
            {
                _formatHandlers["full"] = value => value.ToString();
            }
        }

        public static void AddWriter(ILogWriter writer)
        {
            lock (_writers)
            {
                _writers.Add(writer);
            }
        }

        public static void Flush()
        {
            lock (_writers)
            {
                _writers.ForEach(writer => writer.Flush());
            }
        }

        public void Debug(params FormattableString[] messages) => Write("DEBUG", messages);

        public void Info(params FormattableString[] messages) => Write("INFO", messages);

        public void Warn(params FormattableString[] messages) => Write("WARN", messages);

        public void Error(params FormattableString[] messages) => Write("ERROR", messages);

        private void Write(string level, FormattableString[] messages)
        {
            lock (_writers)
            {
                var text = string.Join(" ", Array.ConvertAll(messages, m => m.ToString(Formatter.Instance)));
                var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {level} {_name}: {text}";
                _writers.ForEach(writer => writer.Write(line));
            }
        }

        /// <summary>
        /// Applies the registered format handlers to the values of a message.
        /// </summary>
        private class Formatter : IFormatProvider, ICustomFormatter
        {
            public static readonly Formatter Instance = new Formatter();

            public object GetFormat(Type formatType) => formatType == typeof(ICustomFormatter) ? this : null;

            public string Format(string format, object arg, IFormatProvider formatProvider)
            {
                if (arg != null && format != null && _formatHandlers.TryGetValue(format, out var handler))
                {
                    return handler(arg);
                }
                return arg is IFormattable formattable ? formattable.ToString(format, null) : arg?.ToString();
            }
        }
    }
}
