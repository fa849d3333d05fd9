/*
 * Wraps one SerialPort for a session: Start configures and opens it and can create a log file,
 * incoming bytes arrive through the port's DataReceived event, get logged as text and hex and are
 * passed on through DataReceived, and Stop closes the port and ends the log. The event handler
 * runs on the port's own thread, so it shares _isRunning and _fileWriter with Stop, and _logLock
 * keeps writing and closing the log apart. Failures are reported through ErrorOccurred, and Start
 * and SendData also rethrow them. Dispose stops and releases the port, after which the instance
 * can no longer be started.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Text;

namespace PelneNex.Core.Communication
{
    /// <summary>
    /// Manages serial port communication with logging to file
    /// </summary>
    public class SerialPortManager : IDisposable
    {
        private SerialPort _serialPort;
        /// <summary>
        /// Set only after Open succeeds and cleared first in Stop; the receive handler checks it so
        /// that it ignores data once stopping begins.
        /// </summary>
        private bool _isRunning;
        private TextWriter _fileWriter;
        /// <summary>
        /// Set by SetupLogging; Stop writes the session end line only when it is non-empty.
        /// </summary>
        private string _logFilePath;
        private readonly object _logLock = new object();

        public event EventHandler<byte[]> DataReceived;
        public event EventHandler<string> ErrorOccurred;

        public bool IsOpen => _serialPort != null && _serialPort.IsOpen;

        public SerialPortManager()
        {
            _serialPort = new SerialPort();
            _serialPort.DataReceived += SerialPort_DataReceived;
            _serialPort.ErrorReceived += SerialPort_ErrorReceived;
        }

        /// <summary>
        /// Start serial port communication
        /// </summary>
        public void Start(string portName, int baudRate, int dataBits = 8, StopBits stopBits = StopBits.One, Parity parity = Parity.None,
                          bool enableLogging = false, string logDirectory = null)
        {
            // A failed Open leaves this false, so Start can be called again, and after Stop the
            // same instance can be started anew.
            if (_isRunning)
                throw new InvalidOperationException("Port is already open");

            try
            {
                // Configure port
                _serialPort.PortName = portName;
                _serialPort.BaudRate = baudRate;
                _serialPort.DataBits = dataBits;
                _serialPort.StopBits = stopBits;
                _serialPort.Parity = parity;
                // Reads and writes that take longer than 1000 ms throw TimeoutException.
                _serialPort.ReadTimeout = 1000;
                _serialPort.WriteTimeout = 1000;
                _serialPort.Handshake = Handshake.None;
                _serialPort.DtrEnable = false;
                _serialPort.RtsEnable = false;
                _serialPort.Encoding = Encoding.ASCII;

                // Open port
                _serialPort.Open();

                _isRunning = true;

                // Setup logging if enabled
                if (enableLogging)
                {
                    // Logging is set up only after the port is open, and a logging failure is
                    // reported but neither closes the port nor makes Start throw.
                    SetupLogging(logDirectory);
                }
            }
            catch (Exception ex)
            {
                ErrorOccurred?.Invoke(this, $"Failed to open port: {ex.Message}");
                throw;
            }
        }

        /// <summary>
        /// Set DTR and RTS control lines
        /// </summary>
        public void SetDtrRts(bool dtrEnable, bool rtsEnable)
        {
            // Does nothing while the port is closed, so the lines cannot be set before Start.
            if (_serialPort != null && _serialPort.IsOpen)
            {
                _serialPort.DtrEnable = dtrEnable;
                _serialPort.RtsEnable = rtsEnable;
            }
        }

        /// <summary>
        /// Setup text file logging
        /// </summary>
        private void SetupLogging(string logDirectory)
        {
            try
            {
                // Build filename: easy_log_portname_timestamp.txt
                if (string.IsNullOrEmpty(logDirectory))
                {
                    // With no directory given, logs go to a logs folder beside the application.
                    logDirectory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logs");
                }

                // Create directory if it doesn't exist
                if (!Directory.Exists(logDirectory))
                {
                    Directory.CreateDirectory(logDirectory);
                }

                string timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
                // The name carries the port and the start time to the second; the writer opens
                // with append set to false, so an existing file of the same name is overwritten.
                _logFilePath = Path.Combine(logDirectory, $"easy_log_{_serialPort.PortName}_{timestamp}.txt");

                // Open file for writing
                _fileWriter = new StreamWriter(_logFilePath, false, Encoding.UTF8);

                // Log session start
                _fileWriter.WriteLine($"=== Session started at {DateTime.Now:yyyy-MM-dd HH:mm:ss} ===");
                _fileWriter.WriteLine($"Port: {_serialPort.PortName}, Baud: {_serialPort.BaudRate}, Data: {_serialPort.DataBits}, Stop: {_serialPort.StopBits}, Parity: {_serialPort.Parity}");
                _fileWriter.WriteLine();
            }
            catch (Exception ex)
            {
                ErrorOccurred?.Invoke(this, $"Failed to setup logging: {ex.Message}");
            }
        }

        /// <summary>
        /// Stop serial port communication
        /// </summary>
        public void Stop()
        {
            if (!_isRunning)
                return;

            try
            {
                // Cleared before closing, so a receive event already queued returns at its first
                // check instead of reading from a closing port.
                _isRunning = false;

                if (_serialPort != null && _serialPort.IsOpen)
                {
                    try
                    {
                        _serialPort.Close();
                    }
                    catch (Exception ex)
                    {
                        // Device unplugged: reported, and the log below is closed all the same
                        ErrorOccurred?.Invoke(this, $"Error stopping port: {ex.Message}");
                    }
                }

                // Close file logging; the lock waits for a chunk the event thread is writing
                lock (_logLock)
                {
                    if (_fileWriter != null)
                    {
                        if (!string.IsNullOrEmpty(_logFilePath))
                        {
                            _fileWriter.WriteLine($"=== Session ended at {DateTime.Now:yyyy-MM-dd HH:mm:ss} ===");
                        }
                        // Disposing the writer flushes and closes the file, and setting it to null
                        // makes later receive events skip logging.
                        _fileWriter.Dispose();
                        _fileWriter = null;
                    }
                }
            }
            catch (Exception ex)
            {
                ErrorOccurred?.Invoke(this, $"Error stopping port: {ex.Message}");
            }
        }

        /// <summary>
        /// SerialPort DataReceived event handler
        /// </summary>
        private void SerialPort_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            if (!_isRunning || _serialPort == null || !_serialPort.IsOpen)
                return;

            try
            {
                // Read all available data
                int bytesToRead = _serialPort.BytesToRead;
                if (bytesToRead > 0)
                {
                    byte[] data = new byte[bytesToRead];
                    // Read can return fewer bytes than requested, so only bytesRead bytes are
                    // logged and passed on.
                    int bytesRead = _serialPort.Read(data, 0, bytesToRead);
                    // Trims the buffer so that DataReceived listeners get exactly the bytes read.
                    Array.Resize(ref data, bytesRead);

                    if (bytesRead > 0)
                    {
                        // Convert to ASCII string for text logging
                        string asciiText = Encoding.ASCII.GetString(data, 0, bytesRead);
                        
                        // Convert to hex for hex logging
                        string hexText = BitConverter.ToString(data, 0, bytesRead).Replace("-", " ");

                        // Log to file with timestamp; under the lock, so Stop cannot close the writer mid-write
                        lock (_logLock)
                        {
                            if (_fileWriter != null)
                            {
                                string timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
                                // Each chunk gives two lines with one timestamp: bytes 41 0D give
                                // a TEXT line of "A" followed by a carriage return and a HEX line
                                // of "41 0D", and bytes above 0x7F show as ? in the text line.
                                _fileWriter.WriteLine($"[{timestamp}] TEXT: {asciiText}");
                                _fileWriter.WriteLine($"[{timestamp}] HEX:  {hexText}");
                                // Flushed per chunk, so the file stays current even if the process
                                // ends without Stop.
                                _fileWriter.Flush();
                            }
                        }

                        // Raise data received event
                        DataReceived?.Invoke(this, data);
                    }
                }
            }
            catch (Exception ex)
            {
                // Reported rather than thrown, since nothing on the event thread would catch it.
                ErrorOccurred?.Invoke(this, $"Error reading data: {ex.Message}");
            }
        }

        /// <summary>
        /// SerialPort ErrorReceived event handler
        /// </summary>
        private void SerialPort_ErrorReceived(object sender, SerialErrorReceivedEventArgs e)
        {
            // EventType names the line error, such as Frame, Overrun or RXParity.
            ErrorOccurred?.Invoke(this, $"Serial port error: {e.EventType}");
        }

        /// <summary>
        /// Send data through serial port
        /// </summary>
        public void SendData(byte[] data)
        {
            if (_serialPort == null || !_serialPort.IsOpen)
                throw new InvalidOperationException("Port is not open");

            try
            {
                // A null data array throws here and is reported and rethrown like a write failure
                // or a timeout.
                _serialPort.Write(data, 0, data.Length);
            }
            catch (Exception ex)
            {
                ErrorOccurred?.Invoke(this, $"Failed to send data: {ex.Message}");
                throw;
            }
        }

        /// <summary>
        /// Dispose resources
        /// </summary>
        public void Dispose()
        {
            // Stop runs first, so the log is ended before the port object is released.
            Stop();

            if (_serialPort != null)
            {
                _serialPort.Dispose();
                // Null here makes IsOpen false and makes SendData throw InvalidOperationException.
                _serialPort = null;
            }
        }
    }
}
