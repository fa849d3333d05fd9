/*
 * Fills gaps in a RequestPost in place from the raw HL7 text held in its Hl7Message. The code
 * works out on entry which of animal name, owner name, test codes and request date are missing.
 * Those entry flags, not the fields' later state, gate every write, so a value present on entry is
 * left alone, while a value taken from the message may be replaced by a later segment. The message
 * type is found by searching the whole text. OML^O33 or OMI^O33 goes to ParseOml, DSR^Q03 goes to
 * one of two DSP layouts chosen by HasFullMindrayDsrTestLines, and any other type is only logged.
 * Each parser logs the values it ended with through LogMsg.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using PelneNex.MindrayBS240.Models;

namespace PelneNex.MindrayBS240.Hl7
{
    /// <summary>
    /// Обогащает RequestPost данными из Hl7Message (OML^O33, OMI^O33, DSR^Q03)
    /// Используется, когда в кэшированном RequestPost нет зооветеринарной части (кличка, хозяин, тесты, дата)
    /// </summary>
    public static class OmlDsrParser
    {
        /// <summary>Дополнительный приёмник сообщений лога (помимо Trace).</summary>
        public static Action<string> Log { get; set; }

        /// <summary>
        /// Returns without change when the order is null, has no message text, or already has all
        /// four fields.
        /// </summary>
        public static void EnrichFromHl7Message(RequestPost order)
        {
            if (order == null || string.IsNullOrWhiteSpace(order.Hl7Message))
                return;

            bool needAnimal = string.IsNullOrEmpty(order.NameOfAnimal);
            bool needOwner = string.IsNullOrEmpty(order.NameOfOwner);
            bool needResearch = order.ResearchRequest == null || order.ResearchRequest.Count == 0;
            // An empty list counts as missing, so an order with zero test codes gets filled.
            bool needRequestDate = string.IsNullOrEmpty(order.RequestDate);

            if (!needAnimal && !needOwner && !needResearch && !needRequestDate)
                return;

            var hl7Message = order.Hl7Message;
            string msgType = null;
            // The search ignores case and covers the whole text. OML is tested first, so text
            // containing both OML^O33 and DSR^Q03 is parsed as OML.
            if (hl7Message.IndexOf("OML^O33", StringComparison.OrdinalIgnoreCase) >= 0 ||
                hl7Message.IndexOf("OMI^O33", StringComparison.OrdinalIgnoreCase) >= 0)
                msgType = "OML";
            else if (hl7Message.IndexOf("DSR^Q03", StringComparison.OrdinalIgnoreCase) >= 0)
                msgType = "DSR";

            LogMsg($"[OmlDsrParser] uritId={order.UritId}: парсинг hl7Message (тип={msgType ?? "неизвестен"}), needAnimal={needAnimal}, needOwner={needOwner}, needResearch={needResearch}, needRequestDate={needRequestDate}");

            var segments = hl7Message.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            if (msgType == "OML")
            {
                ParseOml(segments, order, needAnimal, needOwner, needResearch, needRequestDate);
            }
            else if (msgType == "DSR")
            {
                ParseDsr(segments, order, needAnimal, needOwner, needResearch, needRequestDate);
            }
        }

        private static void LogMsg(string msg)
        {
            System.Diagnostics.Trace.WriteLine(msg);
            // Trace always receives the message; an exception from the optional Log sink is
            // swallowed so that it cannot stop enrichment.
            try { Log?.Invoke(msg); } catch { }
        }

        private static void ParseOml(string[] segments, RequestPost order, bool needAnimal, bool needOwner, bool needResearch, bool needRequestDate)
        {
            foreach (var seg in segments)
            {
                // MSH and ORC are read in the same pass, and both use the entry flag. So a valid
                // ORC-9 later in the message replaces a date already taken from MSH.
                if (seg.StartsWith("MSH|") && needRequestDate)
                {
                    var f = seg.Split('|');
                    // Indices 5 to 7 are MSH-6 to MSH-8 because splitting shifts MSH fields by
                    // one. The first value that is all digits and at least 12 long is used, e.g.
                    // 20241129152143 in MSH-7.
                    for (int i = 5; i <= 7 && i < f.Length; i++)
                    {
                        var s = (f[i] ?? "").Trim();
                        if (!string.IsNullOrEmpty(s) && s.Length >= 12 && s.All(char.IsDigit))
                        {
                            order.RequestDate = s;
                            break;
                        }
                    }
                }
                else if (seg.StartsWith("ORC|") && needRequestDate)
                {
                    // ORC-9 Date/Time of Transaction
                    var f = seg.Split('|');
                    if (f.Length > 9)
                    {
                        // ORC fields are not shifted, so index 9 is ORC-9; it uses the same rule
                        // of all digits and at least 12 long.
                        var s = (f[9] ?? "").Trim();
                        if (!string.IsNullOrEmpty(s) && s.Length >= 12 && s.All(char.IsDigit))
                            order.RequestDate = s;
                    }
                }
                else if (seg.StartsWith("PID|"))
                {
                    // PID fields are not shifted, so index 5 is PID-5 and index 20 is PID-20. The
                    // whole trimmed field, components included, is stored, and a later PID
                    // replaces an earlier one.
                    var f = seg.Split('|');
                    // PID-5 = кличка животного
                    if (needAnimal && f.Length > 5 && !string.IsNullOrEmpty(f[5]))
                        order.NameOfAnimal = f[5].Trim();
                    // PID-20 = владелец
                    if (needOwner && f.Length > 20 && !string.IsNullOrEmpty(f[20]))
                        order.NameOfOwner = f[20].Trim();
                }
                else if (needResearch && seg.StartsWith("OBR|"))
                {
                    var f = seg.Split('|');
                    if (f.Length > 4 && !string.IsNullOrEmpty(f[4]))
                    {
                        // OBR-4 Universal Service ID: "^^^CBC+DIFF", "CBC+DIFF" или "ALT^Текст^LN" —
                        // код теста — первый непустой компонент; текст и система кодирования не коды
                        var tests = f[4].Split('^')
                            .Where(c => !string.IsNullOrWhiteSpace(c))
                            .Select(c => c.Trim())
                            .Take(1)
                            .ToList();
                        if (tests.Count > 0)
                        {
                            // needResearch means the list was null or empty on entry, so codes are
                            // appended only to ones collected from earlier OBRs in this message.
                            order.ResearchRequest = order.ResearchRequest ?? new List<string>();
                            // One OBR per requested test: the code of each OBR is added to those
                            // of the OBRs before it.
                            order.ResearchRequest.AddRange(tests);
                        }
                    }
                }
            }

            LogMsg($"[OmlDsrParser] uritId={order.UritId}: извлечено из OML: animal='{order.NameOfAnimal ?? ""}', owner='{order.NameOfOwner ?? ""}', requestDate='{order.RequestDate ?? ""}', codes=[{string.Join(", ", order.ResearchRequest ?? new List<string>())}]");
        }

        private static void ParseDsr(string[] segments, RequestPost order, bool needAnimal, bool needOwner, bool needResearch, bool needRequestDate)
        {
            // The layout is chosen once for the whole message, before any field is read.
            if (HasFullMindrayDsrTestLines(segments))
                ParseDsrFullMindray(segments, order, needAnimal, needOwner, needResearch, needRequestDate);
            else
                ParseDsrLegacyShort(segments, order, needAnimal, needOwner, needResearch, needRequestDate);
        }

        /// <summary>
        /// Сегменты могут приходить с управляющим префиксом \x0B, из‑за чего проверка StartsWith по "DSP|" и "DSC|" не срабатывает.
        /// </summary>
        private static string TrimSb(string seg)
            => string.IsNullOrEmpty(seg) ? seg : seg.TrimStart('\u000B');

        /// <summary>
        /// Полный формат Mindray: есть строки DSP с номером 29+ и номером канала в поле 3.
        /// </summary>
        private static bool HasFullMindrayDsrTestLines(string[] segments)
        {
            // Returns true at the first DSP line numbered 29 or more whose field 3 starts with a
            // positive channel number, e.g. "DSP|29||5^ALT". A message with only lower-numbered
            // lines, or with non-numeric channel fields, uses the short layout.
            foreach (var raw in segments)
            {
                var seg = TrimSb(raw);
                if (!seg.StartsWith("DSP|", StringComparison.Ordinal))
                    continue;
                var f = seg.Split('|');
                if (f.Length < 2)
                    continue;
                if (!int.TryParse((f[1] ?? "").Trim(), out var dn)) continue;
                if (dn < 29)
                    continue;
                var f3 = f.Length > 3 ? (f[3] ?? "") : "";
                if (TryParseDspChannelField(f3, out _))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Reads the text before the first caret as an invariant integer and accepts only values
        /// above zero. "5^ALT" gives 5, while "^ALT", "0" and blank fields are rejected.
        /// </summary>
        private static bool TryParseDspChannelField(string field3, out int channelNo)
        {
            channelNo = 0;
            if (string.IsNullOrWhiteSpace(field3))
                return false;
            var caret = field3.IndexOf('^');
            var head = (caret < 0 ? field3 : field3.Substring(0, caret)).Trim();
            return int.TryParse(head, NumberStyles.Integer, CultureInfo.InvariantCulture, out channelNo) && channelNo > 0;
        }

        private static void ParseDsrFullMindray(string[] segments, RequestPost order, bool needAnimal, bool needOwner, bool needResearch, bool needRequestDate)
        {
            var researchFromCh = new List<string>();
            foreach (var raw in segments)
            {
                var seg = TrimSb(raw);
                // DSC ends the display lines, so nothing after it is read.
                if (seg.StartsWith("DSC|", StringComparison.Ordinal))
                    break;
                if (!seg.StartsWith("DSP|", StringComparison.Ordinal))
                    continue;

                var f = seg.Split('|');
                if (f.Length < 2)
                    continue;

                if (!int.TryParse((f[1] ?? "").Trim(), out var dnum))
                    continue;

                var val = f.Length > 3 ? (f[3] ?? "").Trim() : "";

                // The DSP number selects the field. 3 is the animal name and 27 is the owner. 29
                // or above is a test channel. 12 is the request date when it is all digits and at
                // least 12 long. The field value is trimmed, and empty values are ignored.
                if (dnum == 3 && needAnimal && !string.IsNullOrEmpty(val))
                    order.NameOfAnimal = val;
                else if (dnum == 27 && needOwner && !string.IsNullOrEmpty(val))
                    order.NameOfOwner = val;
                else if (dnum >= 29 && needResearch && TryParseDspChannelField(f.Length > 3 ? (f[3] ?? "") : "", out var ch))
                {
                    var code = Bs240ChannelToTestCode.ForChannel(ch);
                    // Channels for which Bs240ChannelToTestCode.ForChannel gives a null or empty
                    // code are dropped.
                    if (!string.IsNullOrEmpty(code))
                        researchFromCh.Add(code);
                }
                else if (dnum == 12 && needRequestDate && !string.IsNullOrWhiteSpace(val) && val.Length >= 12 && val.All(char.IsDigit))
                    order.RequestDate = val;
            }

            // Channel codes replace the list as a whole, and only when at least one was found;
            // otherwise the list stays as it was on entry.
            if (needResearch && researchFromCh.Count > 0)
            {
                order.ResearchRequest = order.ResearchRequest ?? new List<string>();
                order.ResearchRequest.Clear();
                order.ResearchRequest.AddRange(researchFromCh);
            }

            LogMsg($"[OmlDsrParser] uritId={order.UritId}: извлечено из DSR (полный Mindray): animal='{order.NameOfAnimal ?? ""}', owner='{order.NameOfOwner ?? ""}', requestDate='{order.RequestDate ?? ""}', codes=[{string.Join(", ", order.ResearchRequest ?? new List<string>())}]");
        }

        /// <summary>
        /// Короткий формат DSR: DSP 4 = кличка и хозяин через пробел, DSP 18+ = коды тестов.
        /// </summary>
        private static void ParseDsrLegacyShort(string[] segments, RequestPost order, bool needAnimal, bool needOwner, bool needResearch, bool needRequestDate)
        {
            var researchCodes = new List<string>();

            foreach (var raw in segments)
            {
                var seg = TrimSb(raw);
                if (!seg.StartsWith("DSP|", StringComparison.Ordinal))
                    continue;

                var f = seg.Split('|');
                // Lines with fewer than three fields are skipped before their number is read.
                if (f.Length < 3)
                    continue;

                if (!int.TryParse((f[1] ?? "").Trim(), out var dspNumber))
                    continue;

                if (dspNumber == 4 && (needAnimal || needOwner))
                {
                    var val = f.Length > 3 ? (f[3] ?? "").Trim() : "";
                    if (!string.IsNullOrEmpty(val))
                    {
                        // DSP 4 holds animal and owner together and is split at its first space
                        // only. So "Rex A B" gives animal Rex and owner "A B", and a single word
                        // sets only the animal.
                        var parts = val.Split(new[] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);
                        if (needAnimal && parts.Length >= 1)
                            order.NameOfAnimal = parts[0];
                        if (needOwner && parts.Length >= 2)
                            order.NameOfOwner = parts[1];
                    }
                }
                else if (dspNumber >= 18 && needResearch && f.Length > 3)
                {
                    // Поле 3: компоненты через ^, код теста — между первым и вторым ^
                    var segment = f[3] ?? "";
                    // The code is the component between the first and second carets. "1^ALT^Text"
                    // and "1^ALT" both give ALT, while "1^^Text" and a field with no caret add
                    // nothing.
                    var firstCaret = segment.IndexOf('^');
                    if (firstCaret >= 0)
                    {
                        var rest = segment.Substring(firstCaret + 1);
                        var secondCaret = rest.IndexOf('^');
                        if (secondCaret >= 0)
                            rest = rest.Substring(0, secondCaret);
                        if (!string.IsNullOrWhiteSpace(rest))
                            researchCodes.Add(rest.Trim());
                    }
                }
            }

            // Same rule as the full layout: the list is replaced only when at least one code was
            // found.
            if (needResearch && researchCodes.Count > 0)
            {
                order.ResearchRequest = order.ResearchRequest ?? new List<string>();
                order.ResearchRequest.Clear();
                order.ResearchRequest.AddRange(researchCodes);
            }

            LogMsg($"[OmlDsrParser] uritId={order.UritId}: извлечено из DSR (короткий): animal='{order.NameOfAnimal ?? ""}', owner='{order.NameOfOwner ?? ""}', codes=[{string.Join(", ", order.ResearchRequest ?? new List<string>())}]");
        }
    }
}
