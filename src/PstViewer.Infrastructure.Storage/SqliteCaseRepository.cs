using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Microsoft.Data.Sqlite;
using PstViewer.Application;
using PstViewer.Contracts;
using PstViewer.Domain;

namespace PstViewer.Infrastructure.Storage
{
    public sealed class SqliteCaseRepositoryFactory : ICaseRepositoryFactory
    {
        private readonly IDiagnosticLogger _logger;

        public SqliteCaseRepositoryFactory(IDiagnosticLogger logger)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        public ICaseRepository Create(string caseRoot)
        {
            return new SqliteCaseRepository(Path.Combine(caseRoot, "CaseIndex.db"), _logger);
        }
    }

    /// <summary>
    /// One SQLite database a case. Every call takes the same lock, because the indexer writes
    /// batches from worker threads while the screens read.
    /// </summary>
    public sealed class SqliteCaseRepository : ICaseRepository
    {
        private const string MessageColumns = "m.id, m.source_id, m.folder_key, m.folder_path, m.category, m.item_class, m.subject, m.from_name, m.from_address, m.to_line, m.cc_line, m.sent_utc, m.received_utc, m.body_text, m.body_text_path, m.body_html_path, m.attachment_count, m.size_bytes, m.review_state, m.is_bookmarked, m.tags, m.notes";
        private const string Schema = @"
CREATE TABLE IF NOT EXISTS cases (id TEXT PRIMARY KEY, name TEXT, reference TEXT, owner TEXT, description TEXT, root_path TEXT, status TEXT, created_utc TEXT, modified_utc TEXT);
CREATE TABLE IF NOT EXISTS sources (id TEXT PRIMARY KEY, case_id TEXT, display_name TEXT, original_path TEXT, working_path TEXT, original_sha256 TEXT, working_sha256 TEXT, closing_sha256 TEXT, working_copy_changed INTEGER, size_bytes INTEGER, index_status TEXT, indexed_utc TEXT, folder_count INTEGER, message_count INTEGER, attachment_count INTEGER);
CREATE TABLE IF NOT EXISTS folders (local_key TEXT PRIMARY KEY, source_id TEXT, parent_local_key TEXT, entry_id TEXT, name TEXT, folder_path TEXT, folder_type TEXT, item_count INTEGER);
CREATE TABLE IF NOT EXISTS messages (id INTEGER PRIMARY KEY AUTOINCREMENT, source_id TEXT, folder_key TEXT, folder_path TEXT, entry_id TEXT, category TEXT, item_class TEXT, subject TEXT, from_name TEXT, from_address TEXT, to_line TEXT, cc_line TEXT, sent_utc TEXT, received_utc TEXT, body_text TEXT, body_text_path TEXT, body_html_path TEXT, attachment_count INTEGER, size_bytes INTEGER, review_state INTEGER NOT NULL DEFAULT 0, is_bookmarked INTEGER NOT NULL DEFAULT 0, tags TEXT, notes TEXT);
CREATE INDEX IF NOT EXISTS ix_messages_folder ON messages (folder_key);
CREATE INDEX IF NOT EXISTS ix_messages_source ON messages (source_id);
CREATE TABLE IF NOT EXISTS recipients (message_id INTEGER, recipient_type TEXT, display_name TEXT, email_address TEXT);
CREATE INDEX IF NOT EXISTS ix_recipients_message ON recipients (message_id);
CREATE TABLE IF NOT EXISTS attachments (id INTEGER PRIMARY KEY AUTOINCREMENT, message_id INTEGER, file_name TEXT, size_bytes INTEGER, sha256 TEXT, stored_path TEXT);
CREATE INDEX IF NOT EXISTS ix_attachments_message ON attachments (message_id);
CREATE TABLE IF NOT EXISTS audit_events (id INTEGER PRIMARY KEY AUTOINCREMENT, timestamp_utc TEXT, case_id TEXT, source_id TEXT, event_code TEXT, operation TEXT, details TEXT, correlation_id TEXT, level TEXT);";
        private readonly object _gate = new object();
        private readonly IDiagnosticLogger _logger;
        private readonly SqliteConnection _connection;
        private readonly string _caseRoot;
        private SqliteTransaction _transaction;

        public SqliteCaseRepository(string databasePath, IDiagnosticLogger logger)
        {
            DatabasePath = databasePath;
            _caseRoot = Path.GetDirectoryName(Path.GetFullPath(databasePath));
            _logger = logger;
            _connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = databasePath, Pooling = false }.ToString());
        }

        public string DatabasePath { get; }
        public bool FullTextSearchAvailable { get; private set; }

        public void Initialize()
        {
            lock (_gate)
            {
                if (_connection.State != System.Data.ConnectionState.Open) _connection.Open();
                Execute(Schema);
                try
                {
                    Execute("CREATE VIRTUAL TABLE IF NOT EXISTS messages_fts USING fts5 (subject, from_name, from_address, to_line, cc_line, body_text, tags, notes)");
                    FullTextSearchAvailable = true;
                }
                catch (SqliteException exception)
                {
                    FullTextSearchAvailable = false;
                    _logger.Warning("DATABASE_FTS_UNAVAILABLE", "Initialize", "Full-text search is unavailable; searching falls back to LIKE. " + exception.Message);
                }
            }
        }

        public void SaveCase(CaseRecord caseRecord)
        {
            Execute("INSERT OR REPLACE INTO cases VALUES ($id, $name, $reference, $owner, $description, $root, $status, $created, $modified)",
                ("$id", caseRecord.Id), ("$name", caseRecord.Name), ("$reference", caseRecord.Reference), ("$owner", caseRecord.Owner), ("$description", caseRecord.Description),
                ("$root", caseRecord.RootPath), ("$status", caseRecord.Status), ("$created", Utc(caseRecord.CreatedUtc)), ("$modified", Utc(caseRecord.ModifiedUtc)));
        }

        public void SaveSource(PstSourceRecord source)
        {
            Execute("INSERT OR REPLACE INTO sources VALUES ($id, $case, $name, $original, $working, $originalSha, $workingSha, $closingSha, $changed, $size, $status, $indexed, $folders, $messages, $attachments)",
                ("$id", source.Id), ("$case", source.CaseId), ("$name", source.DisplayName), ("$original", source.OriginalPath), ("$working", source.WorkingPath),
                ("$originalSha", source.OriginalSha256), ("$workingSha", source.WorkingSha256), ("$closingSha", source.ClosingSha256), ("$changed", source.WorkingCopyChanged),
                ("$size", source.SizeBytes), ("$status", source.IndexStatus), ("$indexed", Utc(source.IndexedUtc)), ("$folders", source.FolderCount), ("$messages", source.MessageCount), ("$attachments", source.AttachmentCount));
        }

        public IReadOnlyList<PstSourceRecord> GetSources()
        {
            return Query("SELECT id, case_id, display_name, original_path, working_path, original_sha256, working_sha256, closing_sha256, working_copy_changed, size_bytes, index_status, indexed_utc, folder_count, message_count, attachment_count FROM sources ORDER BY rowid", r => new PstSourceRecord
            {
                Id = r.GetString(0), CaseId = Text(r, 1), DisplayName = Text(r, 2), OriginalPath = Text(r, 3), WorkingPath = Text(r, 4), OriginalSha256 = Text(r, 5), WorkingSha256 = Text(r, 6),
                ClosingSha256 = Text(r, 7), WorkingCopyChanged = r.GetInt64(8) != 0, SizeBytes = r.GetInt64(9), IndexStatus = Text(r, 10), IndexedUtc = Date(r, 11),
                FolderCount = r.GetInt32(12), MessageCount = r.GetInt32(13), AttachmentCount = r.GetInt32(14)
            });
        }

        public void InsertFolderBatch(IReadOnlyList<FolderDto> folders)
        {
            InTransaction(() =>
            {
                foreach (var f in folders ?? Array.Empty<FolderDto>())
                    Execute("INSERT OR REPLACE INTO folders VALUES ($key, $source, $parent, $entry, $name, $path, $type, $count)",
                        ("$key", f.LocalKey), ("$source", f.SourceId), ("$parent", f.ParentLocalKey), ("$entry", f.EntryId), ("$name", f.Name), ("$path", f.FolderPath), ("$type", f.FolderType), ("$count", f.ItemCount));
            });
        }

        /// <summary>
        /// A message's recipients and attachments are stored with it; the full-text row takes the
        /// body from BodyText, else from the file at BodyTextPath.
        /// </summary>
        public void InsertMessageBatch(IReadOnlyList<MessageDto> messages)
        {
            InTransaction(() =>
            {
                foreach (var m in messages ?? Array.Empty<MessageDto>())
                {
                    long id = (long)Scalar("INSERT INTO messages (source_id, folder_key, folder_path, entry_id, category, item_class, subject, from_name, from_address, to_line, cc_line, sent_utc, received_utc, body_text, body_text_path, body_html_path, attachment_count, size_bytes) VALUES ($source, $folder, $path, $entry, $category, $class, $subject, $fromName, $fromAddress, $to, $cc, $sent, $received, $body, $bodyPath, $htmlPath, $attachments, $size) RETURNING id",
                        ("$source", m.SourceId), ("$folder", m.FolderKey), ("$path", m.FolderPath), ("$entry", m.EntryId), ("$category", m.Category), ("$class", m.ItemClass), ("$subject", m.Subject),
                        ("$fromName", m.FromName), ("$fromAddress", m.FromAddress), ("$to", m.ToLine), ("$cc", m.CcLine), ("$sent", Utc(m.SentUtc)), ("$received", Utc(m.ReceivedUtc)),
                        ("$body", m.BodyText), ("$bodyPath", Stored(m.BodyTextPath)), ("$htmlPath", Stored(m.BodyHtmlPath)), ("$attachments", m.Attachments?.Count ?? 0), ("$size", m.SizeBytes));
                    foreach (var r in m.Recipients ?? new List<RecipientDto>())
                        Execute("INSERT INTO recipients VALUES ($id, $type, $name, $address)", ("$id", id), ("$type", r.RecipientType), ("$name", r.DisplayName), ("$address", r.EmailAddress));
                    foreach (var a in m.Attachments ?? new List<AttachmentDto>())
                        Execute("INSERT INTO attachments (message_id, file_name, size_bytes, sha256, stored_path) VALUES ($id, $name, $size, $sha, $path)", ("$id", id), ("$name", a.FileName), ("$size", a.SizeBytes), ("$sha", a.Sha256), ("$path", Stored(a.StoredPath)));
                    if (FullTextSearchAvailable)
                    {
                        string body = m.BodyText ?? (!string.IsNullOrWhiteSpace(m.BodyTextPath) && File.Exists(m.BodyTextPath) ? File.ReadAllText(m.BodyTextPath) : null);
                        Execute("INSERT INTO messages_fts (rowid, subject, from_name, from_address, to_line, cc_line, body_text) VALUES ($id, $subject, $fromName, $fromAddress, $to, $cc, $body)",
                            ("$id", id), ("$subject", m.Subject), ("$fromName", m.FromName), ("$fromAddress", m.FromAddress), ("$to", m.ToLine), ("$cc", m.CcLine), ("$body", body));
                    }
                }
            });
        }

        public IReadOnlyList<FolderRecord> GetFolders(string sourceId = null)
        {
            return Query("SELECT source_id, local_key, parent_local_key, name, folder_path, folder_type, item_count FROM folders WHERE $source IS NULL OR source_id = $source ORDER BY rowid", r => new FolderRecord
            {
                SourceId = Text(r, 0), LocalKey = Text(r, 1), ParentLocalKey = Text(r, 2), Name = Text(r, 3), FolderPath = Text(r, 4), FolderType = Text(r, 5), ItemCount = r.GetInt32(6)
            }, ("$source", sourceId));
        }

        /// <summary>
        /// Text goes through FTS5 as quoted terms that must all match, or LIKE over the same
        /// fields where FTS5 is missing; the dates apply to the received time, else the sent time.
        /// </summary>
        public IReadOnlyList<MessageRecord> SearchMessages(SearchCriteria criteria)
        {
            criteria = criteria ?? new SearchCriteria();
            var where = new List<string>();
            var parameters = new List<(string, object)>();
            string text = criteria.Text?.Trim();
            if (!string.IsNullOrEmpty(text))
            {
                if (FullTextSearchAvailable)
                {
                    where.Add("m.id IN (SELECT rowid FROM messages_fts WHERE messages_fts MATCH $text)");
                    parameters.Add(("$text", string.Join(" ", text.Split((char[])null, StringSplitOptions.RemoveEmptyEntries).Select(term => "\"" + term.Replace("\"", "\"\"") + "\""))));
                }
                else
                {
                    where.Add("(m.subject LIKE $text OR m.from_name LIKE $text OR m.from_address LIKE $text OR m.to_line LIKE $text OR m.cc_line LIKE $text OR m.body_text LIKE $text OR m.tags LIKE $text OR m.notes LIKE $text)");
                    parameters.Add(("$text", "%" + text + "%"));
                }
            }
            if (!string.IsNullOrWhiteSpace(criteria.FolderKey)) { where.Add("m.folder_key = $folder"); parameters.Add(("$folder", criteria.FolderKey)); }
            if (!string.IsNullOrWhiteSpace(criteria.Category)) { where.Add("m.category = $category"); parameters.Add(("$category", criteria.Category)); }
            if (criteria.FromUtc.HasValue) { where.Add("COALESCE(m.received_utc, m.sent_utc) >= $from"); parameters.Add(("$from", Utc(criteria.FromUtc))); }
            if (criteria.ToUtc.HasValue) { where.Add("COALESCE(m.received_utc, m.sent_utc) <= $to"); parameters.Add(("$to", Utc(criteria.ToUtc))); }
            parameters.Add(("$limit", criteria.Limit > 0 ? criteria.Limit : -1));
            return Query("SELECT " + MessageColumns + " FROM messages m" + (where.Count > 0 ? " WHERE " + string.Join(" AND ", where) : string.Empty) + " ORDER BY COALESCE(m.received_utc, m.sent_utc), m.id LIMIT $limit", ReadMessage, parameters.ToArray());
        }

        public MessageRecord GetMessage(long messageId)
        {
            return Query("SELECT " + MessageColumns + " FROM messages m WHERE m.id = $id", ReadMessage, ("$id", messageId)).FirstOrDefault();
        }

        public IReadOnlyList<RecipientRecord> GetRecipients(long messageId)
        {
            return Query("SELECT message_id, recipient_type, display_name, email_address FROM recipients WHERE message_id = $id ORDER BY rowid", r => new RecipientRecord
            {
                MessageId = r.GetInt64(0), RecipientType = Text(r, 1), DisplayName = Text(r, 2), EmailAddress = Text(r, 3)
            }, ("$id", messageId));
        }

        public IReadOnlyList<AttachmentRecord> GetAttachments(long? messageId = null)
        {
            return Query("SELECT a.id, a.message_id, a.file_name, a.size_bytes, a.sha256, a.stored_path, m.subject FROM attachments a LEFT JOIN messages m ON m.id = a.message_id WHERE $id IS NULL OR a.message_id = $id ORDER BY a.id", r => new AttachmentRecord
            {
                Id = r.GetInt64(0), MessageId = r.GetInt64(1), FileName = Text(r, 2), SizeBytes = r.GetInt64(3), Sha256 = Text(r, 4), StoredPath = Resolved(Text(r, 5)), ParentSubject = Text(r, 6)
            }, ("$id", messageId));
        }

        private const string ParticipantRows = "SELECT lower(from_address) address, COALESCE(sent_utc, received_utc) at FROM messages WHERE COALESCE(from_address, '') <> '' UNION ALL SELECT lower(r.email_address), COALESCE(m.sent_utc, m.received_utc) FROM recipients r JOIN messages m ON m.id = r.message_id WHERE COALESCE(r.email_address, '') <> ''";

        public IReadOnlyList<ParticipantSummary> GetParticipants(int limit = 500)
        {
            return Query("SELECT address, COUNT(*), MIN(at), MAX(at) FROM (" + ParticipantRows + ") GROUP BY address ORDER BY COUNT(*) DESC, address LIMIT $limit", r => new ParticipantSummary
            {
                EmailAddress = Text(r, 0), TotalCount = r.GetInt32(1), FirstCommunicationUtc = Date(r, 2), LastCommunicationUtc = Date(r, 3)
            }, ("$limit", limit));
        }

        /// <summary>
        /// One row a day, each item counted on the day of its received time, else its sent time.
        /// </summary>
        public IReadOnlyList<TimelinePoint> GetTimeline()
        {
            return Query("SELECT substr(COALESCE(received_utc, sent_utc), 1, 10) day, SUM(sent_utc IS NOT NULL), SUM(received_utc IS NOT NULL), SUM(attachment_count) FROM messages WHERE COALESCE(received_utc, sent_utc) IS NOT NULL GROUP BY day ORDER BY day", r => new TimelinePoint
            {
                Date = DateTime.ParseExact(r.GetString(0), "yyyy-MM-dd", CultureInfo.InvariantCulture), SentCount = r.GetInt32(1), ReceivedCount = r.GetInt32(2), AttachmentCount = r.GetInt32(3)
            });
        }

        public CaseStatistics GetStatistics()
        {
            return Query("SELECT (SELECT COUNT(*) FROM sources), (SELECT COUNT(*) FROM folders), (SELECT COUNT(*) FROM messages), (SELECT COUNT(*) FROM attachments), (SELECT COUNT(DISTINCT address) FROM (" + ParticipantRows + ")), (SELECT COUNT(*) FROM messages WHERE is_bookmarked <> 0), (SELECT COALESCE(SUM(size_bytes), 0) FROM attachments)", r => new CaseStatistics
            {
                SourceCount = r.GetInt32(0), FolderCount = r.GetInt32(1), MessageCount = r.GetInt32(2), AttachmentCount = r.GetInt32(3), ParticipantCount = r.GetInt32(4), BookmarkCount = r.GetInt32(5), AttachmentSizeBytes = r.GetInt64(6)
            }).Single();
        }

        public void UpdateReview(MessageReviewUpdate update)
        {
            InTransaction(() =>
            {
                Execute("UPDATE messages SET review_state = $state, is_bookmarked = $bookmarked, tags = $tags, notes = $notes WHERE id = $id",
                    ("$state", (int)update.ReviewState), ("$bookmarked", update.IsBookmarked), ("$tags", update.Tags), ("$notes", update.Notes), ("$id", update.MessageId));
                if (FullTextSearchAvailable) Execute("UPDATE messages_fts SET tags = $tags, notes = $notes WHERE rowid = $id", ("$tags", update.Tags), ("$notes", update.Notes), ("$id", update.MessageId));
            });
        }

        public void AppendAudit(AuditEventRecord record)
        {
            Execute("INSERT INTO audit_events (timestamp_utc, case_id, source_id, event_code, operation, details, correlation_id, level) VALUES ($time, $case, $source, $code, $operation, $details, $correlation, $level)",
                ("$time", Utc(record.TimestampUtc)), ("$case", record.CaseId), ("$source", record.SourceId), ("$code", record.EventCode), ("$operation", record.Operation), ("$details", record.Details), ("$correlation", record.CorrelationId), ("$level", record.Level));
        }

        /// <summary>
        /// The newest events first.
        /// </summary>
        public IReadOnlyList<AuditEventRecord> GetAuditEvents(int limit = 1000, string sourceId = null)
        {
            return Query("SELECT timestamp_utc, case_id, source_id, event_code, operation, details, correlation_id, level FROM audit_events WHERE $source IS NULL OR source_id = $source ORDER BY id DESC LIMIT $limit", r => new AuditEventRecord
            {
                TimestampUtc = Date(r, 0) ?? DateTime.MinValue, CaseId = Text(r, 1), SourceId = Text(r, 2), EventCode = Text(r, 3), Operation = Text(r, 4), Details = Text(r, 5), CorrelationId = Text(r, 6), Level = Text(r, 7)
            }, ("$source", sourceId), ("$limit", limit));
        }

        public void ClearSourceIndex(string sourceId)
        {
            InTransaction(() =>
            {
                if (FullTextSearchAvailable) Execute("DELETE FROM messages_fts WHERE rowid IN (SELECT id FROM messages WHERE source_id = $source)", ("$source", sourceId));
                Execute("DELETE FROM recipients WHERE message_id IN (SELECT id FROM messages WHERE source_id = $source)", ("$source", sourceId));
                Execute("DELETE FROM attachments WHERE message_id IN (SELECT id FROM messages WHERE source_id = $source)", ("$source", sourceId));
                Execute("DELETE FROM messages WHERE source_id = $source", ("$source", sourceId));
                Execute("DELETE FROM folders WHERE source_id = $source", ("$source", sourceId));
            });
        }

        public void Dispose()
        {
            lock (_gate) _connection.Dispose();
        }

        private MessageRecord ReadMessage(SqliteDataReader r)
        {
            return new MessageRecord
            {
                Id = r.GetInt64(0), SourceId = Text(r, 1), FolderKey = Text(r, 2), FolderPath = Text(r, 3), Category = Text(r, 4), ItemClass = Text(r, 5), Subject = Text(r, 6),
                FromName = Text(r, 7), FromAddress = Text(r, 8), ToLine = Text(r, 9), CcLine = Text(r, 10), SentUtc = Date(r, 11), ReceivedUtc = Date(r, 12), BodyText = Text(r, 13),
                BodyTextPath = Resolved(Text(r, 14)), BodyHtmlPath = Resolved(Text(r, 15)), AttachmentCount = r.GetInt32(16), SizeBytes = r.GetInt64(17), ReviewState = (ReviewState)r.GetInt32(18),
                IsBookmarked = r.GetInt64(19) != 0, Tags = Text(r, 20), Notes = Text(r, 21)
            };
        }

        private void InTransaction(Action action)
        {
            lock (_gate)
            {
                using (_transaction = _connection.BeginTransaction())
                {
                    try
                    {
                        action();
                        _transaction.Commit();
                    }
                    finally
                    {
                        _transaction = null;
                    }
                }
            }
        }

        private SqliteCommand Command(string sql, (string Name, object Value)[] parameters)
        {
            var command = _connection.CreateCommand();
            command.CommandText = sql;
            command.Transaction = _transaction;
            foreach (var (name, value) in parameters) command.Parameters.AddWithValue(name, value ?? DBNull.Value);
            return command;
        }

        private void Execute(string sql, params (string, object)[] parameters)
        {
            lock (_gate) using (var command = Command(sql, parameters)) command.ExecuteNonQuery();
        }

        private object Scalar(string sql, params (string, object)[] parameters)
        {
            lock (_gate) using (var command = Command(sql, parameters)) return command.ExecuteScalar();
        }

        private List<T> Query<T>(string sql, Func<SqliteDataReader, T> map, params (string, object)[] parameters)
        {
            lock (_gate)
            {
                using (var command = Command(sql, parameters))
                using (var reader = command.ExecuteReader())
                {
                    var rows = new List<T>();
                    while (reader.Read()) rows.Add(map(reader));
                    return rows;
                }
            }
        }

        /// <summary>
        /// Files under the case folder are stored relative to it, so a moved case still finds its
        /// bodies and attachments.
        /// </summary>
        private string Stored(string path)
        {
            return !string.IsNullOrEmpty(path) && path.StartsWith(_caseRoot + Path.DirectorySeparatorChar, StringComparison.Ordinal) ? Path.GetRelativePath(_caseRoot, path) : path;
        }

        private string Resolved(string path) { return path == null ? null : Path.Combine(_caseRoot, path); }

        private static string Text(SqliteDataReader r, int index) { return r.IsDBNull(index) ? null : r.GetString(index); }
        private static DateTime? Date(SqliteDataReader r, int index) { return r.IsDBNull(index) ? (DateTime?)null : DateTime.Parse(r.GetString(index), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal); }
        private static string Utc(DateTime? value) { return value.HasValue ? (value.Value.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(value.Value, DateTimeKind.Utc) : value.Value.ToUniversalTime()).ToString("yyyy-MM-dd'T'HH:mm:ss.fffffff'Z'", CultureInfo.InvariantCulture) : null; }
    }
}
