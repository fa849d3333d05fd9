/*
 * Appends timestamped WARNING and ERROR entries to a daily text file for each equipment. Each
 * LogError overload builds a multi-line message from one of three sources: a SendResult with its
 * raw ACK, an exception with specimen and adapter details, or an exception with an optional error
 * code, UUID, server and analyzer context. The overload then hands the message to WriteLog, which
 * adds the timestamp and level and appends the entry under a lock. HL7 bytes are decoded and their
 * control characters replaced with visible markers, so each message stays on one readable line.
 * Only ERROR writes trigger the once-a-day retention cleanup, and every failure goes to the debug
 * trace instead of being thrown.
 */
using System;
using System.IO;
using System.Text;
using PelneNex.MindrayBS240.Core.Data;
using PelneNex.MindrayBS240.Core.Models;

namespace PelneNex.MindrayBS240.Core.Logging
{
    public class ErrorLogger
    {
        private readonly string _logDirectory;
        private readonly int _retentionDays;
        private readonly string _equipmentId;
        private readonly object _lockObject = new object();
        /// <summary>
        /// Holds the full timestamp of the last completed cleanup, but only its date is compared.
        /// MinValue makes the first ERROR write scan.
        /// </summary>
        private DateTime _lastCleanupDate = DateTime.MinValue;

        public ErrorLogger(string equipmentId, string logDirectory = "logs", int retentionDays = 90)
        {
            // Only null is replaced; an empty or blank id is used as-is in the file name.
            _equipmentId = equipmentId ?? "UNKNOWN";
            _logDirectory = logDirectory;
            _retentionDays = retentionDays;
            if (!Directory.Exists(_logDirectory))
            {
                Directory.CreateDirectory(_logDirectory);
            }
        }

        /// <summary>
        /// Logs a warning message to file
        /// </summary>
        public void LogWarning(string message)
        {
            // Warnings never trigger cleanup, because WriteLog runs it only for the ERROR level.
            WriteLog("WARNING", message);
        }

        /// <summary>
        /// Logs an error message to file
        /// </summary>
        public void LogError(string message)
        {
            WriteLog("ERROR", message);
        }

        /// <summary>
        /// Logs an error with full context: Specimen ID, Adapter, SendResult, raw ACK, and original HL7
        /// </summary>
        public void LogError(string message, SendResult sendResult, string specimenId, string adapterHost, int adapterPort, byte[] hl7Message = null)
        {
            // The layout depends on whether an ACK came back. With a RawAck, the ACK message, the
            // optional control id and the formatted raw ACK are written. Without one, the result's
            // message is labeled as an error and the ACK is marked as not received. A null
            // sendResult skips both, leaving only specimen, adapter and HL7.
            StringBuilder logBuilder = new StringBuilder();
            logBuilder.AppendLine(message);
            logBuilder.AppendLine($"Specimen ID: {specimenId ?? "N/A"}");
            // The port is printed even when it is zero, so a null host with port 0 gives Adapter:
            // N/A:0.
            logBuilder.AppendLine($"Adapter: {adapterHost ?? "N/A"}:{adapterPort}");

            if (sendResult != null)
            {
                logBuilder.AppendLine($"Status: {sendResult.Status}");

                if (!string.IsNullOrEmpty(sendResult.RawAck))
                {
                    logBuilder.AppendLine($"ACK Message: {sendResult.Message ?? "N/A"}");
                    if (!string.IsNullOrEmpty(sendResult.AckControlId))
                    {
                        logBuilder.AppendLine($"ACK Control ID: {sendResult.AckControlId}");
                    }
                    logBuilder.AppendLine();
                    logBuilder.AppendLine("Raw ACK Response:");
                    logBuilder.AppendLine(FormatHl7Message(sendResult.RawAck));
                }
                else
                {
                    logBuilder.AppendLine($"Error Message: {sendResult.Message ?? "N/A"}");
                    logBuilder.AppendLine("Raw ACK Response: Not received (connection error or timeout)");
                }
            }

            if (hl7Message != null && hl7Message.Length > 0)
            {
                logBuilder.AppendLine();
                logBuilder.AppendLine("Sent HL7 Message:");
                logBuilder.AppendLine(FormatHl7Message(hl7Message));
            }

            WriteLog("ERROR", logBuilder.ToString());
        }

        /// <summary>
        /// Logs an error with exception details (no SendResult).
        /// </summary>
        public void LogError(string message, Exception ex, string specimenId, string adapterHost, int adapterPort, byte[] hl7Message = null)
        {
            // A call such as LogError(msg, ex, id, host, 5) binds here because the int 5 matches
            // exactly. LogError(msg, ex), LogError(msg, ex, code), and any call that names
            // errorCode or uuid bind to the context overload below, which produces a different
            // layout.
            StringBuilder logBuilder = new StringBuilder();
            logBuilder.AppendLine(message);
            logBuilder.AppendLine($"Specimen ID: {specimenId ?? "N/A"}");
            logBuilder.AppendLine($"Adapter: {adapterHost ?? "N/A"}:{adapterPort}");

            if (ex != null)
            {
                logBuilder.AppendLine($"Exception Type: {ex.GetType().Name}");
                logBuilder.AppendLine($"Exception Message: {ex.Message}");
                if (ex.InnerException != null)
                {
                    // Only the first level of inner exception is recorded; deeper chains and stack
                    // traces are not written.
                    logBuilder.AppendLine($"Inner Exception: {ex.InnerException.GetType().Name} - {ex.InnerException.Message}");
                }
            }

            if (hl7Message != null && hl7Message.Length > 0)
            {
                logBuilder.AppendLine();
                logBuilder.AppendLine("Sent HL7 Message:");
                logBuilder.AppendLine(FormatHl7Message(hl7Message));
            }

            WriteLog("ERROR", logBuilder.ToString());
        }

        /// <summary>
        /// Logs an error with exception and context including server and analyzer info
        /// </summary>
        public void LogError(string message, Exception ex, string errorCode = null, string uuid = null, long? uritId = null, 
            string serverHost = null, int? serverPort = null, string analyzerHost = null, int? analyzerPort = null, byte[] hl7Message = null)
        {
            StringBuilder logBuilder = new StringBuilder();
            
            // Add error code as first line if available (prefer from DatabaseException, otherwise use provided)
            if (ex is DatabaseException dbEx)
            {
                // A DatabaseException overrides any errorCode argument, and the message argument
                // is then not written at all.
                errorCode = dbEx.ErrorCode; // Use error code from exception
                // Use extended message that includes error code and message
                logBuilder.AppendLine($"[{errorCode}] {dbEx.GetExtendedMessage()}");
            }
            else if (!string.IsNullOrEmpty(errorCode))
            {
                // For example, code E1 with the message Save failed gives the first line [E1] Save
                // failed.
                logBuilder.AppendLine($"[{errorCode}] {message}");
            }
            else
            {
                logBuilder.AppendLine(message);
            }
            
            // Exception details
            if (ex != null)
            {
                logBuilder.AppendLine($"Exception Type: {ex.GetType().Name}");
                logBuilder.AppendLine($"Exception Message: {ex.Message}");
                
                // Always include inner exception if available
                if (ex.InnerException != null)
                {
                    logBuilder.AppendLine($"Inner Exception: {ex.InnerException.GetType().Name} - {ex.InnerException.Message}");
                }
            }

            // UUID
            if (!string.IsNullOrEmpty(uuid))
            {
                logBuilder.AppendLine($"UUID: {uuid}");
            }

            // uritId
            if (uritId.HasValue && uritId.Value > 0)
            {
                logBuilder.AppendLine($"uritId: {uritId.Value}");
            }

            // Server info
            if (!string.IsNullOrEmpty(serverHost))
            {
                // Zero or negative ids and ports count as absent: uritId is skipped, and a host
                // with port 0 prints without a colon. For example, host srv gives Server: srv with
                // port 0 and Server: srv:8080 with port 8080. A port with no host is never
                // printed.
                string serverStr = serverHost;
                if (serverPort.HasValue && serverPort.Value > 0)
                {
                    serverStr += $":{serverPort.Value}";
                }
                logBuilder.AppendLine($"Server: {serverStr}");
            }

            // Analyzer info
            if (!string.IsNullOrEmpty(analyzerHost))
            {
                string analyzerStr = analyzerHost;
                if (analyzerPort.HasValue && analyzerPort.Value > 0)
                {
                    analyzerStr += $":{analyzerPort.Value}";
                }
                logBuilder.AppendLine($"Analyzer: {analyzerStr}");
            }

            // HL7 Message
            if (hl7Message != null && hl7Message.Length > 0)
            {
                logBuilder.AppendLine();
                logBuilder.AppendLine("HL7 Message:");
                logBuilder.AppendLine(FormatHl7Message(hl7Message));
            }

            WriteLog("ERROR", logBuilder.ToString());
        }

        private void CleanOldLogsIfNeeded()
        {
            // Any nonzero value sets the cutoff that many days back from the current moment.
            if (_retentionDays == 0)
            {
                return; // Keep all logs forever
            }

            DateTime today = DateTime.Now.Date;
            
            // Only check once per day
            if (_lastCleanupDate.Date == today)
            {
                return;
            }

            try
            {
                // The cutoff keeps the current time of day, so with 90 days of retention a file
                // becomes eligible once its last write is more than 90 times 24 hours old.
                DateTime cutoffDate = DateTime.Now.AddDays(-_retentionDays);
                // The pattern matches every equipment's daily file in the directory. It also
                // matches the mindraybs240_analyzer_ files written by AnalyzerHl7TrafficLogger
                // when both loggers share a directory, so this cleanup can delete those too.
                string[] logFiles = Directory.GetFiles(_logDirectory, "mindraybs240_*.log");
                int deletedCount = 0;

                foreach (string logFile in logFiles)
                {
                    FileInfo fileInfo = new FileInfo(logFile);
                    if (fileInfo.LastWriteTime < cutoffDate)
                    {
                        try
                        {
                            File.Delete(logFile);
                            deletedCount++;
                            System.Diagnostics.Debug.WriteLine($"Deleted old log file: {fileInfo.Name}");
                        }
                        catch (Exception ex)
                        {
                            System.Diagnostics.Debug.WriteLine($"Failed to delete log file {fileInfo.Name}: {ex.Message}");
                        }
                    }
                }

                // The timestamp is recorded only after the scan succeeds, so if listing the
                // directory throws, the next ERROR write tries again on the same day.
                _lastCleanupDate = DateTime.Now;
                
                if (deletedCount > 0)
                {
                    System.Diagnostics.Debug.WriteLine($"Cleaned up {deletedCount} old log files");
                }
            }
            catch (Exception ex)
            {
                // Don't fail logging if cleanup fails
                System.Diagnostics.Debug.WriteLine($"Failed to clean old logs: {ex.Message}");
            }
        }

        /// <summary>
        /// Formats HL7 message bytes for readable log output
        /// Control characters are shown as VT/FS/CR/LF markers
        /// </summary>
        private string FormatHl7Message(byte[] hl7Bytes)
        {
            if (hl7Bytes == null || hl7Bytes.Length == 0)
                return "N/A";

            // The bytes are decoded as UTF-8 before markers are applied. For example, MSH|...
            // followed by CR and then PID|... becomes MSH|...<CR>PID|..., which keeps the whole
            // message on one log line.
            string hl7String = Encoding.UTF8.GetString(hl7Bytes);
            return FormatHl7Message(hl7String);
        }

        /// <summary>
        /// Formats HL7 message string for readable log output
        /// Control characters are shown as VT/FS/CR/LF markers
        /// </summary>
        private string FormatHl7Message(string hl7String)
        {
            // Null or empty input gives N/A, so callers can pass an absent ACK or message without
            // checking it first.
            if (string.IsNullOrEmpty(hl7String))
                return "N/A";

            // Replace special control characters for readability
            // \x0B -> <VT> (Vertical Tab - start of message)
            // \x1C -> <FS> (File Separator - end of message)
            // \r -> <CR> (segment separator), \n -> <LF>
            return hl7String
                .Replace("\x0B", "<VT>")
                .Replace("\x1C", "<FS>")
                .Replace("\r", "<CR>")
                .Replace("\n", "<LF>");
        }

        private void WriteLog(string level, string message)
        {
            try
            {
                // Perform automatic cleanup on ERROR level writes
                if (level == "ERROR")
                {
                    CleanOldLogsIfNeeded();
                }

                // There is one file per equipment per local day; equipment BS1 writes to
                // mindraybs240_BS1_ plus the yyyyMMdd date and .log. A multi-line message from the
                // LogError overloads stays one entry but spans several lines, and only its first
                // line carries the timestamp and level.
                string fileName = $"mindraybs240_{_equipmentId}_{DateTime.Now:yyyyMMdd}.log";
                string filePath = Path.Combine(_logDirectory, fileName);
                string logEntry = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [{level}] {message}";
                
                // The lock covers only the append, so concurrent entries land whole instead of
                // interleaved. Cleanup and message formatting run outside the lock.
                lock (_lockObject)
                {
                    File.AppendAllText(filePath, logEntry + Environment.NewLine);
                }
            }
            catch (Exception ex)
            {
                // If logging fails, output to debug trace
                System.Diagnostics.Debug.WriteLine($"Failed to write log: {ex.Message}");
            }
        }
    }
}
