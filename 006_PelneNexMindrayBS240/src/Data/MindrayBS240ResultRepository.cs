using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Globalization;
using System.Text;
using System.Threading.Tasks;
using PelneNex.Core.Data;
using PelneNex.Core.Models;
using PelneNex.MindrayBS240.Hl7;

namespace PelneNex.MindrayBS240.Data
{
    /// <summary>
    /// Mindray BS-240-specific repository for saving analysis results.
    /// Wraps the base analysis result repository and adds URIT/UUID/message_control_id metadata.
    /// </summary>
    public class MindrayBS240ResultRepository
    {
        private readonly IAnalysisResultRepository _baseRepository;
        private readonly DatabaseManager _databaseManager;
        /// <summary>
        /// The program's metadata table, {prefix}_result_metadata.
        /// </summary>
        private readonly string _metadataTable;

        public MindrayBS240ResultRepository(
            IAnalysisResultRepository baseRepository,
            DatabaseManager databaseManager)
            : this(baseRepository, databaseManager, "mindraybs240") { }

        protected MindrayBS240ResultRepository(
            IAnalysisResultRepository baseRepository,
            DatabaseManager databaseManager,
            string tablePrefix)
        {
            if (baseRepository == null)
                throw new ArgumentNullException(nameof(baseRepository));
            if (databaseManager == null)
                throw new ArgumentNullException(nameof(databaseManager));

            _baseRepository = baseRepository;
            _databaseManager = databaseManager;
            _metadataTable = tablePrefix + "_result_metadata";
        }

        /// <summary>
        /// Formats SQL parameters for logging.
        /// </summary>
        private string FormatSqlParameters(SQLiteCommand command)
        {
            if (command.Parameters == null || command.Parameters.Count == 0)
                return "none";

            var parameterList = new StringBuilder();
            foreach (SQLiteParameter param in command.Parameters)
            {
                if (parameterList.Length > 0)
                    parameterList.Append(", ");

                object value = param.Value;
                if (value == null || value == DBNull.Value)
                {
                    parameterList.Append($"{param.ParameterName}=NULL");
                }
                else if (value is string strValue && strValue.Length > 100)
                {
                    parameterList.Append($"{param.ParameterName}='{strValue.Substring(0, 100)}...' (truncated)");
                }
                else
                {
                    parameterList.Append($"{param.ParameterName}={value}");
                }
            }

            return parameterList.ToString();
        }

        /// <summary>
        /// Saves an analysis result from OBX parser (OMI_O36) to database.
        /// Converts ObxResult to OulR22Result and calls SaveMindrayBS240ResultAsync.
        /// </summary>
        public async Task<int> SaveObxResultAsync(ObxResult obxResult, string equipmentId, byte[] rawHl7Message, byte[] ackResponse)
        {
            if (obxResult == null) throw new ArgumentNullException(nameof(obxResult));

            string hl7Str = rawHl7Message != null ? Encoding.UTF8.GetString(rawHl7Message) : null;
            long uid = obxResult.UritId;
            // The sample ID is used only when the parsed URIT id is 0. For example, SampleId "
            // 1234 " becomes uid 1234, while "A12" leaves uid at 0.
            if (uid == 0 && !string.IsNullOrEmpty(obxResult.SampleId))
            {
                // InvariantCulture with NumberStyles.Integer accepts an optional sign and
                // surrounding whitespace but no group separators, so "1,234" does not parse.
                if (long.TryParse((obxResult.SampleId ?? "").Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out long parsed))
                    uid = parsed;
            }

            string specimenUuid = !string.IsNullOrWhiteSpace(obxResult.Uuid) ? obxResult.Uuid.Trim() : null;
            var oulResult = new OulR22Result
            {
                Uuid = specimenUuid ?? (uid > 0 ? uid.ToString() : obxResult.SampleId),
                UritId = uid,
                Results = obxResult.Results ?? new Dictionary<string, string>(),
                MessageControlId = MindrayBS240Hl7Parser.ExtractMessageId(hl7Str ?? "")
            };

            // The metadata insert happens after the base save, on a separate connection. If it
            // fails, the analysis_results row is already stored and a DatabaseException is thrown
            // anyway.
            return await SaveMindrayBS240ResultAsync(oulResult, equipmentId, rawHl7Message, ackResponse);
        }

        /// <summary>
        /// Saves Mindray BS-240 analysis result with URIT/UUID metadata.
        /// </summary>
        public async Task<int> SaveMindrayBS240ResultAsync(
            OulR22Result oulResult,
            string equipmentId,
            byte[] rawHl7Message,
            byte[] ackResponse)
        {
            if (oulResult == null)
                throw new ArgumentNullException(nameof(oulResult));

            // Convert OulR22Result to AnalysisResult
            var analysisResult = new AnalysisResult
            {
                SpecimenId = oulResult.Uuid,
                SampleType = "Serum", // BS-240 serum analysis
                AnalysisDateTime = DateTime.Now,
                Results = oulResult.Results ?? new Dictionary<string, string>()
            };

            // Create SendResult from ACK response
            var sendResult = new SendResult
            {
                Success = true,
                Status = AckStatus.Accept, // ACK was already sent
                Message = "Result received from analyzer",
                RawAck = ackResponse != null ? Encoding.UTF8.GetString(ackResponse) : null,
                AckControlId = oulResult.MessageControlId
            };

            // Save using base repository
            int resultId = await _baseRepository.SaveAnalysisResultAsync(
                analysisResult,
                sendResult,
                equipmentId,
                rawHl7Message != null ? Encoding.UTF8.GetString(rawHl7Message) : null,
                rawHl7Message != null ? Encoding.UTF8.GetString(rawHl7Message) : null,
                sendResult.RawAck);

            // Save Mindray BS-240-specific metadata
            await SaveMindrayBS240MetadataAsync(resultId, oulResult);

            return resultId;
        }

        /// <summary>
        /// Saves raw HL7 message even when parsing fails.
        /// Creates a record with metadata for debugging purposes.
        /// If there are already 100 or more parse-error records, removes the oldest of them before adding;
        /// regular analysis results are never removed for it.
        /// </summary>
        public async Task<int> SaveRawDataOnParseErrorAsync(
            byte[] rawHl7Message,
            string equipmentId,
            Exception parseException)
        {
            // Rejecting empty input here stops a record with nothing to debug from taking a slot
            // in the 100-row cap.
            if (rawHl7Message == null || rawHl7Message.Length == 0)
                throw new ArgumentException("Raw HL7 message is empty", nameof(rawHl7Message));

            // SQL statement for error reporting
            string sql = @"
                        INSERT INTO analysis_results 
                            (specimen_id, equipment_id, sample_type, received_datetime, raw_data, 
                             hl7_message, sent_datetime)
                        VALUES 
                            (@specimen_id, @equipment_id, @sample_type, @received_datetime, @raw_data,
                             @hl7_message, NULL);
                        SELECT last_insert_rowid();";
            // This value is set only once the parameters are bound. If the connection or cleanup
            // fails, the thrown error carries an empty parameter string.
            string sqlParams = "";

            try
            {
                using (var connection = _databaseManager.GetConnection())
                {
                    // Cleanup and insert share one transaction, so the oldest record is removed
                    // only if the new one is committed. Disposing without Commit rolls the delete
                    // back.
                    using (var transaction = connection.BeginTransaction())
                    {
                        // Check and clean old records if needed (max 100 records)
                        await CleanOldRecordsIfNeededAsync(connection, transaction);

                        // Convert raw data to string
                        string rawDataString = System.Text.Encoding.UTF8.GetString(rawHl7Message);

                        // Get parse error message (safe access to exception message)
                        string errorMessage = parseException != null 
                            ? "Parse error: " + parseException.Message 
                            : "Unknown parse error";

                        using (var command = new SQLiteCommand(sql, connection, transaction))
                        {
                            // Use a special specimen_id to indicate parse error
                            command.Parameters.AddWithValue("@specimen_id", $"PARSE_ERROR_{DateTime.Now:yyyyMMddHHmmss}");
                            command.Parameters.AddWithValue("@equipment_id", equipmentId);
                            command.Parameters.AddWithValue("@sample_type", "Unknown");
                            command.Parameters.AddWithValue("@received_datetime", DateTime.Now);
                            // Store the parse error message and raw data in raw_data field
                            command.Parameters.AddWithValue("@raw_data", errorMessage + "\n\n" + rawDataString);
                            // Do NOT set sent_datetime — this record failed processing, not sent

                            // Store raw HL7 in hl7_message field
                            command.Parameters.AddWithValue("@hl7_message", rawDataString);

                            // Store SQL parameters for error reporting
                            sqlParams = FormatSqlParameters(command);

                            // Execute and get the ID
                            var result = await Task.Run(() => command.ExecuteScalar());
                            // last_insert_rowid is a 64-bit value, so Convert.ToInt32 throws
                            // OverflowException once ids pass Int32.MaxValue. That error is then
                            // wrapped as CRRErr001.
                            int resultId = Convert.ToInt32(result);

                            // Commit transaction
                            transaction.Commit();

                            return resultId;
                        }
                    }
                }
            }
            catch (DatabaseException)
            {
                // Rethrow DatabaseException from nested methods as-is (preserve original error code)
                throw;
            }
            catch (Exception ex)
            {
                // Handle exceptions from DatabaseManager.GetConnection() or other non-database exceptions
                string dbPath = _databaseManager.DatabasePath;
                string errorMsg = $"DB error while saving raw data on parse error. equipmentId={equipmentId}";
                // CRRErr001 marks a failure in this method. A DatabaseException raised by the
                // cleanup keeps its own CRRErr003 code, because of the rethrow above.
                throw new DatabaseException("CRRErr001", errorMsg, sql, sqlParams, dbPath, ex);
            }
        }

        /// <summary>
        /// Checks if the parse-error records (specimen_id PARSE_ERROR_...) are fewer than 100, and if not,
        /// removes the oldest of them.
        /// </summary>
        private async Task CleanOldRecordsIfNeededAsync(SQLiteConnection connection, SQLiteTransaction transaction)
        {
            try
            {
                // Check current parse-error records count
                string countSql = "SELECT COUNT(*) FROM analysis_results WHERE specimen_id LIKE @parse_error;";
                int count;
                using (var countCommand = new SQLiteCommand(countSql, connection, transaction))
                {
                    countCommand.Parameters.AddWithValue("@parse_error", "PARSE_ERROR_%");
                    count = await Task.Run(() => Convert.ToInt32(countCommand.ExecuteScalar()));
                }

                // If parse-error records count is 100 or more, remove the oldest one
                if (count >= 100)
                {
                    // Find the oldest parse-error record (by received_datetime)
                    string selectOldestSql = @"
                        SELECT id FROM analysis_results 
                        WHERE specimen_id LIKE @parse_error
                        ORDER BY received_datetime ASC 
                        LIMIT 1;";

                    int oldestId;
                    using (var selectCommand = new SQLiteCommand(selectOldestSql, connection, transaction))
                    {
                        selectCommand.Parameters.AddWithValue("@parse_error", "PARSE_ERROR_%");
                        var result = await Task.Run(() => selectCommand.ExecuteScalar());
                        oldestId = Convert.ToInt32(result);
                    }

                    // Delete the oldest record and its related data
                    // First delete metadata
                    string deleteMetadataSql = $"DELETE FROM {_metadataTable} WHERE analysis_result_id = @id;";
                    using (var deleteMetadataCommand = new SQLiteCommand(deleteMetadataSql, connection, transaction))
                    {
                        deleteMetadataCommand.Parameters.AddWithValue("@id", oldestId);
                        await Task.Run(() => deleteMetadataCommand.ExecuteNonQuery());
                    }

                    // Then delete items
                    string deleteItemsSql = "DELETE FROM analysis_result_items WHERE analysis_result_id = @id;";
                    using (var deleteItemsCommand = new SQLiteCommand(deleteItemsSql, connection, transaction))
                    {
                        deleteItemsCommand.Parameters.AddWithValue("@id", oldestId);
                        await Task.Run(() => deleteItemsCommand.ExecuteNonQuery());
                    }

                    // Finally delete the result itself
                    string deleteResultSql = "DELETE FROM analysis_results WHERE id = @id;";
                    using (var deleteResultCommand = new SQLiteCommand(deleteResultSql, connection, transaction))
                    {
                        deleteResultCommand.Parameters.AddWithValue("@id", oldestId);
                        await Task.Run(() => deleteResultCommand.ExecuteNonQuery());
                    }
                }
            }
            catch (DatabaseException)
            {
                // Rethrow DatabaseException from nested methods as-is (preserve original error code)
                throw;
            }
            catch (Exception ex)
            {
                // Handle exceptions from ExecuteScalar or other non-database exceptions
                string sql = "SELECT COUNT(*) FROM analysis_results WHERE specimen_id LIKE @parse_error; or DELETE FROM analysis_results WHERE id = (SELECT id FROM analysis_results WHERE specimen_id LIKE @parse_error ORDER BY received_datetime ASC LIMIT 1);";
                string dbPath = _databaseManager.DatabasePath;
                string errorMsg = $"DB error while cleaning old records";
                throw new DatabaseException("CRRErr003", errorMsg, sql, "none", dbPath, ex);
            }
        }

        /// <summary>
        /// Saves Mindray BS-240-specific metadata (URIT_ID, UUID, message_control_id).
        /// </summary>
        private async Task SaveMindrayBS240MetadataAsync(int analysisResultId, OulR22Result oulResult)
        {
            // INSERT OR REPLACE overwrites any existing metadata row for the same
            // analysis_result_id, so saving again for one result keeps a single row.
            string sql = $@"
                        INSERT OR REPLACE INTO {_metadataTable} 
                            (analysis_result_id, uuid, urit_id, message_control_id)
                        VALUES 
                            (@analysis_result_id, @uuid, @urit_id, @message_control_id);";
            string sqlParams = "";

            try
            {
                using (var connection = _databaseManager.GetConnection())
                {
                    using (var command = new SQLiteCommand(sql, connection))
                    {
                        command.Parameters.AddWithValue("@analysis_result_id", analysisResultId);
                        command.Parameters.AddWithValue("@uuid", oulResult.Uuid ?? (object)DBNull.Value);
                        // A UritId of 0 or less is stored as NULL rather than as a number. This
                        // matches the fallback above, where a uid of 0 means no URIT id was known.
                        command.Parameters.AddWithValue("@urit_id", oulResult.UritId > 0 
                            ? (object)oulResult.UritId 
                            : DBNull.Value);
                        command.Parameters.AddWithValue("@message_control_id", oulResult.MessageControlId ?? (object)DBNull.Value);

                        // Format SQL parameters for error reporting
                        sqlParams = FormatSqlParameters(command);

                        await Task.Run(() => command.ExecuteNonQuery());
                    }
                }
            }
            catch (DatabaseException)
            {
                // Rethrow DatabaseException from nested methods as-is (preserve original error code)
                throw;
            }
            catch (Exception ex)
            {
                // Handle exceptions from DatabaseManager.GetConnection() or other non-database exceptions
                string dbPath = _databaseManager.DatabasePath;
                string errorMsg = $"DB error while saving Mindray BS-240 metadata. analysisResultId={analysisResultId}, uuid={oulResult.Uuid ?? "null"}";
                throw new DatabaseException("CRRErr002", errorMsg, sql, sqlParams, dbPath, ex);
            }
        }
    }
}
