using System;
using System.Collections.Generic;

namespace PelneNex.Core.Models
{
    /// <summary>
    /// Результат анализа одного образца, полученный от анализатора.
    /// </summary>
    public class AnalysisResult
    {
        /// <summary>
        /// Номер образца (заявки) на анализаторе
        /// </summary>
        public string SpecimenId { get; set; }

        /// <summary>
        /// Дата и время анализа
        /// </summary>
        public DateTime AnalysisDateTime { get; set; }

        /// <summary>
        /// Тип образца (необязательно)
        /// </summary>
        public string SampleType { get; set; }

        /// <summary>
        /// UUID заявки (необязательно)
        /// </summary>
        public string Uuid { get; set; }

        /// <summary>
        /// Показатель -> значение
        /// </summary>
        public Dictionary<string, string> Results { get; set; } = new Dictionary<string, string>();
    }
}
