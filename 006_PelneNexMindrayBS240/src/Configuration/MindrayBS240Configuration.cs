using PelneNex.MindrayBC60R.Configuration;

namespace PelneNex.MindrayBS240.Configuration
{
    /// <summary>
    /// Configuration settings for the Mindray BS-240 analyzer.
    /// Inherits the analyzer, server and notification settings of MindrayBC60RConfiguration and adds the BS-240 ones.
    /// </summary>
    public class MindrayBS240Configuration : MindrayBC60RConfiguration
    {
        /// <summary>
        /// Local listen port for receiving analyzer connections when in "listen" mode.
        /// Default: 1080
        /// </summary>
        public int MindrayBS240ListenPort { get; set; } = 1080;

        /// <summary>
        /// Turn negative OBX result values into positive ones before sending to the server.
        /// </summary>
        public bool NormalizeNegativeResults { get; set; }

        /// <summary>
        /// Write the HL7 exchange with the analyzer to a daily traffic log.
        /// </summary>
        public bool EnableAnalyzerTrafficLog { get; set; }

        /// <summary>
        /// Folder of the traffic log; null means "logs" beside the program.
        /// </summary>
        public string AnalyzerTrafficLogDirectory { get; set; }

        /// <summary>
        /// This analyzer writes to its own database file unless the path is set afterwards.
        /// </summary>
        public MindrayBS240Configuration()
        {
            DatabasePath = "data/mindraybs240_client.db";
        }
    }
}
