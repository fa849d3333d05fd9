using PelneNex.Core.Data;
using PelneNex.MindrayBS240.Data;

namespace PelneNex.PointcareV3.Data
{
    /// <summary>
    /// Saves Pointcare results exactly as the BS-240 repository does, with metadata in pointcare_result_metadata.
    /// </summary>
    public class PointcareResultRepository : MindrayBS240ResultRepository
    {
        public PointcareResultRepository(IAnalysisResultRepository baseRepository, PointcareDatabaseManager databaseManager)
            : base(baseRepository, databaseManager, "pointcare") { }
    }
}
