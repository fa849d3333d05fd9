using System;
using System.Linq;
using System.Text;
using PelneNex.Core.Models;

namespace PelneNex.Core.Adapters
{
    /// <summary>
    /// Вспомогательный класс для формирования HL7 сообщений из результатов анализа.
    /// </summary>
    public static class Hl7MessageBuilder
    {
        private const char SYMBOL_BLOCK_START = (char)11;  // <vertical tab>
        private const char SYMBOL_BLOCK_END = (char)28;    // <file separator>
        private const char SYMBOL_CARRIAGE_RETURN = (char)13; // <carriage return>
        /// <summary>
        /// Формирует HL7 сообщение из результата анализа.
        /// </summary>
        /// <param name="result">Результат анализа</param>
        /// <param name="messageId">Идентификатор сообщения (если не указан, генерируется автоматически)</param>
        /// <returns>HL7 сообщение в виде байтов</returns>
        public static byte[] BuildHl7Message(AnalysisResult result, string messageId = null, string equipmentId = null, string orderUuid = null, long? orderUritId = null, string sendingApplication = null)
        {
            if (result == null)
                throw new ArgumentNullException(nameof(result));

            // Генерируем MessageId из SpecimenId, если не указан
            if (string.IsNullOrEmpty(messageId))
            {
                // With no messageId and no SpecimenId a time-plus-random id is used, so MSH-10 is
                // never empty.
                messageId = result.SpecimenId ?? GenerateMessageId();
            }

            // Если указаны и equipmentId, и specimenId, добавляем к specimenId префикс анализатора
            string finalSpecimenId = result.SpecimenId;
            if (!string.IsNullOrEmpty(equipmentId) && !string.IsNullOrEmpty(finalSpecimenId))
            {
                // Example: equipmentId "E1" and SpecimenId "123" give "E1_123", used in OBR-3 and
                // parsed for OBR-2.
                finalSpecimenId = equipmentId + "_" + finalSpecimenId;
            }

            var sb = new StringBuilder();

            // MSH сегмент (обязательный)
            string dateTime = DateTime.Now.ToString("yyyyMMddHHmmss");
            // Blank or whitespace-only sendingApplication falls back to a fixed name in MSH-3;
            // other values are trimmed.
            string sendingApp = string.IsNullOrWhiteSpace(sendingApplication) ? "Local adapter" : sendingApplication.Trim();
            sb.AppendFormat("MSH|^~\\&|{0}|Gateway|hl7hc|Adapter|{1}||ORU^R01|{2}|P|2.5.1",
                sendingApp, dateTime, messageId);
            sb.Append(SYMBOL_CARRIAGE_RETURN);

            // PID сегмент (опционально, но полезен)
            // Используем заявочный UUID вместо номера заявки, если он указан
            string uuidToUse = !string.IsNullOrEmpty(orderUuid) ? orderUuid : result.Uuid;
            if (!string.IsNullOrEmpty(uuidToUse))
            {
                // PID-3 carries the order UUID when given, otherwise the result's Uuid; with
                // neither the PID segment is omitted.
                sb.AppendFormat("PID|||{0}^^^^^Hospital||^^^^^^^L|||||||||||||||||||||||||||||||||||Canine|Mixed", uuidToUse);
                sb.Append(SYMBOL_CARRIAGE_RETURN);
            }

            // OBR сегмент (обязательный)
            // Для OBR.2 (Placer Order Number) используем номер заявки:
            // либо явно переданный, либо извлечённый из specimenId (часть после последнего подчеркивания)
            string placerOrderNumber = "";
            
            // Если указан номер заявки явно, используем его
            if (orderUritId.HasValue && orderUritId.Value > 0)
            {
                // An explicit positive order number wins; zero, negative or null falls through to
                // parsing the specimen id.
                placerOrderNumber = orderUritId.Value.ToString();
            }
            else
            {
                // Иначе пытаемся извлечь из SpecimenId (формат "equipmentId_номерЗаявки")
                string specimenIdToUse = finalSpecimenId ?? messageId;
                if (!string.IsNullOrEmpty(specimenIdToUse))
                {
                    // Извлекаем номер заявки из SpecimenId (часть после подчеркивания)
                    string numberPart = specimenIdToUse.Contains("_")
                        ? specimenIdToUse.Substring(specimenIdToUse.LastIndexOf('_') + 1)
                        : specimenIdToUse;
                    
                    // Проверяем, что это число
                    if (!string.IsNullOrEmpty(numberPart) && long.TryParse(numberPart.Trim(), out long validOrderUritId) && validOrderUritId > 0)
                    {
                        // Example: "E1_123" yields "123"; "E1_TEST" or "E1_0" leave OBR-2 empty
                        // because only positive longs are accepted.
                        placerOrderNumber = numberPart.Trim();
                    }
                }
            }
            
            // OBR.3 (Filler Order Number) - используем полный специфичный SpecimenId для передачи тоже

            string fillerOrderNumber = string.IsNullOrWhiteSpace(finalSpecimenId) ? messageId : finalSpecimenId;

            // Field values are inserted unescaped, so a '|' or '^' inside an id or result value
            // changes the segment structure.
            sb.AppendFormat("OBR|1|{0}|{1}|||{2}|||||||||||||||F",
                placerOrderNumber,
                fillerOrderNumber, // Используем специфичный SpecimenId с префиксом анализатора
                result.AnalysisDateTime.ToString("yyyyMMddHHmmss"));
            sb.Append(SYMBOL_CARRIAGE_RETURN);

            // OBX сегменты (результаты анализа)
            int obxIndex = 1;
            // Set ids follow the enumeration order of Results, starting at 1; an empty Results
            // yields no OBX segments.
            foreach (var kvp in result.Results)
            {
                string parameter = kvp.Key;
                string value = kvp.Value;

                // Тип значения всегда числовой (NM)
                string valueType = "NM";

                // Формируем OBX сегмент
                // Формат: OBX|setId|type|identifier||value||||||F
                sb.AppendFormat("OBX|{0}|{1}|{2}||{3}||||||F",
                    obxIndex,
                    valueType,
                    parameter,
                    value);
                sb.Append(SYMBOL_CARRIAGE_RETURN);

                obxIndex++;
            }

            // Собираем сообщение
            string hl7String = sb.ToString();
            var messageBuilder = new StringBuilder();
            // MLLP framing: start byte 0x0B, message, then 0x1C and 0x0D; RemoteAdapterClient
            // sends these bytes as they are.
            messageBuilder.Append(SYMBOL_BLOCK_START);
            messageBuilder.Append(hl7String);
            messageBuilder.Append(SYMBOL_BLOCK_END);
            messageBuilder.Append(SYMBOL_CARRIAGE_RETURN);
            return Encoding.UTF8.GetBytes(messageBuilder.ToString());
        }

        /// <summary>
        /// Формирует тестовое HL7 сообщение для проверки подключения.
        /// </summary>
        /// <param name="equipmentId">Идентификатор анализатора (обязательный параметр from selected analyzer)</param>
        /// <returns>HL7 сообщение в виде байтов</returns>
        public static byte[] BuildTestHl7Message(string equipmentId)
        {
            if (string.IsNullOrEmpty(equipmentId))
                throw new ArgumentException("EquipmentId is required for test message", nameof(equipmentId));
                
            // Генерируем SpecimenId в формате equipmentId_TEST_CONNECTION
            string messageId = "TEST_CONNECTION_" + DateTime.Now.ToString("yyyyMMddHHmmss");
            // MSH-10 gets a timestamped id while OBR-3 gets a fixed one, so repeated tests share a
            // specimen id but not a control id.
            string specimenId = equipmentId + "_TEST_CONNECTION";
            string dateTime = DateTime.Now.ToString("yyyyMMddHHmmss");

            // MSH сегмент (обязательный)
            var sb = new StringBuilder();
            sb.AppendFormat("MSH|^~\\&|EasyLyte|Gateway|hl7hc|Adapter|{0}||ORU^R01|{1}|P|2.5.1",
                dateTime, messageId);
            sb.Append(SYMBOL_CARRIAGE_RETURN);

            // OBR сегмент (обязательный)
            sb.AppendFormat("OBR|1||{0}|||{1}|||||||||||||||F", specimenId, dateTime);
            sb.Append(SYMBOL_CARRIAGE_RETURN);

            // Тестовый OBX сегмент
            sb.AppendFormat("OBX|1|NM|TEST||1.0||||||F");
            sb.Append(SYMBOL_CARRIAGE_RETURN);

            // Собираем сообщение с прерывателями
            string hl7String = sb.ToString();
            var messageBuilder = new StringBuilder();
            messageBuilder.Append(SYMBOL_BLOCK_START);
            messageBuilder.Append(hl7String);
            messageBuilder.Append(SYMBOL_BLOCK_END);
            messageBuilder.Append(SYMBOL_CARRIAGE_RETURN);
            return Encoding.UTF8.GetBytes(messageBuilder.ToString());
        }

        /// <summary>
        /// Генерирует уникальный идентификатор сообщения.
        /// </summary>
        private static string GenerateMessageId()
        {
            // Example: 14 timestamp digits plus the first 8 hex characters of a GUID, 22
            // characters in all.
            return DateTime.Now.ToString("yyyyMMddHHmmss") + Guid.NewGuid().ToString("N").Substring(0, 8);
        }
    }
}
