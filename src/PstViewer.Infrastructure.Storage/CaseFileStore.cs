using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using PstViewer.Application;
using PstViewer.Domain;

namespace PstViewer.Infrastructure.Storage
{
    /// <summary>
    /// A case is one folder: CaseManifest.json, SourceManifest.json, the audit file, the database
    /// and Sources/&lt;source id&gt;/&lt;file name&gt; for the verified working copies.
    /// </summary>
    public sealed class CaseFileStore : ICaseFileStore
    {
        private const string ManifestFileName = "CaseManifest.json";
        private const string SourceManifestFileName = "SourceManifest.json";
        private const string AuditFileName = "AuditLog.jsonl";
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions { WriteIndented = true };
        private static readonly object AuditGate = new object();

        public string DefaultOutputBaseFolder
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "PstViewer Cases"); }
        }

        public CaseRecord CreateCase(NewCaseRequest request)
        {
            if (request == null) throw new ArgumentNullException(nameof(request));
            if (string.IsNullOrWhiteSpace(request.Name)) throw new ArgumentException("Enter a case name.", nameof(request));
            string baseFolder = Path.GetFullPath(string.IsNullOrWhiteSpace(request.OutputBaseFolder) ? DefaultOutputBaseFolder : request.OutputBaseFolder);
            string safeName = string.Concat(request.Name.Trim().Select(ch => Path.GetInvalidFileNameChars().Contains(ch) || ch == ':' || ch == '\\' ? '_' : ch)).Trim('.', ' ');
            if (safeName.Length == 0) safeName = "Case";
            string root = Path.Combine(baseFolder, safeName);
            for (int suffix = 2; Directory.Exists(root) || File.Exists(root); suffix++) root = Path.Combine(baseFolder, safeName + " (" + suffix + ")");
            Directory.CreateDirectory(Path.Combine(root, "Sources"));
            DateTime now = DateTime.UtcNow;
            var record = new CaseRecord { Id = Guid.NewGuid().ToString("N"), Name = request.Name.Trim(), Reference = request.Reference, Owner = request.Owner, Description = request.Description, RootPath = root, Status = "Open", CreatedUtc = now, ModifiedUtc = now };
            SaveManifest(record);
            SaveSourceManifest(record);
            return record;
        }

        /// <summary>
        /// The root and the working copies are taken from where the folder is now, so a moved case
        /// opens in place.
        /// </summary>
        public CaseRecord LoadManifest(string caseRoot)
        {
            string root = Path.GetFullPath(caseRoot);
            string path = Path.Combine(root, ManifestFileName);
            if (!File.Exists(path)) throw new FileNotFoundException("The folder holds no PST Viewer case manifest.", path);
            var record = JsonSerializer.Deserialize<CaseRecord>(File.ReadAllText(path)) ?? throw new InvalidDataException("The case manifest is empty.");
            record.RootPath = root;
            record.Sources = record.Sources ?? new List<PstSourceRecord>();
            foreach (var source in record.Sources.Where(s => !string.IsNullOrWhiteSpace(s.WorkingPath)))
                source.WorkingPath = Path.Combine(root, "Sources", source.Id, Path.GetFileName(source.WorkingPath));
            return record;
        }

        public void SaveManifest(CaseRecord caseRecord)
        {
            WriteJson(Path.Combine(caseRecord.RootPath, ManifestFileName), caseRecord);
        }

        public void SaveSourceManifest(CaseRecord caseRecord)
        {
            WriteJson(Path.Combine(caseRecord.RootPath, SourceManifestFileName), new { CaseId = caseRecord.Id, caseRecord.Sources });
        }

        public async Task<PstSourceRecord> CreateVerifiedWorkingCopyAsync(CaseRecord caseRecord, string sourcePstPath, IProgress<IndexProgress> progress, CancellationToken cancellationToken)
        {
            var sourceInfo = new FileInfo(sourcePstPath);
            string id = Guid.NewGuid().ToString("N");
            string folder = Path.Combine(caseRecord.RootPath, "Sources", id);
            string workingPath = Path.Combine(folder, sourceInfo.Name);
            Directory.CreateDirectory(folder);
            try
            {
                string originalSha256;
                using (var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
                using (var input = new FileStream(sourceInfo.FullName, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20, true))
                using (var output = new FileStream(workingPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1 << 20, true))
                {
                    byte[] buffer = new byte[1 << 20];
                    long copied = 0;
                    int read;
                    while ((read = await input.ReadAsync(buffer, 0, buffer.Length, cancellationToken).ConfigureAwait(false)) > 0)
                    {
                        hash.AppendData(buffer, 0, read);
                        await output.WriteAsync(buffer, 0, read, cancellationToken).ConfigureAwait(false);
                        copied += read;
                        progress?.Report(new IndexProgress { Phase = "Copying", Percent = (int)(copied * 100 / Math.Max(1, sourceInfo.Length)), Message = "Copying " + sourceInfo.Name + "." });
                    }
                    originalSha256 = Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant();
                }
                progress?.Report(new IndexProgress { Phase = "Verifying", Percent = 100, Message = "Verifying the working copy." });
                string workingSha256 = ComputeSha256(workingPath);
                if (!string.Equals(originalSha256, workingSha256, StringComparison.Ordinal)) throw new IOException("The working copy's SHA-256 differs from the source PST.");
                return new PstSourceRecord { Id = id, CaseId = caseRecord.Id, DisplayName = sourceInfo.Name, OriginalPath = sourceInfo.FullName, WorkingPath = workingPath, OriginalSha256 = originalSha256, WorkingSha256 = workingSha256, SizeBytes = sourceInfo.Length, IndexStatus = "Copied" };
            }
            catch
            {
                Directory.Delete(folder, true);
                throw;
            }
        }

        public string ComputeSha256(string path)
        {
            using (var sha = SHA256.Create())
            using (var stream = File.OpenRead(path))
                return Convert.ToHexString(sha.ComputeHash(stream)).ToLowerInvariant();
        }

        public void AppendAuditFile(string caseRoot, AuditEventRecord record)
        {
            lock (AuditGate) File.AppendAllText(Path.Combine(caseRoot, AuditFileName), JsonSerializer.Serialize(record) + Environment.NewLine);
        }

        public void DeleteCase(string caseRoot)
        {
            if (Directory.Exists(caseRoot)) Directory.Delete(caseRoot, true);
        }

        private static void WriteJson(string path, object value)
        {
            string staging = path + ".tmp";
            File.WriteAllText(staging, JsonSerializer.Serialize(value, JsonOptions));
            File.Move(staging, path, true);
        }
    }
}
