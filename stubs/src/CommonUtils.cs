/*
 * Stand-in for the Fennotor.Common.Utils library (outside code): the log, the object and
 * collection extensions, and a table lock. Only the members that the imports call.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Globalization;

namespace Fennotor.Common.Utils
{
    public static class StringExtensions
    {
        /// <summary>The first length characters, or the whole text when it is shorter.</summary>
        public static string Left(this string text, int length)
        {
            return text == null || text.Length <= length ? text : text.Substring(0, length);
        }
    }

    public static class DictionaryExtensions
    {
        /// <summary>Copies every entry of source into target, replacing entries with the same key.</summary>
        public static void MergeFrom<TKey, TValue>(this IDictionary<TKey, TValue> target, IDictionary<TKey, TValue> source)
        {
            if (source == null)
                return;
            foreach (var entry in source)
                target[entry.Key] = entry.Value;
        }
    }
}

namespace Fennotor.Common.Utils.ObjectExtensions
{
    public static class ObjectExtensions
    {
        public static bool IsNull(this object value)
        {
            return value == null || value is DBNull;
        }

        /// <summary>
        /// Converts to T (invariant culture); null gives default, empty text gives null for a
        /// nullable T. Bad text throws FormatException.
        /// </summary>
        public static T To<T>(this object value)
        {
            object result = value.To(typeof(T));
            return result == null ? default(T) : (T)result;
        }

        /// <summary>As To&lt;T&gt; for a type known when it runs; null where To&lt;T&gt; gives default.</summary>
        public static object To(this object value, Type type)
        {
            Type underlying = Nullable.GetUnderlyingType(type);
            if (value.IsNull() || (underlying != null && value as string == ""))
                return null;
            return Convert.ChangeType(value, underlying ?? type, CultureInfo.InvariantCulture);
        }

        /// <summary>As To, but default instead of an exception.</summary>
        public static T TryTo<T>(this object value)
        {
            try
            {
                return value.To<T>();
            }
            catch (Exception ex) when (ex is FormatException || ex is InvalidCastException || ex is OverflowException)
            {
                return default(T);
            }
        }
    }
}

namespace Fennotor.Common.Utils.Logs
{
    public enum LogEntryType { Information, Warning, Error }

    public class LogEntry
    {
        public LogEntryType Type { get; set; }
        public string Message { get; set; }
        public Exception Exception { get; set; }
    }

    public class Logger
    {
        public List<LogEntry> Entries { get; } = new List<LogEntry>();

        public void Add(LogEntryType type, string message, Exception exception = null)
        {
            Entries.Add(new LogEntry { Type = type, Message = message, Exception = exception });
        }
    }
}

namespace Fennotor.Common.Utils.Data
{
    /// <summary>
    /// Locks every row of the table, so no one else can read it for update or insert into it,
    /// inside the caller's transaction; the lock ends with that transaction.
    /// </summary>
    public class TableLock : IDisposable
    {
        public TableLock(DbContext context, string table)
        {
            context.Database.ExecuteSqlCommand(TransactionalBehavior.DoNotEnsureTransaction, "SELECT COUNT(*) FROM " + table + " FOR UPDATE");
        }

        public void Dispose()
        {
        }
    }
}
