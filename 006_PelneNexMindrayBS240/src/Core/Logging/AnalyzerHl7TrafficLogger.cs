/*
 * Writes a readable, append-only trace of the frames exchanged with an analyzer. LogSession,
 * LogReceived and LogSent all go through WriteEntry. Under one lock, WriteEntry prunes old files
 * at most once a day, opens that day's file for the equipment, and appends a header, a hex dump
 * and escaped text of the raw frame, then the HL7 segments one per line. The HL7 text comes from
 * the caller when given; otherwise it is recovered from the frame by stripping the MLLP envelope.
 * No file stays open between writes, and any I/O failure is swallowed so that logging never throws
 * to callers.
 */
using System;
using System.IO;
using System.Text;
using PelneNex.MindrayBC60R.Constants;

namespace PelneNex.MindrayBS240.Core.Logging
{
    public sealed class AnalyzerHl7TrafficLogger : IDisposable
    {
        private readonly object _lock = new object();
        private readonly string _equipmentId;
        private readonly string _logDirectory;
        private readonly int _retentionDays;
        /// <summary>
        /// Holds the day on which cleanup last ran. It starts at MinValue, so the first write in
        /// the process triggers a scan.
        /// </summary>
        private DateTime _lastCleanupDate = DateTime.MinValue;

        public AnalyzerHl7TrafficLogger(string equipmentId, string logDirectory = "logs", int retentionDays = 90)
        {
            // Blank or whitespace ids become UNKNOWN and other ids are trimmed, because the id is
            // embedded in every file name.
            _equipmentId = string.IsNullOrWhiteSpace(equipmentId) ? "UNKNOWN" : equipmentId.Trim();
            // A blank directory falls back to logs, a path relative to the process's current
            // directory.
            _logDirectory = string.IsNullOrWhiteSpace(logDirectory) ? "logs" : logDirectory.Trim();
            _retentionDays = retentionDays;

            if (!Directory.Exists(_logDirectory))
                Directory.CreateDirectory(_logDirectory);
        }

        public string LogDirectory { get { return _logDirectory; } }

        public string GetTodayLogFilePath()
        {
            // The path is recomputed from local time on every write, so entries after midnight go
            // to a new file. For example, equipment BS1 writes to mindraybs240_analyzer_BS1_
            // followed by the yyyyMMdd date and .log.
            return Path.Combine(_logDirectory, BuildFileName(DateTime.Now));
        }

        public void LogSession(string message)
        {
            // Session entries carry no frame or body, so only the header line, the separators and
            // a trailing blank line are written.
            WriteEntry("SESSION", message, null, null);
        }

        /// <summary>Log data received from the analyzer.</summary>
        public void LogReceived(byte[] rawFrame, string hl7Body)
        {
            // A body passed by the caller is logged as-is and takes precedence over one extracted
            // from the frame.
            WriteEntry("RX", "ANALYZER → CLIENT", rawFrame, hl7Body);
        }

        /// <summary>Log data sent to the analyzer.</summary>
        public void LogSent(byte[] rawFrame)
        {
            WriteEntry("TX", "CLIENT → ANALYZER", rawFrame, null);
        }

        private void WriteEntry(string kind, string directionLabel, byte[] rawFrame, string hl7Body)
        {
            // The lock serializes whole entries, so concurrent RX and TX writes do not interleave
            // in the file, and cleanup cannot run twice at once.
            lock (_lock)
            {
                try
                {
                    CleanOldLogsIfNeeded();

                    string logFilePath = GetTodayLogFilePath();

                    using (var writer = new StreamWriter(logFilePath, append: true, encoding: System.Text.Encoding.UTF8))
                    {
                        writer.WriteLine(new string('=', 80));
                        writer.WriteLine(string.Format("{0:yyyy-MM-dd HH:mm:ss.fff}  {1}  ({2})", DateTime.Now, directionLabel, kind));
                        // The header reports the frame's byte count whenever a frame is passed,
                        // even an empty one. It falls back to the body's character count only when
                        // there is no frame.
                        if (rawFrame != null)
                            writer.WriteLine(string.Format("Frame bytes: {0}", rawFrame.Length));
                        else if (!string.IsNullOrEmpty(hl7Body))
                            writer.WriteLine(string.Format("HL7 body chars: {0}", hl7Body.Length));
                        writer.WriteLine(new string('-', 80));

                        if (rawFrame != null && rawFrame.Length > 0)
                        {
                            writer.WriteLine("[Raw frame — hex]");
                            WriteHexDump(writer, rawFrame);
                            writer.WriteLine();
                            writer.WriteLine("[Raw frame — text (UTF-8, lossy)]");
                            writer.WriteLine(EscapeControlChars(System.Text.Encoding.UTF8.GetString(rawFrame)));
                            writer.WriteLine();
                        }

                        string text = hl7Body;
                        // With no body from the caller, the body is rebuilt from the frame.
                        // LogSent depends on this because it never passes a body.
                        if (string.IsNullOrEmpty(text) && rawFrame != null && rawFrame.Length > 0)
                            text = ExtractHl7BodyFromFrame(rawFrame);

                        if (!string.IsNullOrEmpty(text))
                        {
                            writer.WriteLine("[HL7 body — segments]");
                            // Line endings are normalized to CR before splitting, so CRLF, LF and
                            // CR terminators all give one log line per segment. Empty pieces, such
                            // as the one after a trailing terminator, are dropped.
                            var lines = text.Replace("\r\n", "\r").Replace("\n", "\r").Split('\r');
                            foreach (var line in lines)
                            {
                                if (line.Length == 0)
                                    continue;
                                writer.WriteLine(line);
                            }
                        }

                        writer.WriteLine();
                        writer.Flush();
                    }
                }
                catch
                {
                }
            }
        }

        private static string ExtractHl7BodyFromFrame(byte[] rawFrame)
        {
            if (rawFrame == null || rawFrame.Length == 0)
                return null;

            int start = 0;
            int end = rawFrame.Length;
            // The optional start byte and the two-byte end-plus-CR trailer are stripped. For
            // example, a 10-byte frame with both gives start 1 and end 8 and decodes 7 bytes. A
            // frame that is only a start byte leaves end equal to start and returns null.
            if (rawFrame[0] == MindrayBC60RConstants.MLLP_START)
                start = 1;
            if (end - start >= 2 && rawFrame[end - 2] == MindrayBC60RConstants.MLLP_END && rawFrame[end - 1] == MindrayBC60RConstants.MLLP_CR)
                end -= 2;
            if (end <= start)
                return null;
            return System.Text.Encoding.UTF8.GetString(rawFrame, start, end - start);
        }

        private static void WriteHexDump(TextWriter writer, byte[] data)
        {
            // Each row covers 16 bytes: a 4-digit hex offset, 16 space-separated hex pairs, and
            // the printable characters between bars. A 20-byte frame gives rows at 0000 and 0010;
            // the second row is padded with blanks after its 4 bytes so the character column stays
            // aligned.
            for (int offset = 0; offset < data.Length; offset += 16)
            {
                StringBuilder hex = new StringBuilder();
                hex.Append(offset.ToString("X4")).Append("  ");
                StringBuilder ascii = new StringBuilder();
                for (int i = 0; i < 16; i++)
                {
                    if (i > 0)
                        hex.Append(' ');

                    if (offset + i < data.Length)
                    {
                        byte b = data[offset + i];
                        hex.Append(b.ToString("X2"));
                        // Only values 32 through 126 print as themselves; every other byte,
                        // including those above 127, shows as a dot.
                        ascii.Append(b >= 32 && b < 127 ? (char)b : '.');
                    }
                    else
                    {
                        hex.Append("  ");
                        ascii.Append(' ');
                    }
                }
                hex.Append("  |").Append(ascii).Append('|');
                writer.WriteLine(hex.ToString());
            }
        }

        /// <summary>
        /// Keeps the lossy text dump on one line. CR, LF and tab become backslash-r, backslash-n
        /// and backslash-t, and other characters below 32 become backslash-x plus two hex digits,
        /// so a character of value 1 becomes \x01.
        /// </summary>
        private static string EscapeControlChars(string text)
        {
            if (string.IsNullOrEmpty(text))
                return string.Empty;

            StringBuilder sb = new StringBuilder(text.Length);
            foreach (char c in text)
            {
                if (c == '\r')
                    sb.Append("\\r");
                else if (c == '\n')
                    sb.Append("\\n");
                else if (c == '\t')
                    sb.Append("\\t");
                else if (c < 32)
                    sb.AppendFormat("\\x{0:X2}", (int)c);
                else
                    sb.Append(c);
            }
            return sb.ToString();
        }

        private string BuildFileName(DateTime date)
        {
            return string.Format("mindraybs240_analyzer_{0}_{1:yyyyMMdd}.log", _equipmentId, date);
        }

        private void CleanOldLogsIfNeeded()
        {
            // A retention of zero or less disables pruning entirely.
            if (_retentionDays <= 0)
                return;

            DateTime today = DateTime.Now.Date;
            if (_lastCleanupDate == today)
                return;

            // The day is marked before scanning, so a failed scan is not retried until the next
            // day.
            _lastCleanupDate = today;

            try
            {
                DateTime cutoffDate = today.AddDays(-_retentionDays);
                string[] logFiles = Directory.GetFiles(_logDirectory, "mindraybs240_analyzer_*.log");

                foreach (string file in logFiles)
                {
                    DateTime fileDate = File.GetLastWriteTime(file).Date;
                    // Whole dates are compared. With 90 days of retention, a file last written 91
                    // days ago is deleted and one written exactly 90 days ago is kept. The file
                    // pattern limits the scan to this logger's names, for every equipment id that
                    // shares the directory.
                    if (fileDate < cutoffDate)
                    {
                        try
                        {
                            File.Delete(file);
                        }
                        catch
                        {
                            // Ignore
                        }
                    }
                }
            }
            catch
            {
                // Ignore
            }
        }

        public void Dispose()
        {
            // Nothing retained beyond per-write file handles
        }
    }
}
