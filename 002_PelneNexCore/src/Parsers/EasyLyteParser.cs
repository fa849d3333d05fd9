using System;
using System.Globalization;
using System.Text.RegularExpressions;
using PelneNex.Core.Models;

namespace PelneNex.Core.Parsers
{
    /// <summary>
    /// Разбирает текстовую распечатку EasyLyte (блок, который MainForm выделяет из потока
    /// COM-порта: от "SEE RESULTS" или "SAMPLE", с датой вида "MAR-5-26; 10:42", строки через
    /// CR/LF). Пример распечатки: stubs/easylyte-printout.txt.
    /// </summary>
    public class EasyLyteParser : IEasyLyteParser
    {
        private static readonly Regex DatePattern = new Regex(@"([A-Z]{3})-(\d{1,2})-(\d{2});\s*(\d{1,2}):(\d{2})", RegexOptions.IgnoreCase);
        private static readonly Regex SamplePattern = new Regex(@"^SAMPLE\W*(\w+)", RegexOptions.IgnoreCase);
        private static readonly Regex SampleTypePattern = new Regex(@"^(SERUM|PLASMA|(WHOLE )?BLOOD|URINE)$", RegexOptions.IgnoreCase);

        /// <summary>
        /// Analyte name, then its number; units and flags after the number are dropped, because
        /// the value goes to an NM OBX-5.
        /// </summary>
        private static readonly Regex ResultPattern = new Regex(@"^([A-Za-z][A-Za-z0-9+\-]*)\s+([-+]?\d+(?:\.\d+)?)(?:\s.*)?$");

        /// <summary>
        /// Returns null when the text holds no analyte value, so the caller drops the block.
        /// </summary>
        public AnalysisResult Parse(string textData)
        {
            if (string.IsNullOrWhiteSpace(textData))
                return null;

            // Без даты в распечатке время анализа - время приёма
            var result = new AnalysisResult { AnalysisDateTime = DateTime.Now };

            foreach (string rawLine in textData.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string line = rawLine.Trim();
                Match match;

                if ((match = DatePattern.Match(line)).Success)
                {
                    // "MAR-5-26; 10:42": месяц по-английски, год двумя цифрами; при невозможной дате
                    // остаётся время приёма
                    if (DateTime.TryParseExact($"{match.Groups[1].Value}-{match.Groups[2].Value}-20{match.Groups[3].Value} {match.Groups[4].Value}:{match.Groups[5].Value}",
                            "MMM-d-yyyy H:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime analysisDateTime))
                        result.AnalysisDateTime = analysisDateTime;
                }
                else if ((match = SamplePattern.Match(line)).Success)
                {
                    result.SpecimenId = match.Groups[1].Value;
                }
                else if (SampleTypePattern.IsMatch(line))
                {
                    result.SampleType = line.ToUpperInvariant();
                }
                else if ((match = ResultPattern.Match(line)).Success)
                {
                    result.Results[match.Groups[1].Value] = match.Groups[2].Value;
                }
            }

            return result.Results.Count > 0 ? result : null;
        }
    }
}
