/*
 * Handles one request of a chunked upload, keeping per-request state in private fields that its
 * public steps fill in and read in turn. ParseParameters reads the query string,
 * ValidateParameters checks it, GetAndValidateUploadJob loads the ThreadedUpload by id, and
 * GetTargetPath builds the destination and temp paths from that job. For a data chunk, GetFileData
 * reads the body into _fileData, and SaveJob checks the chunk's hash, writes it at its offset,
 * updates the running hash and persists progress. For the finish call, GetUploadedFileHash checks
 * the whole-file hash, SaveUploadedFile sends the temp file to SharePoint, and the last two
 * methods build the reply and remove the temp directory.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.IO;
using System.Linq;
using System.Web;
using System.Web.Services.Description;
using System.Web.UI;
using System.Threading;
using System.Threading.Tasks;
using System.Web.UI.HtmlControls;
using SharePointConnector.Util;
using StorageCenter.Libraries;
using StorageCenter.Libraries.Encryption;
using MeldaRix.Api.Common;
using System.Net;
using MeldaRix.Api.Models;
using MeldaRix.Libraries;
using MeldaRix.Libraries.StorageCenter;
using MeldaRix.Libraries.RemoteStorage;
using MeldaRix.Libraries.Common.Extensions;
using MeldaRix.StorageCenter.Web.Shared;
using System.Net.Http;
using Microsoft.Extensions.Logging;
using MeldaRix.Libraries.Filters;
using MeldaRix.Libraries.Logging;
using StorageCenter.EncryptionLibrary;

namespace SharePointConnector.Uploaders
{
    using MeldaRix.StorageCenter.Web.Shared.ApiCommon;

    public class ProcessUploadData
    {
        private readonly ILogger<ProcessUploadData> _logger = new SzcLogger<ProcessUploadData>();
        private readonly IInputParameterValidator _inputParameterValidator = new InputParameterValidator();
        /// <summary>
        /// Set by GetUploadedFileHash and read by GetUploadedItem, so the hash check must run
        /// before the item is built.
        /// </summary>
        private string _computedFinalHash = "";
        /// <summary>
        /// -1 when the filesize query value is absent.
        /// </summary>
        private long _fileSize = -1;
        /// <summary>
        /// Filled by GetFileData and consumed by SaveJob, which shrinks it to zero length after
        /// writing.
        /// </summary>
        private byte[] _fileData;
        private string _finalFilePath;
        private string _hash = "";
        private string _fileHash = "";
        private string _localPath = "";
        private string _parentId = "";
        private string _targetPath = "";
        private CompoundResponse _item;
        /// <summary>
        /// Null until GetAndValidateUploadJob runs; GetTargetPath, GetFileData and every later step
        /// dereference it.
        /// </summary>
        private ThreadedUpload _job;
        private bool _overwrite;
        private string _tool = "";
        private string _uploadId = "";
        /// <summary>
        /// Never assigned here, so SaveUploadedFile passes an empty status on failure;
        /// GetCompoundResponseItem uses its own local constant of the same name instead.
        /// </summary>
        private string finalStatus = "";

        /// <summary>
        /// Expects GetFileData to have filled _fileData and the job to be loaded. The chunk hash is
        /// compared only when the client sent one: with an empty _hash, the helper returns "",
        /// which equals _hash, so the check passes.
        /// </summary>
        public void SaveJob(HttpRequestMessage request)
        {
            if (_fileData != null)
            {
                int numBytesRead = _fileData.Length;
                string hashOfChunk = CheckHashForInvalidUpload(_fileData, _hash);
                if (hashOfChunk != _hash)
                {
                    var msg = "Chunk hash mismatch.";
                    _logger.LogError($"UploadId='{_uploadId}' {msg} Recieved {numBytesRead} bytes. Query string hash is '{_hash}', calculated hash is '{hashOfChunk}'.");
                    throw new ODataException(HttpStatusCode.InternalServerError, msg);
                }

                //parse query string and form variables
                NameValueCollection queryString;
                NameValueCollection nvc;
                // Query and form values come from HttpContext.Current rather than from the request
                // argument, so this step needs a live ASP.NET request context.
                SharedUtils.ParseQueryString(HttpContext.Current.Request.Url.Query.TrimStart('?'), SharedUtils.AllowedClientQueryStringParameters, out queryString, out nvc);
                NameValueCollection uploadParams;
                uploadParams = MeldaRix.Libraries.StorageCenter.Utils.GetUploadParams(queryString, nvc, HttpContext.Current.Request.Form, null);

                // A missing byteOffset or index becomes -1; a non-numeric value makes Parse throw
                // a FormatException.
                long byteOffset = uploadParams["byteOffset"] == null ? -1 : long.Parse(uploadParams["byteOffset"]);
                // The index is read from the request URI itself, while byteOffset comes from the
                // merged upload parameters above.
                int index = HttpUtility.ParseQueryString(request.RequestUri.Query).Get("index") == null ? -1 : int.Parse(HttpUtility.ParseQueryString(request.RequestUri.Query).Get("index"));

                UploadFileWrapper finalFile = new UploadFileWrapper(_job);

                // The running hash is updated before the bytes are written, so both steps see the
                // same chunk, offset and index.
                finalFile.UpdateRunningHash(_fileData, byteOffset, index, _job.NumberOfUploadThreads);
                finalFile.WriteBytes(_fileData, byteOffset, index); // write to the file
                // Progress grows by the bytes actually received and is then saved both to the
                // job's status and to UploadList, so clients that poll can see it.
                _job.BytesReceivedSoFar += numBytesRead;
                _job.Save();
                UploadList.UpdateUpload(_job.UploadId, _job.BytesReceivedSoFar);
                // Drops the chunk's bytes once they are written and counted.
                Array.Resize(ref _fileData, 0);
            }
            else
            {
                throw new ODataException(HttpStatusCode.InternalServerError, "Null chunk received for UploadId =" + _uploadId);
            }
        }

        /// <summary>
        /// Needs _parentId and a loaded job, and throws when the id yields no folder path. Example:
        /// folder "D:\lib" becomes "D:\lib\", so a Filename of "a.txt" gives _finalFilePath
        /// "D:\lib\a.txt".
        /// </summary>
        public void GetTargetPath()
        {
            _targetPath = FileUtility.GetDecryptedFolderPathById(_parentId);

            if (_targetPath.IsNullOrEmpty())
            {
                throw new ODataException(HttpStatusCode.InternalServerError, "File uploaded with no target id");
            }
            if (!_targetPath.EndsWith(@"\"))
            {
                _targetPath += @"\";
            }
            _finalFilePath = _targetPath + _job.Filename;
            // Plain concatenation, so TempDir needs a trailing separator for this to name a file
            // inside it. SaveUploadedFile later uses this path as the upload source.
            _localPath = _job.TempDir + _job.NewFileName;
        }

        /// <summary>
        /// Every value comes from the request URI's query string, which is parsed again for each
        /// key. parentid, hash, filehash and tool default to empty, uploadid to null, and filesize
        /// to -1; a non-numeric filesize throws.
        /// </summary>
        public void ParseParameters(HttpRequestMessage request)
        {
            //parse our specfic request parameters
            _parentId = HttpUtility.ParseQueryString(request.RequestUri.Query).Get("parentid") ?? "";
            _uploadId = HttpUtility.ParseQueryString(request.RequestUri.Query).Get("uploadid");
            _hash = HttpUtility.ParseQueryString(request.RequestUri.Query).Get("hash") ?? "";
            _fileHash = HttpUtility.ParseQueryString(request.RequestUri.Query).Get("filehash") ?? "";
            _tool = HttpUtility.ParseQueryString(request.RequestUri.Query).Get("tool") ?? "";
            _fileSize = HttpUtility.ParseQueryString(request.RequestUri.Query).Get("filesize") == null ? -1 : long.Parse(HttpUtility.ParseQueryString(request.RequestUri.Query).Get("filesize"));
            // The fixed prefix is always added, even when no tool was sent.
            _tool = "StorageZoneConnector-" + _tool;
            // Overwrite becomes true only for a trimmed "true" in any case or for "1"; any other
            // value leaves it as it was.
            var overwriteStr = HttpUtility.ParseQueryString(request.RequestUri.Query).Get("overwrite");
            if (!overwriteStr.IsNullOrEmpty())
            {
                overwriteStr = overwriteStr.Trim();
                if (overwriteStr.ToLower().Equals("true") || overwriteStr.Equals("1"))
                    _overwrite = true;
            }

        }

        /// <summary>
        /// A null uploadid is not equal to "", so rejecting it is left to IsUploadIdValid.
        /// </summary>
        public void ValidateParameters()
        {
            // Validate the input parameters
            if (_uploadId == "" || _parentId.IsNullOrEmpty() || !_inputParameterValidator.IsUploadIdValid(_uploadId))
            {
                throw new ODataException(HttpStatusCode.InternalServerError, "ProcessUploadData: ID='" + _uploadId + "' Missing or invalid parameters.");
            }
        }

        /// <summary>
        /// Building the ThreadedUpload loads the job's saved state by id; an empty Filename is
        /// taken to mean that no such upload exists.
        /// </summary>
        public void GetAndValidateUploadJob()
        {
            _job = new ThreadedUpload(_uploadId);
            if (_job.Filename == "")
            {
                throw new ODataException(HttpStatusCode.InternalServerError, $"ProcessUploadData: ID='{_uploadId}' Unrecognized Upload ID.");
            }
        }

        /// <summary>
        /// Returns the hex MD5 of the chunk, or "" without hashing when no hash was sent, which
        /// lets the comparison in SaveJob pass.
        /// </summary>
        private static string CheckHashForInvalidUpload(byte[] fileData, string hash)
        {
            var hashOfChunk = "";
            if (!hash.IsNullOrEmpty())
            {
                hashOfChunk = StorageCenter.EncryptionLibrary.Utils.BytesToHex(Wrapper.CreateMD5Object().GetBytes(fileData));
            }

            return hashOfChunk;
        }

        public class CustomMultipartFormDataStreamProvider : MultipartFormDataStreamProvider
        {
            public CustomMultipartFormDataStreamProvider(string path) : base(path) { }

            /// <summary>
            /// A new name for each part, so chunks of one upload sent at the same time under the same
            /// client file name do not share a temp file.
            /// </summary>
            public override string GetLocalFileName(System.Net.Http.Headers.HttpContentHeaders headers)
            {
                // The "n" format gives 32 hex digits with no hyphens and no extension.
                return Guid.NewGuid().ToString("n");
            }
        }

        /// <summary>
        /// Reads the request body into _fileData and returns it. A multipart body is first written
        /// to a file under the job's temp dir, then read back and deleted; any other body is read
        /// straight from the content stream.
        /// </summary>
        public byte[] GetFileData(HttpRequestMessage request)
        {
            _fileData = null;
            List<string> filenames = new List<string>();

            if (request.Content.IsMimeMultipartContent())
            {
                var root = _job.TempDir;
                var streamProvider = new CustomMultipartFormDataStreamProvider(root);
                // The multipart read runs on a long-running task and is waited on synchronously,
                // so the caller blocks until the whole body is on disk.
                var task = Task.Factory.StartNew(() => {
                        return request.Content.ReadAsMultipartAsync(streamProvider).Result.Contents;

                    },
                    CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);

                task.Wait();

                foreach (var file in streamProvider.FileData)
                {
                    filenames.Add(Path.GetFileName(file.LocalFileName));
                }

                // Only the first file part is read; with no file parts, FirstOrDefault gives null
                // and the path is just TempDir.
                var fullfilename = _job.TempDir + filenames.FirstOrDefault();
                // The cast to int limits one chunk to int.MaxValue bytes.
                int bytesToRead = (int)new FileInfo(fullfilename).Length;
                _fileData = new byte[bytesToRead];
                FileStream fs = new FileStream(fullfilename, FileMode.Open, FileAccess.Read,
                    FileShare.Read);
                fs.Read(_fileData, 0, bytesToRead);
                fs.Close();

                System.IO.File.Delete(fullfilename);
            }
            else
            {
                var t = request.Content.ReadAsStreamAsync();
                // The loop keeps reading until the buffer is full or the stream ends, because one
                // Read may return fewer bytes than asked; stream.Length needs a stream that
                // supports seeking.
                t.ContinueWith(readTask =>
                {
                    var stream = readTask.Result;
                    _fileData = new byte[stream.Length];
                    if (_fileData.Length > 0)
                    {
                        int read = 0, count;
                        while (read < _fileData.Length && (count = stream.Read(_fileData, read, _fileData.Length - read)) > 0)
                            read += count;
                    }
                }).Wait();
            }
            return _fileData;
        }

        /// <summary>
        /// Runs on the finish call. A hash already stored on the job takes precedence; the filehash
        /// query value is used only when none is stored.
        /// </summary>
        public void GetUploadedFileHash()
        {
            // The client sends the file's hash with the finish call.
            if (_job.FileHash.IsNullOrEmpty())
                _job.FileHash = _fileHash;
            UploadFileWrapper finalFile = new UploadFileWrapper(_job);
            var computedHash = finalFile.ComputeFinalHash();
            var calcHash = "";

            // The check is skipped for empty files and for a hash of "none" in any case. calcHash
            // is always empty here, so only the comparison with the computed hash can fail.
            if (_job.FileSize > 0 && _job.FileHash.ToLower() != "none" && (computedHash != _job.FileHash || (!calcHash.IsNullOrEmpty() && calcHash != _job.FileHash)))
            {
                var msg = "File hash does not match.";
                if (computedHash != _job.FileHash) // first check the initial size and hash
                {
                    _logger.LogError(msg + " Sent hash was '" + _job.FileHash + "' but the received file's computed hash is '" + computedHash + "'.");
                    throw new ApplicationException(msg); // caught by the global exception handler
                }
                else if (!calcHash.IsNullOrEmpty() && calcHash != _job.FileHash) // then the calculated hash, if we have one
                {
                    _logger.LogError(msg + " Sent hash was '" + _job.FileHash + "' but the received file's calculated hash is '" + calcHash + "'.");
                    throw new ApplicationException(msg); // caught by the global exception handler
                }
            }

            // GetUploadedItem later reports this value as the saved file's md5.
            _computedFinalHash = computedHash;
        }

        /// <summary>
        /// Uses the same parsing as ParseParameters and only ever sets the flag to true, never back
        /// to false.
        /// </summary>
        public void GetOverwriteSetting(HttpRequestMessage request)
        {
            var overwriteStr = HttpUtility.ParseQueryString(request.RequestUri.Query).Get("overwrite");
            if (!overwriteStr.IsNullOrEmpty())
            {
                overwriteStr = overwriteStr.Trim();
                if (overwriteStr.ToLower().Equals("true") || overwriteStr.Equals("1"))
                    _overwrite = true;
            }
        }

        /// <summary>
        /// Uploads the temp file at _localPath to the parent folder under the job's file name and
        /// returns the new file's id. On failure it marks the upload finished in UploadList,
        /// deletes the temp directory, and throws a 500 with the returned error or a default
        /// message.
        /// </summary>
        public string SaveUploadedFile()
        {
            string error;
            string fileId;

            //Save file to StorageZone
            var uploaded = SharePointUtility.Upload(_job.Filename, _parentId, _localPath, out error, out fileId);
            if (!uploaded)
            {
                // set the status to "Done" so the client knows about it if polling
                UploadList.FinishedOneStepUpload(_uploadId, _fileSize, _fileSize, finalStatus);
                NeatUploadUtils.DeleteDirectory(_job.TempDir);
                throw new ODataException(HttpStatusCode.InternalServerError, error ?? "File data not saved.");
            }
            return fileId;
        }

        /// <summary>
        /// Uses the job's stored FileSize rather than the filesize query value, together with the
        /// path from GetTargetPath and the hash from GetUploadedFileHash.
        /// </summary>
        public ItemUpload GetUploadedItem(string fileId)
        {
            var item = new ItemUpload(_job.Filename, _job.FileSize, _finalFilePath, _computedFinalHash, fileId, string.Empty);
            return item;
        }

        /// <summary>
        /// Besides building the reply fields, this marks the upload finished with a success status
        /// and deletes the temp directory, so it must only be called after the file has been saved.
        /// </summary>
        public CompoundResponse GetCompoundResponseItem(ItemUpload itemUploaded)
        {

            _item = new CompoundResponse();
            // This local constant shadows the finalStatus field.
            const string finalStatus = "(success)";
            _item.Add("id", itemUploaded.FileID);
            _item.Add("filename", itemUploaded.Filename);
            _item.Add("displayname", itemUploaded.Filename);
            _item.Add("size", itemUploaded.Size);
            _item.Add("md5", itemUploaded.Hash);
            // set the status to "Done" so the client knows about it if polling
            UploadList.FinishedOneStepUpload(_uploadId, _fileSize, _fileSize, finalStatus);
            NeatUploadUtils.DeleteDirectory(_job.TempDir);
            return _item;
        }
    }
}
