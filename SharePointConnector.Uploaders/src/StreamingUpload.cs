/*
 * Holds the status of a streamed upload, which adds an Index value to the shared fields and also
 * stores Tool. The base constructor calls LoadStatusFile once UploadId is set. LoadStatusFile
 * parses the MD5-checked pipe-separated line, and Save writes it back through ToString with a
 * fresh MD5 appended. Nineteen fields are written, so the hash lands at index 19.
 */
using MeldaRix.StorageCenter.Web.Shared;
using StorageCenter.Libraries.Encryption;
using MeldaRix.Libraries;

using System;
using MeldaRix.Libraries.Common.Extensions;

namespace SharePointConnector.Uploaders
{
    public class StreamingUpload : ResumableUploadBase, IResumableUpload
    {
        public uint Index { get; set; }
        
        public StreamingUpload() { }
        
        /// <summary>
        /// The empty body leaves the values loaded by the base constructor's LoadStatusFile call
        /// unchanged.
        /// </summary>
        public StreamingUpload(string id) : base(id) { }

        /// <summary>
        /// Index sits at position 8, so every later field is shifted by one compared with
        /// ThreadedUpload.
        /// </summary>
        public override void LoadStatusFile()
        {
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
                // uint.Parse throws on a negative or non-numeric value, which aborts construction.
                Index = uint.Parse(contentArray[8]);
                StreamEncrypt = Convert.ToBoolean(contentArray[9]);
                NewFileName = contentArray[10];
                ChunkedFile = Convert.ToBoolean(contentArray[11]);
                ChunkCount = Convert.ToInt32(contentArray[12]);
                ChunkFileSetId = Convert.ToUInt64(contentArray[13]);
                LastChunkSize = Convert.ToInt64(contentArray[14]);
                UnZip = Convert.ToBoolean(contentArray[15]);
                // Unlike ResumableUpload, Tool is restored here. A null Tool is interpolated as an
                // empty string, so it comes back as "" rather than null.
                Tool = contentArray[16];
                UserId = contentArray[17] ?? "";
                ParentId = contentArray[18] ?? "";
            }
            else
            {
                Filename = "";
                FileSize = -1;
                FileHash = "";
                BatchId = "";
                BytesReceivedSoFar = 0;
                LogUpdatesBaseUrl = "";
                // A missing file leaves Index at 0 and FileSize at -1, which marks the upload
                // invalid.
                Index = 0;
            }
        }

        public void Save()
        {
            // Each call rewrites the whole file with the current field values and a fresh hash.
            PersistToDisk(ToString(), true);
        }

        /// <summary>
        /// The field order here must match the indexes in LoadStatusFile; reordering breaks
        /// existing status files.
        /// </summary>
        public string ToString()
        {
            return $"{nameof(StreamingUpload)}|{UploadId}|{Filename}|{FileSize}|{FileHash}|{BatchId}|{BytesReceivedSoFar}|{LogUpdatesBaseUrl}|{Index}|{StreamEncrypt}|{NewFileName}|{ChunkedFile}|{ChunkCount}|{ChunkFileSetId}|{LastChunkSize}|{UnZip}|{Tool}|{UserId}|{ParentId}";
        }
    }
}
