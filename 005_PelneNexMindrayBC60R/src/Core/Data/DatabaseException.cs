using System;

namespace PelneNex.Core.Data
{
    /// <summary>
    /// Custom exception for database operation errors
    /// Includes error code, SQL query information, and database path
    /// </summary>
    public class DatabaseException : Exception
    {
        /// <summary>
        /// Gets the error code (e.g., "ARRErr001", "ARRErr002")
        /// </summary>
        public string ErrorCode { get; }

        /// <summary>
        /// Gets the SQL query that caused the error
        /// </summary>
        public string SqlQuery { get; }

        /// <summary>
        /// Gets the SQL parameters used in the query
        /// </summary>
        public string SqlParameters { get; }

        /// <summary>
        /// Gets the database file path
        /// </summary>
        public string DatabasePath { get; }

        /// <summary>
        /// Initializes a new instance of DatabaseException
        /// </summary>
        /// <param name="errorCode">Error code</param>
        /// <param name="message">Error message</param>
        /// <param name="sqlQuery">SQL query that caused the error</param>
        /// <param name="sqlParameters">SQL parameters</param>
        /// <param name="databasePath">Database file path</param>
        /// <param name="innerException">Inner exception</param>
        public DatabaseException(string errorCode, string message, string sqlQuery, string sqlParameters, string databasePath, Exception innerException)
            : base(message, innerException)
        {
            // Only the error code is required. The SQL, parameters and path may be null, and each
            // is left out of the extended message when null or empty.
            ErrorCode = errorCode ?? throw new ArgumentNullException(nameof(errorCode));
            SqlQuery = sqlQuery;
            SqlParameters = sqlParameters;
            DatabasePath = databasePath;
        }

        /// <summary>
        /// Gets a formatted error message including all details
        /// </summary>
        /// <returns>Formatted error message</returns>
        public string GetExtendedMessage()
        {
            var sb = new System.Text.StringBuilder();
            // The extended message lists the code and message first, then one line each for SQL,
            // parameters, database path and the inner exception message, in that order.
            sb.Append($"[{ErrorCode}] {Message}");
            
            if (!string.IsNullOrEmpty(SqlQuery))
            {
                sb.Append($"\nSQL: {SqlQuery}");
            }
            
            if (!string.IsNullOrEmpty(SqlParameters))
            {
                sb.Append($"\nParameters: {SqlParameters}");
            }
            
            if (!string.IsNullOrEmpty(DatabasePath))
            {
                sb.Append($"\nDatabase: {DatabasePath}");
            }
            
            if (InnerException != null)
            {
                // Only the inner exception's message is included, not its stack trace or its own
                // inner exceptions.
                sb.Append($"\nInner Exception: {InnerException.Message}");
            }
            
            return sb.ToString();
        }
    }
}
