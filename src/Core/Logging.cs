using System;
using System.Collections.Generic;
using System.IO;

namespace Zensaro.Core.Common
{
    public enum Category
    {
        Info,
        Error
    }

    public enum Severity
    {
        Warning,
        Error
    }

    /// <summary>
    /// Writes log entries.
    /// </summary>
    public interface ILogger
    {
        void Write(string message, Category category, Severity severity);
    }

    /// <summary>
    /// Keys and formats shared by the framework's logging.
    /// </summary>
    public static class AffxResource
    {
        public const string TextLoggerKey = "TextLogger";

        /// <summary>
        /// {0}: method, {1}: message, {2}: source, {3}: stack trace.
        /// </summary>
        public const string LogFormat = "{0}: {1} Source: {2} Stack trace: {3}";
    }

    /// <summary>
    /// Hands out the framework's shared services by key.
    /// </summary>
    public static class DIContainer
    {
        private static readonly Dictionary<string, object> s_services = new Dictionary<string, object>
        {
            { AffxResource.TextLoggerKey, new TextLogger(Path.Combine(Path.GetTempPath(), "Zensaro.WorkflowFramework.log")) }
        };

        public static T Resolve<T>(string key)
        {
            return (T)s_services[key];
        }
    }

    /// <summary>
    /// Appends each entry, with its time, category and severity, as one line of a text file.
    /// </summary>
    public class TextLogger : ILogger
    {
        private readonly string m_filePath;
        private readonly object m_lock = new object();

        public TextLogger(string filePath)
        {
            m_filePath = filePath;
        }

        public void Write(string message, Category category, Severity severity)
        {
            string line = string.Format("{0:o}\t{1}\t{2}\t{3}", DateTime.Now, category, severity, message.Replace("\r", string.Empty).Replace("\n", " "));
            lock (m_lock)
            {
                File.AppendAllText(m_filePath, line + Environment.NewLine);
            }
        }
    }
}
