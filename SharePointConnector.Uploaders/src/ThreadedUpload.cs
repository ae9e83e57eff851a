/*
 * Holds the status of a threaded upload in the same pipe-separated, MD5-checked line the other
 * upload kinds use, with the thread count placed after UnZip and before Tool. Construction
 * triggers LoadStatusFile from the base class, which reads and verifies info.txt, and Save
 * serializes through ToString and rewrites that file. Field for field from index 1 to 14 the
 * layout matches ResumableUpload; the two differ from index 15 on.
 */
using MeldaRix.StorageCenter.Web.Shared;
using StorageCenter.Libraries.Encryption;
using MeldaRix.Libraries;

using System;
using MeldaRix.Libraries.Common.Extensions;

namespace SharePointConnector.Uploaders
{
    /// <summary>
    /// Upload whose chunks may arrive on several threads; NumberOfUploadThreads is passed to the
    /// running-hash update.
    /// </summary>
    public class ThreadedUpload : ResumableUploadBase, IResumableUpload
    {
        public int NumberOfUploadThreads { get; set; }
        public ThreadedUpload()
        {
        }

        /// <summary>
        /// Both constructors rely on the base class to set UploadId and load status, so the
        /// properties are filled before either body runs.
        /// </summary>
        public ThreadedUpload(string id)
            : base(id)
        {
        }

        public override void LoadStatusFile()
        {
            // A hash mismatch throws here, before any field is assigned, so the object is never
            // constructed from a corrupt file.
            var contents = LoadFromDisk(true);

            if (!contents.IsNullOrEmpty())
            {
                var contentArray = contents.Split('|');

                Filename = contentArray[2];
                FileSize = long.Parse(contentArray[3]);
                FileHash = contentArray[4];
                BatchId = contentArray[5];
                BytesReceivedSoFar = long.Parse(contentArray[6]);
                LogUpdatesBaseUrl = contentArray[7];
                StreamEncrypt = Convert.ToBoolean(contentArray[8]);
                NewFileName = contentArray[9];
                ChunkedFile = Convert.ToBoolean(contentArray[10]);
                ChunkCount = Convert.ToInt32(contentArray[11]);
                ChunkFileSetId = Convert.ToUInt64(contentArray[12]);
                LastChunkSize = Convert.ToInt64(contentArray[13]);
                UnZip = Convert.ToBoolean(contentArray[14]);
                // Stored between UnZip and Tool, so a new field must go after ParentId, or every
                // later index here and in ToString must shift together.
                NumberOfUploadThreads = Convert.ToInt32(contentArray[15]);
                Tool = contentArray[16];
                UserId = contentArray[17] ?? "";
                ParentId = contentArray[18] ?? "";
            }
            else
            {
                // These defaults, with FileSize -1, are what IsValid tests to tell a missing
                // status file from a loaded one.
                Filename = "";
                FileSize = -1;
                FileHash = "";
                BatchId = "";
                BytesReceivedSoFar = 0;
                LogUpdatesBaseUrl = "";
                // A new upload with no status file defaults to 4 threads.
                NumberOfUploadThreads = 4;
            }
        }

        public void Save()
        {
            // Writes the ToString line plus '|' and its MD5 to info.txt, replacing the previous
            // contents under the shared file lock.
            PersistToDisk(ToString(), true);
        }

        /// <summary>
        /// Hides object.ToString. The order must match the indexes in LoadStatusFile: threads at
        /// 15, tool at 16, user at 17, parent at 18.
        /// </summary>
        public string ToString()
        {
            return
                $"{nameof(ThreadedUpload)}|{UploadId}|{Filename}|{FileSize}|{FileHash}|{BatchId}|{BytesReceivedSoFar}|{LogUpdatesBaseUrl}|{StreamEncrypt}|{NewFileName}|{ChunkedFile}|{ChunkCount}|{ChunkFileSetId}|{LastChunkSize}|{UnZip}|{NumberOfUploadThreads}|{Tool}|{UserId}|{ParentId}";
        }
    }
}
