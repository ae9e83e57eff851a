/*
 * Keeps the resumable-upload status of one upload in a pipe-separated line that Save writes and
 * LoadStatusFile reads back; the base constructor calls LoadStatusFile as soon as UploadId is set.
 * ToString lays out seventeen fields and PersistToDisk appends the MD5 as an eighteenth, so in the
 * loaded array the hash sits at index 17, after ParentId.
 */
using MeldaRix.StorageCenter.Web.Shared;
using StorageCenter.Libraries.Encryption;
using MeldaRix.Libraries;

using System;
using MeldaRix.Api.Common;
using MeldaRix.Libraries.Common.Extensions;

namespace SharePointConnector.Uploaders
{
    public class ResumableUpload : ResumableUploadBase, IResumableUpload
    {
        /// <summary>
        /// The base constructor makes a new "rsu-" id and loads its status; unless a file already
        /// exists for that id, the empty branch runs and IsValid is false.
        /// </summary>
        public ResumableUpload()
        {
        }

        public ResumableUpload(string id)
            : base(id)
        {
        }

        public override void LoadStatusFile()
        {
            // Passing true makes LoadFromDisk throw an ApplicationException when the stored MD5
            // does not match, so a truncated or edited file stops construction.
            var contents = LoadFromDisk(true);

            // Field positions must match ToString. Index 0 is the type name and index 1 is the
            // upload id.
            if (!contents.IsNullOrEmpty())
            {
                // Fields are read by fixed position, so a value that itself contains '|' would
                // shift every later index.
                var contentArray = contents.Split('|');

                Filename = contentArray[2];
                FileSize = long.Parse(contentArray[3]);
                FileHash = contentArray[4];
                BatchId = contentArray[5];
                BytesReceivedSoFar = long.Parse(contentArray[6]);
                LogUpdatesBaseUrl = contentArray[7];
                // Convert.ToBoolean reads back the "True"/"False" text that bool interpolation
                // writes in ToString.
                StreamEncrypt = Convert.ToBoolean(contentArray[8]);
                NewFileName = contentArray[9];
                ChunkedFile = Convert.ToBoolean(contentArray[10]);
                ChunkCount = Convert.ToInt32(contentArray[11]);
                ChunkFileSetId = Convert.ToUInt64(contentArray[12]);
                LastChunkSize = Convert.ToInt64(contentArray[13]);
                //Tool is not stored for ResumableUpload for historical reasons.
                UnZip = Convert.ToBoolean(contentArray[14]);
                UserId = contentArray[15] ?? "";
                ParentId = contentArray[16] ?? "";
            }
            else
            {
                // Only these six fields are reset. FileSize -1 is what makes IsValid false.
                Filename = "";
                FileSize = -1;
                FileHash = "";
                BatchId = "";
                BytesReceivedSoFar = 0;
                LogUpdatesBaseUrl = "";
            }
        }

        public void Save()
        {
            // Appends "|md5" to the ToString output and overwrites info.txt in the folder from
            // GetTempDir(UploadId).
            PersistToDisk(ToString(), true);
        }

        /// <summary>
        /// Hides object.ToString. Save appends "|md5" as the last field.
        /// </summary>
        public string ToString()
        {
            return $"{nameof(ResumableUpload)}|{UploadId}|{Filename}|{FileSize}|{FileHash}|{BatchId}|{BytesReceivedSoFar}|{LogUpdatesBaseUrl}|{StreamEncrypt}|{NewFileName}|{ChunkedFile}|{ChunkCount}|{ChunkFileSetId}|{LastChunkSize}|{UnZip}|{UserId}|{ParentId}";
        }
    }
}
