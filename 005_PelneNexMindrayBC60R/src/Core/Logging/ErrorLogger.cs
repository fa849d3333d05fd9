using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using PelneNex.Core.Models;
using PelneNex.Core.Data;

namespace PelneNex.Core.Logging
{
    /// <summary>
    /// Internal error logger for HL7 connection issues
    /// </summary>
    public class ErrorLogger
    {
        private readonly string _logDirectory;
        private readonly int _retentionDays;
        private readonly string _equipmentId;
        /// <summary>
        /// Name of the program whose log this is; every log file name starts with it.
        /// </summary>
        private readonly string _programName;
        /// <summary>
        /// Guards only the file append; cleanup and the timestamp and file name are built outside
        /// it, so two threads can both run cleanup on the same day.
        /// </summary>
        private readonly object _lockObject = new object();
        /// <summary>
        /// MinValue makes the first ERROR write of the process run a cleanup pass.
        /// </summary>
        private DateTime _lastCleanupDate = DateTime.MinValue;

        public ErrorLogger(string equipmentId, string logDirectory = "logs", int retentionDays = 90, string programName = "pelnenex")
        {
            // A null id still yields a valid file name such as pointcare_UNKNOWN_20240101.log.
            _equipmentId = equipmentId ?? "UNKNOWN";
            _programName = programName;
            _logDirectory = logDirectory;
            // Zero turns purging off; a negative value puts the cutoff in the future, so every
            // matching log file would be deleted.
            _retentionDays = retentionDays;
            
            // Runs once at construction; if the folder is removed later, the append fails and the
            // entry goes only to debug output.
            if (!Directory.Exists(_logDirectory))
            {
                Directory.CreateDirectory(_logDirectory);
            }
        }

        /// <summary>
        /// Log a warning message
        /// </summary>
        public void LogWarning(string message)
        {
            WriteLog("WARNING", message);
        }

        /// <summary>
        /// Log an error message
        /// </summary>
        public void LogError(string message)
        {
            WriteLog("ERROR", message);
        }

        /// <summary>
        /// Log an error for failed message send (HL7 ACK error)
        /// </summary>
        public void LogError(string message, SendResult sendResult, string specimenId, string adapterHost, int adapterPort, byte[] hl7Message = null)
        {
            // Writes all context even when values are missing, using N/A, so entries keep the same
            // shape.
            var sb = new StringBuilder();
            sb.AppendLine(message);
            sb.AppendLine($"Specimen ID: {specimenId ?? "N/A"}");
            sb.AppendLine($"Adapter: {adapterHost ?? "N/A"}:{adapterPort}");
            
            if (sendResult != null)
            {
                sb.AppendLine($"Status: {sendResult.Status}");
                
                // Log raw ACK if available
                if (!string.IsNullOrEmpty(sendResult.RawAck))
                {
                    sb.AppendLine($"ACK Message: {sendResult.Message ?? "N/A"}");
                    if (!string.IsNullOrEmpty(sendResult.AckControlId))
                    {
                        sb.AppendLine($"ACK Control ID: {sendResult.AckControlId}");
                    }
                    sb.AppendLine();
                    sb.AppendLine("Raw ACK Response:");
                    sb.AppendLine(FormatHl7Message(sendResult.RawAck));
                }
                else
                {
                    sb.AppendLine($"Error Message: {sendResult.Message ?? "N/A"}");
                    sb.AppendLine("Raw ACK Response: Not received (connection error or timeout)");
                }
            }
            
            // Include sent HL7 message if provided
            if (hl7Message != null && hl7Message.Length > 0)
            {
                sb.AppendLine();
                sb.AppendLine("Sent HL7 Message:");
                sb.AppendLine(FormatHl7Message(hl7Message));
            }
            
            // Goes through WriteLog as ERROR, so this call can also trigger the daily purge.
            WriteLog("ERROR", sb.ToString());
        }

        /// <summary>
        /// Log an error for connection/send exception
        /// </summary>
        public void LogError(string message, Exception ex, string specimenId, string adapterHost, int adapterPort, byte[] hl7Message = null)
        {
            var sb = new StringBuilder();
            sb.AppendLine(message);
            sb.AppendLine($"Specimen ID: {specimenId ?? "N/A"}");
            sb.AppendLine($"Adapter: {adapterHost ?? "N/A"}:{adapterPort}");
            
            if (ex != null)
            {
                sb.AppendLine($"Exception Type: {ex.GetType().Name}");
                sb.AppendLine($"Exception Message: {ex.Message}");
                if (ex.InnerException != null)
                {
                    sb.AppendLine($"Inner Exception: {ex.InnerException.GetType().Name} - {ex.InnerException.Message}");
                }
            }
            
            // Include sent HL7 message if provided
            if (hl7Message != null && hl7Message.Length > 0)
            {
                sb.AppendLine();
                sb.AppendLine("Sent HL7 Message:");
                sb.AppendLine(FormatHl7Message(hl7Message));
            }
            
            WriteLog("ERROR", sb.ToString());
        }
        
        /// <summary>
        /// Log an error with detailed information
        /// </summary>
        /// <param name="message">Error message</param>
        /// <param name="ex">Exception</param>
        /// <param name="errorCode">Error code (if available)</param>
        /// <param name="uuid">UUID from FileHeaderSTX (optional)</param>
        /// <param name="uritId">uritId from FileHeaderSTX (optional)</param>
        /// <param name="serverHost">Server/Inject IP address (optional)</param>
        /// <param name="serverPort">Server/Inject port (optional)</param>
        /// <param name="analyzerHost">Analyzer/Collector IP address (optional)</param>
        /// <param name="analyzerPort">Analyzer/Collector port (optional)</param>
        /// <param name="hl7Message">HL7 message bytes (optional)</param>
        public void LogError(string message, Exception ex, string errorCode = null, string uuid = null, 
            long? uritId = null, string serverHost = null, int? serverPort = null, 
            string analyzerHost = null, int? analyzerPort = null, byte[] hl7Message = null)
        {
            var sb = new StringBuilder();
            
            // If it's a DatabaseException, extract error code from it
            if (ex is DatabaseException dbEx)
            {
                errorCode = dbEx.ErrorCode; // Use error code from DatabaseException
                sb.AppendLine($"[{errorCode}] {dbEx.GetExtendedMessage()}");
            }
            else if (!string.IsNullOrEmpty(errorCode))
            {
                sb.AppendLine($"[{errorCode}] {message}");
            }
            else
            {
                sb.AppendLine(message);
            }
            
            if (ex != null)
            {
                sb.AppendLine($"Exception Type: {ex.GetType().Name}");
                sb.AppendLine($"Exception Message: {ex.Message}");
                if (ex.InnerException != null)
                {
                    sb.AppendLine($"Inner Exception: {ex.InnerException.GetType().Name} - {ex.InnerException.Message}");
                }
            }
            
            // Add context information
            if (!string.IsNullOrEmpty(uuid))
            {
                sb.AppendLine($"UUID: {uuid}");
            }
            // Zero or negative ids are treated as unset and left out.
            if (uritId.HasValue && uritId.Value > 0)
            {
                sb.AppendLine($"uritId: {uritId.Value}");
            }
            if (!string.IsNullOrEmpty(serverHost))
            {
                string serverInfo = serverHost;
                // A port is shown only when positive, so a host with port 0 logs as just the host.
                if (serverPort.HasValue && serverPort.Value > 0)
                {
                    serverInfo += $":{serverPort.Value}";
                }
                sb.AppendLine($"Server: {serverInfo}");
            }
            if (!string.IsNullOrEmpty(analyzerHost))
            {
                string analyzerInfo = analyzerHost;
                if (analyzerPort.HasValue && analyzerPort.Value > 0)
                {
                    analyzerInfo += $":{analyzerPort.Value}";
                }
                sb.AppendLine($"Analyzer: {analyzerInfo}");
            }
            
            // Include HL7 message if provided
            if (hl7Message != null && hl7Message.Length > 0)
            {
                sb.AppendLine();
                sb.AppendLine("HL7 Message:");
                sb.AppendLine(FormatHl7Message(hl7Message));
            }
            
            WriteLog("ERROR", sb.ToString());
        }

        /// <summary>
        /// Clean old log files if retention days is set
        /// </summary>
        private void CleanOldLogsIfNeeded()
        {
            // Zero means keep logs forever.
            if (_retentionDays == 0)
                return; // No cleanup needed
            
            // Only cleanup once per day
            if (_lastCleanupDate.Date == DateTime.Now.Date)
                return;
            
            try
            {
                // With 90 retention days, a file last written 91 days ago is deleted; age comes
                // from the last write time, not the date in the name.
                var cutoffDate = DateTime.Now.AddDays(-_retentionDays);
                // The pattern covers every equipment id of this program, so one logger also purges
                // files written by its loggers for other equipment ids in the same folder.
                var files = Directory.GetFiles(_logDirectory, $"{_programName}_*.log");
                int deletedCount = 0;
                
                foreach (var file in files)
                {
                    var fileInfo = new FileInfo(file);
                    if (fileInfo.LastWriteTime < cutoffDate)
                    {
                        // A locked or read-only file is skipped so the remaining files are still
                        // processed.
                        try
                        {
                            File.Delete(file);
                            deletedCount++;
                            Debug.WriteLine($"Deleted old log file: {fileInfo.Name}");
                        }
                        catch (Exception deleteEx)
                        {
                            Debug.WriteLine($"Failed to delete log file {fileInfo.Name}: {deleteEx.Message}");
                        }
                    }
                }
                
                // Set even when some deletes failed, so those files wait until the next day's
                // pass.
                _lastCleanupDate = DateTime.Now;
                
                if (deletedCount > 0)
                {
                    Debug.WriteLine($"Cleaned up {deletedCount} old log files");
                }
            }
            catch (Exception ex)
            {
                // Any failure here is swallowed and the date stays unset, so the next ERROR write
                // tries again.
                Debug.WriteLine($"Failed to clean old logs: {ex.Message}");
            }
        }

        /// <summary>
        /// Format HL7 message bytes to readable string
        /// </summary>
        private string FormatHl7Message(byte[] hl7Bytes)
        {
            if (hl7Bytes == null || hl7Bytes.Length == 0)
                return "N/A";
            
            // Decode byte array as UTF-8 text
            string hl7String = Encoding.UTF8.GetString(hl7Bytes);
            
            return FormatHl7Message(hl7String);
        }

        /// <summary>
        /// Format HL7 message string, replacing non-printable characters with readable markers
        /// </summary>
        private string FormatHl7Message(string hl7String)
        {
            if (string.IsNullOrEmpty(hl7String))
                return "N/A";
            
            // Replace control characters for better readability
            return hl7String
                .Replace("\x0B", "<VT>")  // VT (0x0B) - Message start
                .Replace("\x1C", "<FS>")  // FS (0x1C) - Stream end
                .Replace("\r", "<CR>")    // CR (0x0D) - Segment terminator
                .Replace("\n", "<LF>");   // LF (0x0A) - Line feed
        }

        /// <summary>
        /// Write log entry to file
        /// </summary>
        private void WriteLog(string level, string message)
        {
            try
            {
                // Clean old logs periodically (only when an error is written)
                if (level == "ERROR")
                {
                    CleanOldLogsIfNeeded();
                }
                
                // Generate log file name: {programName}_{equipmentId}_{yyyyMMdd}.log
                var logFileName = $"{_programName}_{_equipmentId}_{DateTime.Now:yyyyMMdd}.log";
                var logFilePath = Path.Combine(_logDirectory, logFileName);

                // Multi-line messages keep the timestamp and level only on their first line.
                var logEntry = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [{level}] {message}";
                
                lock (_lockObject)
                {
                    // Opens, appends and closes the file on every entry, so no handle stays open
                    // between writes.
                    File.AppendAllText(logFilePath, logEntry + Environment.NewLine);
                }
            }
            catch (Exception ex)
            {
                // If logging fails, write to debug output
                Debug.WriteLine($"Failed to write log: {ex.Message}");
            }
        }
    }
}
