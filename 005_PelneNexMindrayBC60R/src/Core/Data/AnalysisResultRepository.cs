/*
 * Stores analyzer results in SQLite and reads them back, using the DatabaseManager to open a new
 * connection for every call. A save runs in one transaction. It first removes the oldest header
 * row once the table holds 100 or more, then inserts the header into analysis_results and one
 * analysis_result_items row per analyte, and commits only if every step succeeds. The read methods
 * page through headers newest first, fetch one header by id, list a header's items in sequence
 * order, and count the headers. Errors are wrapped in a DatabaseException that carries a code, the
 * SQL text, the parameters and the database path.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Threading.Tasks;
using PelneNex.Core.Models;

namespace PelneNex.Core.Data
{
    /// <summary>
    /// Repository implementation for analysis result data access
    /// </summary>
    public class AnalysisResultRepository : IAnalysisResultRepository
    {
        /// <summary>
        /// Source of connections and of the path written into every DatabaseException. Each method
        /// opens its own connection through it and disposes that connection before returning.
        /// </summary>
        private readonly DatabaseManager _databaseManager;

        /// <summary>
        /// Initializes a new instance of AnalysisResultRepository
        /// </summary>
        /// <param name="databaseManager">Database manager for data access</param>
        public AnalysisResultRepository(DatabaseManager databaseManager)
        {
            // A missing manager fails at construction instead of at the first query.
            _databaseManager = databaseManager ?? throw new ArgumentNullException(nameof(databaseManager));
        }

        /// <summary>
        /// Format SQL parameters for logging purposes
        /// Truncates long string values to 100 characters
        /// </summary>
        /// <param name="command">SQL command to format parameters from</param>
        /// <returns>Formatted parameter string for logging</returns>
        private string FormatSqlParameters(SQLiteCommand command)
        {
            // Returns the literal "none" for a command with no parameters. The count and cleanup
            // error paths pass this same text by hand.
            if (command.Parameters == null || command.Parameters.Count == 0)
            {
                return "none";
            }

            var parameters = new System.Text.StringBuilder();
            // Builds name=value pairs joined by ", " in the order the parameters were added to the
            // command.
            foreach (SQLiteParameter param in command.Parameters)
            {
                if (parameters.Length > 0)
                {
                    parameters.Append(", ");
                }

                var value = param.Value;
                // Both null and DBNull print as NULL, because the insert code replaces null
                // optional fields with DBNull.Value.
                if (value == null || value == DBNull.Value)
                {
                    parameters.Append($"{param.ParameterName}=NULL");
                }
                else
                {
                    var strValue = value as string;
                    // Only string values are cut. A 150-character raw_data value shows its first
                    // 100 characters followed by ... (truncated). Non-string values such as
                    // DateTime print through their default ToString.
                    if (strValue != null && strValue.Length > 100)
                    {
                        parameters.Append($"{param.ParameterName}='{strValue.Substring(0, 100)}...' (truncated)");
                    }
                    else
                    {
                        parameters.Append($"{param.ParameterName}={value}");
                    }
                }
            }

            return parameters.ToString();
        }

        /// <summary>
        /// Saves analysis result with transaction support and auto-cleaning (max 100 records)
        /// </summary>
        /// <param name="result">Analysis result to save</param>
        /// <param name="sendResult">Send result information</param>
        /// <param name="equipmentId">Equipment identifier</param>
        /// <param name="rawData">Raw response data from equipment (optional)</param>
        /// <param name="hl7Message">HL7 message sent to server (optional)</param>
        /// <param name="ackResponse">ACK response received from server (optional)</param>
        /// <returns>ID of the saved analysis result</returns>
        public async Task<int> SaveAnalysisResultAsync(AnalysisResult result, SendResult sendResult, 
            string equipmentId, string rawData = null, string hl7Message = null, string ackResponse = null)
        {
            // Both checks run before any connection is opened, so bad input never starts a
            // transaction.
            if (result == null)
                throw new ArgumentNullException(nameof(result));
            if (string.IsNullOrEmpty(equipmentId))
                throw new ArgumentException("EquipmentId cannot be null or empty", nameof(equipmentId));

            // The same connection and transaction go to every helper, so the cleanup, the header
            // insert and the item inserts commit or roll back as one unit.
            using (var connection = _databaseManager.GetConnection())
            {
                using (var transaction = connection.BeginTransaction())
                {
                    try
                    {
                        // Check and clean old records if needed (max 100 records)
                        await CleanOldRecordsIfNeededAsync(connection, transaction);

                        // INSERT analysis result
                        int analysisResultId = await InsertAnalysisResultAsync(connection, transaction, result, 
                            sendResult, equipmentId, rawData, hl7Message, ackResponse);

                        // INSERT result items
                        if (result.Results != null && result.Results.Count > 0)
                        {
                            // Items need the id returned by the header insert, so they must come
                            // after it. A result whose Results dictionary is null or empty saves
                            // only the header row.
                            await InsertAnalysisResultItemsAsync(connection, transaction, analysisResultId, result.Results);
                        }

                        // Nothing is visible to other connections until this commit. The returned
                        // id is the key that GetAnalysisResultByIdAsync and
                        // GetAnalysisResultItemsAsync take.
                        transaction.Commit();
                        return analysisResultId;
                    }
                    catch (DatabaseException)
                    {
                        // Re-throw DatabaseException as-is
                        transaction.Rollback();
                        // The helpers already wrap their own failures with specific codes
                        // (ARRErr002, ARRErr003, ARRErr008). Those exceptions are rethrown after
                        // rollback without being wrapped again, so the more precise code is kept.
                        throw;
                    }
                    catch (Exception ex)
                    {
                        // Wrap other exceptions in DatabaseException
                        transaction.Rollback();
                        // Reached only by failures the helpers did not wrap, such as Commit
                        // throwing. The SQL here is a one-line copy of the header insert, kept for
                        // diagnostics only.
                        string sql = "INSERT INTO analysis_results (specimen_id, equipment_id, sample_type, received_datetime, raw_data, sent_datetime, hl7_message, ack_response) VALUES (@specimen_id, @equipment_id, @sample_type, @received_datetime, @raw_data, @sent_datetime, @hl7_message, @ack_response); SELECT last_insert_rowid();";
                        // Only the two identifying values are reported here, not the full
                        // parameter list.
                        string sqlParams = $"@specimen_id={result.SpecimenId ?? "null"}, @equipment_id={equipmentId}";
                        string dbPath = _databaseManager.DatabasePath;
                        string errorMsg = $"DB error while saving analysis result. specimenId={result.SpecimenId ?? "null"}, equipmentId={equipmentId}";
                        throw new DatabaseException("ARRErr001", errorMsg, sql, sqlParams, dbPath, ex);
                    }
                }
            }
        }

        /// <summary>
        /// Inserts analysis result record into database
        /// </summary>
        private async Task<int> InsertAnalysisResultAsync(SQLiteConnection connection, SQLiteTransaction transaction, 
            AnalysisResult result, SendResult sendResult, string equipmentId, string rawData, string hl7Message, string ackResponse)
        {
            // The trailing SELECT last_insert_rowid() runs on the same connection straight after
            // the INSERT, so ExecuteScalar returns the id of the new row.
            string sql = @"
                    INSERT INTO analysis_results 
                        (specimen_id, equipment_id, sample_type, received_datetime, raw_data, 
                         sent_datetime, hl7_message, ack_response)
                    VALUES 
                        (@specimen_id, @equipment_id, @sample_type, @received_datetime, @raw_data,
                         @sent_datetime, @hl7_message, @ack_response);
                    SELECT last_insert_rowid();";
            // Starts empty and is filled just before execution. An error while building the
            // command reports empty parameters, while an error from the query itself reports all
            // of them.
            string sqlParams = "";
            try
            {
                using (var command = new SQLiteCommand(sql, connection, transaction))
                {
                    command.Parameters.AddWithValue("@specimen_id", result.SpecimenId ?? (object)DBNull.Value);
                    command.Parameters.AddWithValue("@equipment_id", equipmentId);
                    command.Parameters.AddWithValue("@sample_type", result.SampleType ?? (object)DBNull.Value);
                    // This is the local time at insertion, not a time taken from the analyzer. The
                    // cleanup and the paged read both order by this column.
                    command.Parameters.AddWithValue("@received_datetime", DateTime.Now);
                    command.Parameters.AddWithValue("@raw_data", rawData ?? (object)DBNull.Value);
                    // Only whether sendResult is present matters. A non-null value stamps the
                    // current time, and none of its contents are stored.
                    command.Parameters.AddWithValue("@sent_datetime", sendResult != null ? (object)DateTime.Now : DBNull.Value);
                    command.Parameters.AddWithValue("@hl7_message", hl7Message ?? (object)DBNull.Value);
                    command.Parameters.AddWithValue("@ack_response", ackResponse ?? (object)DBNull.Value);

                    sqlParams = FormatSqlParameters(command);
                    // ExecuteScalar is synchronous, so Task.Run moves it onto a thread pool thread
                    // and the awaiting caller is not blocked. Convert.ToInt32 narrows the 64-bit
                    // rowid to int.
                    int resultId = await Task.Run(() => Convert.ToInt32(command.ExecuteScalar()));
                    return resultId;
                }
            }
            catch (DatabaseException)
            {
                // A DatabaseException raised inside the try passes through unchanged instead of
                // being wrapped a second time. The same pattern repeats in every method below.
                throw;
            }
            catch (Exception ex)
            {
                string dbPath = _databaseManager.DatabasePath;
                string errorMsg = $"DB error while inserting analysis result. specimenId={result.SpecimenId ?? "null"}";
                throw new DatabaseException("ARRErr002", errorMsg, sql, sqlParams, dbPath, ex);
            }
        }

        /// <summary>
        /// Inserts analysis result items into database
        /// </summary>
        private async Task InsertAnalysisResultItemsAsync(SQLiteConnection connection, SQLiteTransaction transaction, 
            int analysisResultId, Dictionary<string, string> results)
        {
            string sql = @"
                    INSERT INTO analysis_result_items 
                        (analysis_result_id, analyte_code, analyte_value, sequence_number)
                    VALUES 
                        (@analysis_result_id, @analyte_code, @analyte_value, @sequence_number);";
            try
            {
                // Numbers start at 1 and follow the order the dictionary enumerates. Entries
                // enumerated as WBC, RBC, HGB get 1, 2 and 3, and GetAnalysisResultItemsAsync
                // later sorts by these numbers.
                int sequenceNumber = 1;
                foreach (var kvp in results)
                {
                    // Each analyte gets a fresh command, all on the shared transaction. A failure
                    // on any item propagates, and SaveAnalysisResultAsync then rolls back the
                    // header as well.
                    using (var command = new SQLiteCommand(sql, connection, transaction))
                    {
                        command.Parameters.AddWithValue("@analysis_result_id", analysisResultId);
                        command.Parameters.AddWithValue("@analyte_code", kvp.Key);
                        // The value is stored as given. The column is NOT NULL, so a null analyte
                        // value makes this insert fail and the whole save roll back.
                        command.Parameters.AddWithValue("@analyte_value", kvp.Value);
                        command.Parameters.AddWithValue("@sequence_number", sequenceNumber);

                        await Task.Run(() => command.ExecuteNonQuery());
                        sequenceNumber++;
                    }
                }
            }
            catch (DatabaseException)
            {
                throw;
            }
            catch (Exception ex)
            {
                // Reports the result id and the item count rather than each item's values.
                string sqlParams = $"@analysis_result_id={analysisResultId}, count={results.Count}";
                string dbPath = _databaseManager.DatabasePath;
                string errorMsg = $"DB error while inserting analysis result items. analysisResultId={analysisResultId}";
                throw new DatabaseException("ARRErr003", errorMsg, sql, sqlParams, dbPath, ex);
            }
        }

        /// <summary>
        /// Cleans old records if total count is 100 or more
        /// Deletes the oldest records in order: items, then result
        /// </summary>
        private async Task CleanOldRecordsIfNeededAsync(SQLiteConnection connection, SQLiteTransaction transaction)
        {
            try
            {
                // Count total records
                string countSql = "SELECT COUNT(*) FROM analysis_results;";
                int count;
                using (var countCommand = new SQLiteCommand(countSql, connection, transaction))
                {
                    // The count runs inside the save's transaction, so it sees the same state the
                    // following insert will change.
                    count = await Task.Run(() => Convert.ToInt32(countCommand.ExecuteScalar()));
                }

                // If count < 100, no cleanup needed
                if (count < 100)
                {
                    // With 99 rows this returns, and the save brings the table to 100. With
                    // exactly 100 rows, the code below removes one and the insert brings the count
                    // back to 100. Each call deletes at most one row.
                    return;
                }

                // Get oldest record ID
                string selectOldestSql = @"
                        SELECT id FROM analysis_results 
                        ORDER BY received_datetime ASC 
                        LIMIT 1;";
                // "Oldest" is decided by received_datetime, the local time of insertion, not by
                // id.
                int oldestId;
                using (var selectCommand = new SQLiteCommand(selectOldestSql, connection, transaction))
                {
                    var result = await Task.Run(() => selectCommand.ExecuteScalar());
                    // The count is at least 100 at this point, so the query returns a row to
                    // convert.
                    oldestId = Convert.ToInt32(result);
                }

                // Delete in correct order: items → result

                // 1. Delete items
                string deleteItemsSql = "DELETE FROM analysis_result_items WHERE analysis_result_id = @id;";
                // Items are removed before their header, so no item row is left pointing at a
                // deleted analysis_results id.
                using (var deleteItemsCommand = new SQLiteCommand(deleteItemsSql, connection, transaction))
                {
                    deleteItemsCommand.Parameters.AddWithValue("@id", oldestId);
                    await Task.Run(() => deleteItemsCommand.ExecuteNonQuery());
                }

                // 2. Delete result
                string deleteResultSql = "DELETE FROM analysis_results WHERE id = @id;";
                using (var deleteResultCommand = new SQLiteCommand(deleteResultSql, connection, transaction))
                {
                    deleteResultCommand.Parameters.AddWithValue("@id", oldestId);
                    await Task.Run(() => deleteResultCommand.ExecuteNonQuery());
                }
            }
            catch (DatabaseException)
            {
                throw;
            }
            catch (Exception ex)
            {
                // The catch does not track which statement failed, so one descriptive string
                // stands in for all of them.
                string sql = "SELECT COUNT(*) FROM analysis_results; or DELETE FROM analysis_results WHERE id = (SELECT id FROM analysis_results ORDER BY received_datetime ASC LIMIT 1);";
                string dbPath = _databaseManager.DatabasePath;
                string errorMsg = "DB error while cleaning old records";
                throw new DatabaseException("ARRErr008", errorMsg, sql, "none", dbPath, ex);
            }
        }

        /// <summary>
        /// Gets analysis results with pagination
        /// </summary>
        /// <param name="page">Page number (1-based)</param>
        /// <param name="pageSize">Number of records per page</param>
        /// <returns>List of analysis result DTOs</returns>
        public async Task<List<AnalysisResultDto>> GetAnalysisResultsAsync(int page, int pageSize)
        {
            // Both checks run before any connection opens. Page numbers start at 1.
            if (page < 1)
                throw new ArgumentException("Page must be >= 1", nameof(page));
            if (pageSize < 1)
                throw new ArgumentException("PageSize must be >= 1", nameof(pageSize));

            try
            {
                var results = new List<AnalysisResultDto>();

                using (var connection = _databaseManager.GetConnection())
                {
                    string sql = @"
                        SELECT id, specimen_id, equipment_id, sample_type, received_datetime, 
                               raw_data, sent_datetime, hl7_message, ack_response
                        FROM analysis_results
                        ORDER BY received_datetime DESC
                        LIMIT @limit OFFSET @offset;";
                    // For example, page 3 with pageSize 20 gives offset 40, which returns rows 41
                    // to 60 counted from the newest.
                    int offset = (page - 1) * pageSize;

                    using (var command = new SQLiteCommand(sql, connection))
                    {
                        command.Parameters.AddWithValue("@limit", pageSize);
                        command.Parameters.AddWithValue("@offset", offset);

                        // ExecuteReader runs on the thread pool, and rows are then pulled with the
                        // reader's ReadAsync.
                        using (var reader = await Task.Run(() => command.ExecuteReader()))
                        {
                            while (await reader.ReadAsync())
                            {
                                // Column indexes follow the SELECT list. Nullable text columns map
                                // to null and sent_datetime maps to a null DateTime?. equipment_id
                                // and received_datetime are read directly because the schema
                                // declares them NOT NULL.
                                var dto = new AnalysisResultDto
                                {
                                    Id = reader.GetInt32(0),
                                    SpecimenId = reader.IsDBNull(1) ? null : reader.GetString(1),
                                    EquipmentId = reader.GetString(2),
                                    SampleType = reader.IsDBNull(3) ? null : reader.GetString(3),
                                    ReceivedDateTime = reader.GetDateTime(4),
                                    RawData = reader.IsDBNull(5) ? null : reader.GetString(5),
                                    SentDateTime = reader.IsDBNull(6) ? (DateTime?)null : reader.GetDateTime(6),
                                    Hl7Message = reader.IsDBNull(7) ? null : reader.GetString(7),
                                    AckResponse = reader.IsDBNull(8) ? null : reader.GetString(8)
                                };
                                results.Add(dto);
                            }
                        }
                    }
                }

                // A page past the last row returns an empty list rather than an error.
                return results;
            }
            catch (DatabaseException)
            {
                throw;
            }
            catch (Exception ex)
            {
                string sql = "SELECT id, specimen_id, equipment_id, sample_type, received_datetime, raw_data, sent_datetime, hl7_message, ack_response FROM analysis_results ORDER BY received_datetime DESC LIMIT @limit OFFSET @offset;";
                // The offset is recomputed here because the local variable from the try block is
                // out of scope in the catch.
                string sqlParams = $"@limit={pageSize}, @offset={(page - 1) * pageSize}";
                string dbPath = _databaseManager.DatabasePath;
                string errorMsg = $"DB error while getting analysis results. page={page}, pageSize={pageSize}";
                throw new DatabaseException("ARRErr004", errorMsg, sql, sqlParams, dbPath, ex);
            }
        }

        /// <summary>
        /// Gets an analysis result by ID
        /// </summary>
        /// <param name="id">Analysis result ID</param>
        /// <returns>Analysis result DTO, null if not found</returns>
        public async Task<AnalysisResultDto> GetAnalysisResultByIdAsync(int id)
        {
            try
            {
                using (var connection = _databaseManager.GetConnection())
                {
                    string sql = @"
                        SELECT id, specimen_id, equipment_id, sample_type, received_datetime, 
                               raw_data, sent_datetime, hl7_message, ack_response
                        FROM analysis_results
                        WHERE id = @id;";

                    using (var command = new SQLiteCommand(sql, connection))
                    {
                        command.Parameters.AddWithValue("@id", id);

                        using (var reader = await Task.Run(() => command.ExecuteReader()))
                        {
                            // Only the first row is read. id is the primary key, so at most one
                            // row can match.
                            if (await reader.ReadAsync())
                            {
                                var dto = new AnalysisResultDto
                                {
                                    Id = reader.GetInt32(0),
                                    SpecimenId = reader.IsDBNull(1) ? null : reader.GetString(1),
                                    EquipmentId = reader.GetString(2),
                                    SampleType = reader.IsDBNull(3) ? null : reader.GetString(3),
                                    ReceivedDateTime = reader.GetDateTime(4),
                                    RawData = reader.IsDBNull(5) ? null : reader.GetString(5),
                                    SentDateTime = reader.IsDBNull(6) ? (DateTime?)null : reader.GetDateTime(6),
                                    Hl7Message = reader.IsDBNull(7) ? null : reader.GetString(7),
                                    AckResponse = reader.IsDBNull(8) ? null : reader.GetString(8)
                                };
                                return dto;
                            }
                        }
                    }
                }
                // Reached when no row has this id. Null signals "not found" instead of an
                // exception.
                return null;
            }
            catch (DatabaseException)
            {
                throw;
            }
            catch (Exception ex)
            {
                string sql = "SELECT id, specimen_id, equipment_id, sample_type, received_datetime, raw_data, sent_datetime, hl7_message, ack_response FROM analysis_results WHERE id = @id;";
                string sqlParams = $"@id={id}";
                string dbPath = _databaseManager.DatabasePath;
                string errorMsg = $"DB error while getting analysis result by id. id={id}";
                throw new DatabaseException("ARRErr005", errorMsg, sql, sqlParams, dbPath, ex);
            }
        }

        /// <summary>
        /// Gets analysis result items for a specific result
        /// </summary>
        /// <param name="analysisResultId">Analysis result ID</param>
        /// <returns>List of analysis result item DTOs</returns>
        public async Task<List<AnalysisResultItemDto>> GetAnalysisResultItemsAsync(int analysisResultId)
        {
            try
            {
                var items = new List<AnalysisResultItemDto>();

                using (var connection = _databaseManager.GetConnection())
                {
                    string sql = @"
                        SELECT id, analysis_result_id, analyte_code, analyte_value, sequence_number
                        FROM analysis_result_items
                        WHERE analysis_result_id = @analysis_result_id
                        ORDER BY sequence_number ASC;";

                    using (var command = new SQLiteCommand(sql, connection))
                    {
                        command.Parameters.AddWithValue("@analysis_result_id", analysisResultId);

                        using (var reader = await Task.Run(() => command.ExecuteReader()))
                        {
                            // Rows arrive ordered by sequence_number, which gives back the
                            // enumeration order used when the items were saved.
                            while (await reader.ReadAsync())
                            {
                                // sequence_number may be null in the schema, so it maps to int?.
                                // The analyte code and value are NOT NULL and are read directly.
                                var item = new AnalysisResultItemDto
                                {
                                    Id = reader.GetInt32(0),
                                    AnalysisResultId = reader.GetInt32(1),
                                    AnalyteCode = reader.GetString(2),
                                    AnalyteValue = reader.GetString(3),
                                    SequenceNumber = reader.IsDBNull(4) ? (int?)null : reader.GetInt32(4)
                                };
                                items.Add(item);
                            }
                        }
                    }
                }

                // Returns an empty list when the result id has no items or does not exist.
                return items;
            }
            catch (DatabaseException)
            {
                throw;
            }
            catch (Exception ex)
            {
                string sql = "SELECT id, analysis_result_id, analyte_code, analyte_value, sequence_number FROM analysis_result_items WHERE analysis_result_id = @analysis_result_id ORDER BY sequence_number ASC;";
                string sqlParams = $"@analysis_result_id={analysisResultId}";
                string dbPath = _databaseManager.DatabasePath;
                string errorMsg = $"DB error while getting analysis result items. analysisResultId={analysisResultId}";
                throw new DatabaseException("ARRErr006", errorMsg, sql, sqlParams, dbPath, ex);
            }
        }

        /// <summary>
        /// Gets total count of analysis results
        /// </summary>
        /// <returns>Total count of results</returns>
        public async Task<int> GetTotalCountAsync()
        {
            try
            {
                // Counts header rows only, not items. The count runs on its own connection outside
                // any transaction, so a save in progress on another connection is included only
                // after it commits.
                using (var connection = _databaseManager.GetConnection())
                {
                    string sql = "SELECT COUNT(*) FROM analysis_results;";
                    using (var command = new SQLiteCommand(sql, connection))
                    {
                        int count = await Task.Run(() => Convert.ToInt32(command.ExecuteScalar()));
                        return count;
                    }
                }
            }
            catch (DatabaseException)
            {
                throw;
            }
            catch (Exception ex)
            {
                string sql = "SELECT COUNT(*) FROM analysis_results;";
                string dbPath = _databaseManager.DatabasePath;
                string errorMsg = "DB error while getting total count";
                throw new DatabaseException("ARRErr007", errorMsg, sql, "none", dbPath, ex);
            }
        }
    }
}
