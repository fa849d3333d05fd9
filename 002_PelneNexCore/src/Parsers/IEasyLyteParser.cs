using PelneNex.Core.Models;

namespace PelneNex.Core.Parsers
{
    /// <summary>
    /// Интерфейс для парсинга текстовых данных от EasyLyte анализаторов
    /// </summary>
    public interface IEasyLyteParser
    {
        /// <summary>
        /// Парсит текстовые данные от EasyLyte в объект AnalysisResult
        /// </summary>
        /// <param name="textData">Текстовые данные от анализатора</param>
        /// <returns>Объект с результатами анализа</returns>
        AnalysisResult Parse(string textData);
    }
}
