using System;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using PelneNex.Core.Models;

namespace PelneNex.Core.Adapters
{
    /// <summary>
    /// Интерфейс для отправки результатов локальному Adapter
    /// </summary>
    public interface IRemoteAdapterClient
    {
        /// <summary>
        /// Отправляет результат анализа локальному Adapter
        /// </summary>
        /// <param name="result">Результат анализа</param>
        /// <param name="uuid">UUID для передачи (если не указан, используется SpecimenId)</param>
        /// <returns>Результат отправки</returns>
        Task<SendResult> SendResultAsync(AnalysisResult result, string uuid = null);
    }

    /// <summary>
    /// Клиент для отправки результатов локальному Adapter (промежуточному сервису на той же машине)
    /// </summary>
    public class RemoteAdapterClient : IRemoteAdapterClient, IDisposable
    {
        private readonly AdapterConfiguration _config;

        // Символы MLLP протокола согласно спецификации:
        // startOfMessage = <vertical tab>
        // endOfMessage = <file separator>
        // endOfMessageRecord = <carriage return>
        private const byte MLLP_START = 11;  // <vertical tab> - SYMBOL_BLOCK_START = (char)11
        private const byte MLLP_END = 28;    // <file separator> - SYMBOL_BLOCK_END = (char)28
        private const byte MLLP_CR = 13;     // <carriage return> - SYMBOL_CARRIAGE_RETURN = (char)13


        /// <summary>
        /// Конструктор
        /// </summary>
        /// <param name="config">Конфигурация Adapter</param>
        public RemoteAdapterClient(AdapterConfiguration config)
        {
            _config = config ?? throw new ArgumentNullException(nameof(config));
        }

        /// <summary>
        /// Отправляет результат анализа локальному Adapter
        /// </summary>
        public async Task<SendResult> SendResultAsync(AnalysisResult result, string uuid = null)
        {
            if (result == null)
                throw new ArgumentNullException(nameof(result));

            if (string.IsNullOrEmpty(_config.AdapterHost))
                throw new InvalidOperationException("AdapterHost is not configured");

            if (_config.AdapterPort <= 0)
                throw new InvalidOperationException("AdapterPort is not configured");

            TcpClient tcpClient = null;
            NetworkStream stream = null;

            try
            {
                // Формируем HL7 сообщение из результата анализа
                string messageId = uuid ?? result.SpecimenId; // Используем уникальный ID заявки с анализатора (UUID)
                // The uuid, when given, becomes MSH-10 only; the PID still comes from the result
                // because orderUuid is passed as null.
                var hl7Message = Hl7MessageBuilder.BuildHl7Message(result, messageId, _config.EquipmentId, null, null, _config.SendingApplication);

                // Создаем TCP клиент с таймаутом
                tcpClient = new TcpClient();
                // These timeouts govern synchronous socket calls only; the async connect and read
                // below use their own timers.
                tcpClient.SendTimeout = _config.TimeoutMs;
                tcpClient.ReceiveTimeout = _config.TimeoutMs;

                // Подключаемся к Adapter
                var connectTask = tcpClient.ConnectAsync(_config.AdapterHost, _config.AdapterPort);
                var connectTimeout = Task.Delay(_config.TimeoutMs);
                var connectCompleted = await Task.WhenAny(connectTask, connectTimeout);
                
                // A connect timeout returns without awaiting connectTask; the finally close aborts
                // the pending connect.
                if (connectCompleted != connectTask)
                {
                    return new SendResult
                    {
                        Success = false,
                        Status = AckStatus.Unknown,
                        Message = $"Connect timeout after {_config.TimeoutMs} ms",
                        RawAck = null,
                        AckControlId = null
                    };
                }
                
                // Surfaces a refused connection as SocketException, caught below as a network
                // error.
                await connectTask;

                // Получаем поток для записи и чтения
                stream = tcpClient.GetStream();

                // Отправляем HL7 сообщение
                await stream.WriteAsync(hl7Message, 0, hl7Message.Length);
                await stream.FlushAsync();

                // Ждем ACK от Adapter (читаем ответ)
                byte[] ackBuffer = new byte[4096];
                
                // Читаем с таймаутом
                int bytesRead;
                using (var ackTimeout = new CancellationTokenSource(_config.TimeoutMs))
                {
                    // A single read: an ACK longer than 4096 bytes or split across TCP packets is
                    // parsed from whatever arrived first.
                    bytesRead = await stream.ReadAsync(ackBuffer, 0, ackBuffer.Length, ackTimeout.Token);
                }

                // Zero bytes means the service closed the connection without replying.
                if (bytesRead > 0)
                {
                    string ackResponse = Encoding.UTF8.GetString(ackBuffer, 0, bytesRead);
                    
                    // Парсим ACK ответ и возвращаем результат напрямую
                    return ParseAckResponse(ackResponse);
                }
                else
                {
                    // Если нет ответа, считаем что результат не принят
                    return new SendResult
                    {
                        Success = false,
                        Status = AckStatus.Unknown,
                        Message = "No ACK received from adapter",
                        RawAck = "",
                        AckControlId = null
                    };
                }
            }
            catch (SocketException ex)
            {
                return new SendResult
                {
                    Success = false,
                    Status = AckStatus.Unknown,
                    Message = $"Network error: {ex.Message}",
                    RawAck = null,
                    AckControlId = null
                };
            }
            catch (OperationCanceledException)
            {
                return new SendResult
                {
                    Success = false,
                    Status = AckStatus.Unknown,
                    Message = $"ACK timeout after {_config.TimeoutMs} ms",
                    RawAck = null,
                    AckControlId = null
                };
            }
            catch (Exception ex)
            {
                return new SendResult
                {
                    Success = false,
                    Status = AckStatus.Unknown,
                    Message = $"Error: {ex.Message}",
                    RawAck = null,
                    AckControlId = null
                };
            }
            finally
            {
                // Закрываем соединение
                stream?.Close();
                // Runs on every path, including the early timeout return, so each send opens and
                // closes its own connection.
                tcpClient?.Close();
            }
        }



        /// <summary>
        /// Парсит ACK ответ адаптера.
        /// </summary>
        /// <param name="ackResponse">Строка ответа от Adapter</param>
        /// <returns>Результат отправки с информацией об ACK</returns>
        public static SendResult ParseAckResponse(string ackResponse)
        {
            var result = new SendResult
            {
                RawAck = ackResponse,
                Success = false,
                Status = AckStatus.Unknown,
                Message = "Unknown response format",
                AckControlId = null
            };

            try
            {
                // Убираем управляющие символы MLLP
                string cleaned = ackResponse.Trim('\x0B', '\x1C', '\r', '\n');
                
                // Парсим сегменты, разделённые знаком {carriage return}
                var segments = cleaned.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                
                bool foundMsa = false;
                
                foreach (var segment in segments)
                {
                    if (string.IsNullOrWhiteSpace(segment))
                        continue;
                    
                    var fields = segment.Split('|');
                    if (fields.Length == 0)
                        continue;
                    
                    // Ищем MSA сегмент
                    if (fields[0] == "MSA" && fields.Length >= 2)
                    {
                        foundMsa = true;
                        // Codes beginning with A and C are treated the same, so original and
                        // enhanced acknowledgement modes map to one status.
                        string ackCode = fields[1]; // AA, AE, AR, CA, CE, CR
                        
                        // MSA.2 = AckControlId (если есть)
                        if (fields.Length >= 3 && !string.IsNullOrEmpty(fields[2]))
                        {
                            result.AckControlId = fields[2];
                        }
                        
                        switch (ackCode)
                        {
                            case "AA":
                            case "CA":
                                result.Success = true;
                                result.Status = AckStatus.Accept;
                                result.Message = "Result accepted by adapter";
                                break;
                            
                            case "AE":
                            case "CE":
                                result.Success = false;
                                result.Status = AckStatus.Error;
                                // MSA-3 text, when present, is added to the message for AE/CE and
                                // AR/CR.
                                result.Message = fields.Length >= 4 && !string.IsNullOrEmpty(fields[3]) 
                                    ? $"Adapter error: {fields[3]}" 
                                    : "Adapter returned error (AE/CE)";
                                break;
                            
                            case "AR":
                            case "CR":
                                result.Success = false;
                                result.Status = AckStatus.Reject;
                                result.Message = fields.Length >= 4 && !string.IsNullOrEmpty(fields[3])
                                    ? $"Adapter rejected: {fields[3]}"
                                    : "Result rejected by adapter (AR/CR)";
                                break;
                            
                            default:
                                result.Success = false;
                                result.Status = AckStatus.Unknown;
                                result.Message = $"Unknown ACK code: {ackCode}";
                                break;
                        }
                    }
                    
                    // Ищем ERR сегмент (дополнительная информация об ошибке)
                    if (fields[0] == "ERR" && fields.Length >= 2)
                    {
                        // ERR сегмент содержит информацию об ошибках в более структурированном формате
                        for (int i = 1; i < fields.Length; i++)
                        {
                            // Only the first ERR field longer than five characters is appended;
                            // shorter fields are skipped.
                            if (!string.IsNullOrEmpty(fields[i]) && fields[i].Length > 5)
                            {
                                result.Message += $" | ERR: {fields[i]}";
                                break; // Берём первую непустую ошибку
                            }
                        }
                    }
                }
                
                // Если не нашли MSA сегмент
                if (!foundMsa)
                {
                    result.Success = false;
                    result.Status = AckStatus.Unknown;
                    result.Message = "MSA segment not found in ACK";
                }
                
                return result;
            }
            catch (Exception ex)
            {
                return new SendResult
                {
                    Success = false,
                    Status = AckStatus.Unknown,
                    Message = $"Failed to parse ACK: {ex.Message}",
                    RawAck = ackResponse,
                    AckControlId = null
                };
            }
        }


        /// <summary>
        /// Освобождает ресурсы.
        /// </summary>
        public void Dispose()
        {
            // TCP клиент создается и закрывается для каждого запроса
            // Ресурсы освобождаются в методе SendResultAsync через finally
        }
    }
}
