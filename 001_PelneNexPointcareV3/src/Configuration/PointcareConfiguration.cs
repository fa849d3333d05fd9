using PelneNex.MindrayBC60R.Configuration;
using PelneNex.PointcareV3.Constants;

namespace PelneNex.PointcareV3.Configuration
{
    /// <summary>
    /// Configuration settings for the Pointcare analyzer.
    /// Inherits the analyzer, server and notification settings of MindrayBC60RConfiguration.
    /// </summary>
    public class PointcareConfiguration : MindrayBC60RConfiguration
    {
        /// <summary>
        /// Local port the Pointcare analyzer connects to.
        /// Default: 1080
        /// </summary>
        public int PointcareListenPort { get; set; } = PointcareConstants.DEFAULT_POINTCARE_LISTEN_PORT;

        /// <summary>
        /// The other defaults of the base equal those in PointcareConstants; this analyzer writes
        /// to its own database file.
        /// </summary>
        public PointcareConfiguration()
        {
            DatabasePath = "data/pointcare_client.db";
        }
    }
}
