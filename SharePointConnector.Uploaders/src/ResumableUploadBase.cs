/*
 * Base class for resumable upload jobs: it holds a job's metadata and reads or writes it as a
 * UTF-8 status file, info.txt, in the upload's temp directory. Constructing a job sets its id and
 * at once calls the abstract LoadStatusFile, which a derived class implements by reading through
 * LoadFromDisk; it saves with PersistToDisk. An optional MD5 of the contents is appended after a
 * final '|' on write and checked on read. One static lock serializes every status-file read and
 * write in the process.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using StorageCenter.Libraries.Encryption;
using MeldaRix.StorageCenter.Web.Shared;
using StorageCenter.EncryptionLibrary;
using MeldaRix.Libraries.Common.Extensions;
using MeldaRix.Api.Common;

namespace SharePointConnector.Uploaders
{
    public abstract class ResumableUploadBase
    {
        public abstract void LoadStatusFile();
        public string UploadId { get; private set; }
        private string _tempdir = string.Empty;
        /// <summary>
        /// Falls back to the per-upload temp dir from BusinessLogic whenever no value is set,
        /// including after null or empty is assigned.
        /// </summary>
        public string TempDir {
            get
            {
                return _tempdir.IsNullOrEmpty()
                    ? BusinessLogic.GetTempDir(UploadId)
                    : _tempdir;
            }
            set
            {
                _tempdir = value;
            }
        }
        public string Filename { get; set; }
        public long FileSize { get; set; }
        public long BytesReceivedSoFar { get; set; }
        public string FileHash { get; set; }
        public string BatchId { get; set; }
        public string LogUpdatesBaseUrl { get; set; }
        public bool StreamEncrypt { get; set; }
        public string NewFileName { get; set; }
        public bool ChunkedFile { get; set; }
        public int ChunkCount { get; set; }
        public ulong ChunkFileSetId { get; set; }
        public long LastChunkSize { get; set; }
        public bool UnZip { get; set; }
        public string Tool { get; set; }
        public string UserId { get; set; }
        public string ParentId { get; set; }
        public bool IsValid
        {
            get
            {
                // Only a FileSize of -1 counts as invalid; any other value, 0 included, is valid.
                return FileSize != -1;
            }
        }
        /// <summary>
        /// The default id is "rsu-" followed by the 32 hex digits of a new GUID.
        /// </summary>
        protected ResumableUploadBase()
            : this("rsu-" + Guid.NewGuid().ToString("n"))
        { }
        protected ResumableUploadBase(string id)
        {
            UploadId = id;
            // Runs inside the base constructor, after the derived class's field initializers but
            // before its constructor body.
            LoadStatusFile();
        }

        /// <summary>
        /// Returns "" when the file does not exist. With verifyMD5, the text after the last '|'
        /// must equal the MD5 of everything before it: for "a|b|h", MD5("a|b") is compared with
        /// "h". Contents with no '|' make the second Substring throw.
        /// </summary>
        protected string LoadFromDisk(bool verifyMD5 = false)
        {
            var path = BusinessLogic.GetTempDir(UploadId) + "info.txt";
            string contents = "";
            if (File.Exists(path))
            {
                lock (FileSystemLock)
                {
                    using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        var previousContents = new byte[fs.Length];
                        fs.Read(previousContents, 0, (int)fs.Length);

                        contents = Encoding.UTF8.GetString(previousContents);
                    }
                }
            }

            if (verifyMD5 && !contents.IsNullOrEmpty())
            {
                var hashString = contents.Substring(contents.LastIndexOf('|') + 1);
                var hashValue = Wrapper.CreateMD5Object().GetMd5Sum(contents.Substring(0, contents.LastIndexOf('|')));
                if (hashValue != hashString)
                {
                    throw new ApplicationException($"Status file hash check verification failed; expected '{hashString}' but calculated '{hashValue}'.");
                }
            }

            return contents;
        }
        protected void PersistToDisk(string fileContents, bool calculateMD5 = false)
        {
            // Both reading and writing use the BusinessLogic temp dir for the id, not a TempDir
            // value assigned on the property.
            var path = MeldaRix.Api.Common.BusinessLogic.GetTempDir(UploadId) + "info.txt";
            if (calculateMD5)
            {
                var md5 = Wrapper.CreateMD5Object().GetMd5Sum(fileContents);
                fileContents = $"{fileContents}|{md5}";
            }

            if (!Directory.Exists(Path.GetDirectoryName(path)))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
            }

            lock (FileSystemLock)
            {
                // FileMode.Create truncates any existing file, so each call replaces the whole
                // status; FileShare.None blocks other handles while the write is in progress.
                using (FileStream fs = new FileStream(path, FileMode.Create, FileAccess.ReadWrite, FileShare.None))
                {
                    var contentBytes = Encoding.UTF8.GetBytes(fileContents);
                    fs.Write(contentBytes, 0, contentBytes.Length);
                }
            }
        }

        /// <summary>
        /// Static, so one lock covers every job's status file in the process, not just this
        /// upload's.
        /// </summary>
        static readonly object FileSystemLock = new object();
    }
}
