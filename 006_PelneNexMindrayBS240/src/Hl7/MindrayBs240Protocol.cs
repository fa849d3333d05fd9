/*
 * Builds and inspects the HL7 v2.3.1 text exchanged with the analyzer, framed for MLLP transport.
 * Incoming text is split on CR or LF, and fields are read from the MSH and ORC segments; this lets
 * a caller recognise an ORM^O01 worklist query and read its control id. Replies are built segment
 * by segment in a StringBuilder and passed through WrapMllp as the last step. The reply is an
 * ACK^R01 for a result message, an ORR^O02 carrying one chosen order's PID, PV1, ORC, OBR and OBX
 * lines, or an MSA AR reply when no order is available. Free-text values taken from an order, such
 * as names, ids, age and weight, are escaped with EscapeHl7 before they go into a field.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using PelneNex.MindrayBC60R.Constants;
using PelneNex.MindrayBS240.Models;

namespace PelneNex.MindrayBS240.Hl7
{
    /// <summary>
    /// Протокол Mindray BS-240 VET по HL7:
    /// ORM (запрос заказа) -> ORR (ответ о заказе), ORU -> ACK.
    /// </summary>
    public static class MindrayBs240Protocol
    {
        /// <summary>Разделитель сегментов HL7.</summary>
        public const char CrChar = '\r';

        /// <summary>
        /// Converts line endings so that every segment ends in CR and the body ends in exactly one
        /// CR. It then encodes the text as UTF-8 and frames it as start byte, body, end byte, CR
        /// byte. A null or empty body gives an empty array, not a bare frame. Example:
        /// "MSH|x\nMSA|AA|1\n" becomes "MSH|x\rMSA|AA|1\r", which is 15 bytes inside an 18-byte
        /// buffer.
        /// </summary>
        public static byte[] WrapMllp(string hl7Body)
        {
            if (string.IsNullOrEmpty(hl7Body))
                return Array.Empty<byte>();

            // Строительство сегментов идёт через "\n", финальная линия HL7 должна быть \r
            var body = hl7Body.Replace("\n", "\r").TrimEnd('\r');
            if (!body.EndsWith("\r", StringComparison.Ordinal))
                body += "\r";

            // The buffer size is counted in encoded bytes, so each Cyrillic character takes two
            // bytes.
            var bytes = Encoding.UTF8.GetBytes(body);
            var buf = new byte[1 + bytes.Length + 2];
            buf[0] = MindrayBC60RConstants.MLLP_START;
            Buffer.BlockCopy(bytes, 0, buf, 1, bytes.Length);
            buf[buf.Length - 2] = MindrayBC60RConstants.MLLP_END;
            buf[buf.Length - 1] = MindrayBC60RConstants.MLLP_CR;
            return buf;
        }

        public static string GetMshMessageType(string hl7Message)
        {
            if (string.IsNullOrEmpty(hl7Message))
                return "";

            var parts = hl7Message.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var seg in parts)
            {
                if (!seg.StartsWith("MSH|", StringComparison.Ordinal))
                    continue;

                // Splitting on '|' makes the separator itself MSH-1, so index n holds MSH-(n+1)
                // and index 8 is MSH-9, the message type. The first MSH with a non-empty type
                // wins; an empty string means none was found.
                var fields = seg.Split('|');
                // Обычный формат Mindray BS-240 VET: MSH|^~\&|DeviceName||HOST||yyyyMMddHHmmss||OML^O33^OML_O33|...
                if (fields.Length > 8 && !string.IsNullOrEmpty(fields[8]))
                    return fields[8];
            }

            return "";
        }

        /// <summary>MSH-10 (Message Control ID), например LIS202411291521437754 для ORM.</summary>
        public static string GetMshField10MessageControlId(string hl7Message)
        {
            if (string.IsNullOrEmpty(hl7Message))
                return "";

            var parts = hl7Message.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var seg in parts)
            {
                if (!seg.StartsWith("MSH|", StringComparison.Ordinal))
                    continue;

                var fields = seg.Split('|');
                // Index 9 is MSH-10 because of the same one-field shift. The first MSH with a
                // non-empty value wins; otherwise the result is empty.
                if (fields.Length > 9 && !string.IsNullOrEmpty(fields[9]))
                    return fields[9];
            }

            return "";
        }

        /// <summary>
        /// Входящий ORM запрос заказа от анализатора (ORC-1=RF, ORC-3=*) — нужен немедленный ORR^O02.
        /// </summary>
        public static bool IsOrmWorklistRequest(string hl7Message)
        {
            if (string.IsNullOrEmpty(hl7Message))
                return false;

            var mt = GetMshMessageType(hl7Message);
            // The prefix test ignores case, so both ORM^O01 and ORM^O01^ORM_O01 pass. Any other
            // type, or a message with no MSH, ends the check.
            if (!mt.StartsWith("ORM^O01", StringComparison.OrdinalIgnoreCase))
                return false;

            var parts = hl7Message.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            // One matching ORC anywhere in the message is enough. ORC fields are not shifted, so
            // fields[1] is ORC-1 and fields[3] is ORC-3.
            foreach (var seg in parts)
            {
                if (!seg.StartsWith("ORC|", StringComparison.Ordinal))
                    continue;

                var fields = seg.Split('|');
                // ORC-1 = RF, ORC-3 = * (Pending automatic order)
                if (fields.Length > 1 && fields[1] == "RF" && fields.Length > 3 && fields[3] == "*")
                    return true;
            }

            return false;
        }

        /// <summary>Строит ACK^R01 в ответ на ORU^R01 (MSA AA)</summary>
        public static byte[] BuildAckR01(string oruMessageControlId, string newAckMessageId)
        {
            // Local time to the second in HL7 form, e.g. 20241129152143.
            var now = DateTime.Now.ToString("yyyyMMddHHmmss");
            var sb = new StringBuilder();

            // MSH-3 (отправитель) = LIS
            sb.Append($"MSH|^~\\&|LIS||||{now}||ACK^R01|{newAckMessageId}|P|2.3.1||||||UNICODE\r");
            // MSA-2 echoes the control id of the message being acknowledged; a null id is sent as
            // an empty field.
            sb.Append($"MSA|AA|{oruMessageControlId ?? ""}\r");

            return WrapMllp(sb.ToString());
        }

        /// <summary>
        /// ORR^O02 на ORM: полный ответ с выбранной заявкой, либо MSA|AR, если заявки нет.
        /// </summary>
        public static (List<byte[]> frames, RequestPost embeddedOrder) BuildOrrResponses(
            IReadOnlyList<RequestPost> orders,
            string ormMessageControlId,
            int worklistPickIndexZeroBased)
        {
            var now = DateTime.Now.ToString("yyyyMMddHHmmss");
            // Used only when the ORM has no control id. Ticks modulo 80000 lie in 0..79999, so
            // adding 10000 gives 10000..89999, which is always five digits.
            var fallbackMsh10 = (int)(DateTime.UtcNow.Ticks % 80000) + 10000; // 5 цифр
            var ormId = (ormMessageControlId ?? "").Trim();
            // The ORR reuses the trimmed ORM control id as its own MSH-10; MSA-2 is still built
            // from the untrimmed argument.
            var orrMsh10 = !string.IsNullOrEmpty(ormId) ? ormId : fallbackMsh10.ToString();

            // Every path returns exactly one frame. The second item is the order that was
            // embedded, or null when the reply is an MSA AR rejection.
            if (orders == null || orders.Count == 0)
                return (new List<byte[]> { BuildEmptyOrrMllp(now, orrMsh10, ormMessageControlId) }, null);

            // A negative index is clamped to 0, but an index past the end is not wrapped around.
            // With two orders, -3 picks orders[0], while 5 gives the AR reply.
            var pick = worklistPickIndexZeroBased < 0 ? 0 : worklistPickIndexZeroBased;
            if (pick >= orders.Count)
                return (new List<byte[]> { BuildEmptyOrrMllp(now, orrMsh10, ormMessageControlId) }, null);

            var chosen = orders[pick];
            return (new List<byte[]> { BuildFullOrrMllpForOrder(now, chosen, ormMessageControlId, orrMsh10) }, chosen);
        }

        /// <summary>
        /// Minimal rejection reply: an MSH with no sending application, then MSA AR echoing the ORM
        /// control id, with no patient or order segments.
        /// </summary>
        private static byte[] BuildEmptyOrrMllp(string ts, string orrMsh10MessageId, string ormMessageControlId)
        {
            var sb = new StringBuilder();
            sb.Append($"MSH|^~\\&|||||{ts}||ORR^O02|{orrMsh10MessageId}|P|2.3.1||||||UNICODE|||\r");
            sb.Append($"MSA|AR|{ormMessageControlId ?? ""}\r");
            return WrapMllp(sb.ToString());
        }

        /// <summary>
        /// Accepted reply with segments in the fixed order MSH, MSA AA, PID, PV1, ORC, OBR, OBX;
        /// the appends below produce that sequence.
        /// </summary>
        private static byte[] BuildFullOrrMllpForOrder(string ts, RequestPost order, string ormMessageControlId, string orrMsh10MessageId)
        {
            var sb = new StringBuilder();
            // MSH-3 (отправитель) = LIS
            sb.Append($"MSH|^~\\&|LIS||||{ts}||ORR^O02|{orrMsh10MessageId}|P|2.3.1||||||UNICODE\r");

            sb.Append($"MSA|AA|{ormMessageControlId ?? ""}\r");
            AppendOrrPidPv1(sb, order);
            // Each reply carries one order, so the OBR set id is 1.
            AppendOrrOrcObrObx(sb, order, 1);
            return WrapMllp(sb.ToString());
        }

        private static void AppendOrrPidPv1(StringBuilder sb, RequestPost order)
        {
            var sampleId = GetSampleIdForOrder(order);
            var animal = UtilsTranslit.Translit(order.NameOfAnimal ?? "");
            var owner = UtilsTranslit.Translit(order.NameOfOwner ?? "");
            // PID-3 prefers the order's Uuid and falls back to the same sample id used in ORC-2
            // and OBR-3.
            var mrn = !string.IsNullOrEmpty(order.Uuid) ? order.Uuid : sampleId;
            var species = MapSpecies(order);
            var genderStr = FormatGender(order.Gender);
            var birth = FormatBirth(order.BirthDate);
            // PID-5 is sent as animal^owner. Each part is escaped on its own, so a caret inside a
            // name is not read as a component break. PID-7 is the 8-digit birth date or empty, and
            // PID-8 is the gender word.
            sb.Append($"PID|1||{EscapeHl7(mrn)}^^^^MR||{EscapeHl7(animal)}^{EscapeHl7(owner)}||{birth}|{genderStr}\r");
            sb.Append($"PV1|1||{EscapeHl7(species)}\r");
        }

        private static void AppendOrrOrcObrObx(StringBuilder sb, RequestPost order, int obrSetId)
        {
            var sampleId = GetSampleIdForOrder(order);
            // ORC-1 is AF and ORC-2 is the sample id, the same value that goes into OBR-3.
            sb.Append($"ORC|AF|{EscapeHl7(sampleId)}|||\r");
            var receivedTs = DateTime.Now.ToString("yyyyMMddHHmmss");
            // OBR-6 takes the order's request time when it reads as a full timestamp, otherwise
            // the current time, which also fills OBR-14.
            var requestTs = TryFormatHl7TimestampFromRequestDate(order.RequestDate) ?? receivedTs;
            sb.Append(BuildObrForWorklist(obrSetId, sampleId, requestTs, receivedTs)).Append("\r");
            sb.Append("OBX|1|IS|08001^Take Mode^99MRC||O||||||F\r");
            sb.Append("OBX|2|IS|08002^Blood Mode^99MRC||W||||||F\r");
            sb.Append("OBX|3|IS|08003^Test Mode^99MRC||CBC+DIFF||||||F\r");
            sb.Append("OBX|4|IS|01002^Ref Group^99MRC||0||||||F\r");
            sb.Append("OBX|5|IS|01003^Species^99MRC||-1||||||F\r");
            // A given age is sent with unit mo; without one, the value -1 with unit yr is sent.
            // OBX-7 is added only when Weight is set, and it carries the weight as a Remark
            // observation.
            if (!string.IsNullOrEmpty(order.Age))
                sb.Append($"OBX|6|NM|30525-0^Age^LN||{EscapeHl7(order.Age)}|mo|||||F\r");
            else
                sb.Append("OBX|6|NM|30525-0^Age^LN||-1|yr|||||F\r");
            if (!string.IsNullOrEmpty(order.Weight))
                sb.Append($"OBX|7|ST|01001^Remark^99MRC||{EscapeHl7(order.Weight)}||||||F\r");
        }

        private static string GetSampleIdForOrder(RequestPost order)
        {
            // Sample id precedence is a positive UritId, then the Uuid cut to its first 22
            // characters (a 36-character GUID string keeps 22), then "0".
            if (order.UritId > 0)
                return order.UritId.ToString();
            if (!string.IsNullOrEmpty(order.Uuid))
                return order.Uuid.Length > 22 ? order.Uuid.Substring(0, 22) : order.Uuid;
            return "0";
        }

        private static string MapSpecies(RequestPost order)
        {
            var g = (order.Gender ?? "").Trim();
            if (g.IndexOf("cat", StringComparison.OrdinalIgnoreCase) >= 0)
                return "Cat";
            if (g.IndexOf("dog", StringComparison.OrdinalIgnoreCase) >= 0)
                return "Dog";
            return "Dog";
        }

        private static string FormatGender(string g)
        {
            // Null or empty maps to Male. After trimming, text that starts with F in any case or
            // contains "female" maps to Female, so "F" and "Spayed female" give Female and
            // everything else gives Male.
            if (string.IsNullOrEmpty(g))
                return "Male";
            var s = g.Trim();
            if (s.StartsWith("F", StringComparison.OrdinalIgnoreCase) || s.IndexOf("female", StringComparison.OrdinalIgnoreCase) >= 0)
                return "Female";
            return "Male";
        }

        private static string FormatBirth(string birthDate)
        {
            // Должно быть YYYYMMDD
            if (string.IsNullOrWhiteSpace(birthDate))
                return "";
            var d = birthDate.Trim();
            // The text must have at least 8 characters, and its first 8 after removing dashes must
            // parse as a number. All digits are then kept and the first 8 are returned. Example:
            // "2020-05-17" gives 20200517, while "2020/05/17" fails the parse and gives an empty
            // field.
            if (d.Length >= 8 && long.TryParse(d.Replace("-", "").Substring(0, Math.Min(8, d.Replace("-", "").Length)), out _))
            {
                var s = new string(d.Where(char.IsDigit).ToArray());
                if (s.Length >= 8)
                    return s.Substring(0, 8);
            }
            return "";
        }

        private static string BuildObrForWorklist(int obrSetId, string sampleId, string obr6DrawTimestamp, string obr14ReceivedTimestamp)
        {
            // OBR-4 — 00001^Automated Count, OBR-24 = HM.
            var fields = new string[25];
            // The array has 25 slots, so joining with '|' puts "OBR" at index 0 and OBR-n at index
            // n, ending with OBR-24 = HM. Empty slots hold the later fields in their positions.
            fields[0] = "OBR";
            fields[1] = obrSetId.ToString();
            fields[2] = "";
            fields[3] = EscapeHl7(sampleId);
            fields[4] = "00001^Automated Count^99MRC";
            fields[5] = "";
            fields[6] = EscapeHl7(obr6DrawTimestamp ?? "");
            for (var i = 7; i <= 13; i++) fields[i] = "";
            fields[14] = EscapeHl7(obr14ReceivedTimestamp ?? "");
            for (var i = 15; i <= 23; i++) fields[i] = "";
            fields[24] = "HM";
            return string.Join("|", fields);
        }

        /// <summary>
        /// Приводит дату заявки к формату HL7 yyyyMMddHHmmss.
        /// «Голая» дата без времени (полночь) не используется — возвращается null.
        /// </summary>
        private static string TryFormatHl7TimestampFromRequestDate(string requestDate)
        {
            if (string.IsNullOrWhiteSpace(requestDate))
                return null;

            var t = requestDate.Trim();
            // Separators are left out of the digit count, so "2024-11-29 15:21:43" and "29.11.2024
            // 15:21:43" both give 14 digits.
            var digitsOnly = new string(t.Where(char.IsDigit).ToArray());
            // yyyyMMddHHmmss (14) — возвращаем подстроку, без DateTime round-trip, если текст начинается с года;
            // дата в местном формате (день впереди, например 01.02.2026 09:30:00) читается по текущей культуре
            if (digitsOnly.Length >= 14)
            {
                // Year-first text is taken digit for digit without parsing, so "2024-11-29
                // 15:21:43" becomes 20241129152143. Day-first text goes to the current-culture
                // parse, and if that fails it falls through to the checks below.
                if (t.Length >= 4 && t.Take(4).All(char.IsDigit))
                    return digitsOnly.Substring(0, 14);
                if (DateTime.TryParse(t, out var dLocal))
                    return dLocal.ToString("yyyyMMddHHmmss");
            }

            // Text that is not handled above is parsed with invariant rules first, then with the
            // current culture.
            if (DateTime.TryParse(t, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces | DateTimeStyles.AssumeLocal, out var dInv))
            {
                // A value that parses to midnight and shows no time marker (no T, no colon, at
                // most 8 digits) counts as date-only and gives null. So "2024-11-29" makes the
                // caller use the current time, while "2024-11-29T00:00" still gives
                // 20241129000000.
                if (dInv.TimeOfDay.TotalSeconds < 0.001 && t.IndexOf("T", StringComparison.OrdinalIgnoreCase) < 0 && t.IndexOf(":", StringComparison.Ordinal) < 0 && digitsOnly.Length <= 8)
                    return null;
                return dInv.ToString("yyyyMMddHHmmss");
            }

            if (DateTime.TryParse(t, out var dRu))
            {
                if (dRu.TimeOfDay.TotalSeconds < 0.001 && t.IndexOf("T", StringComparison.OrdinalIgnoreCase) < 0 && t.IndexOf(":", StringComparison.Ordinal) < 0 && digitsOnly.Length <= 8)
                    return null;
                return dRu.ToString("yyyyMMddHHmmss");
            }

            return null;
        }

        internal static string EscapeHl7(string s)
        {
            // Null or empty gives an empty string; for example, "a|b^c" becomes "a\F\b\S\c".
            if (string.IsNullOrEmpty(s)) return "";
            // Backslash must be escaped first, or the "\" in "\F\", "\S\", "\T\" and "\R\" would be
            // escaped again.
            return s.Replace("\\", "\\E\\").Replace("|", "\\F\\").Replace("^", "\\S\\").Replace("&", "\\T\\").Replace("~", "\\R\\");
        }
    }
}
