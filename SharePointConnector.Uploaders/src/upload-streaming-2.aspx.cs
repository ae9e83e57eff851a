/*
 * Receives a file in chunks over repeated POST requests and, on the last one, stores it in a
 * SharePoint folder. Each request checks auth and parameters, loads the persisted StreamingUpload
 * job, reads the chunk, appends it to a per-upload temp file through UploadFileWrapper and saves
 * the new offset and index so the next request resumes there. A finish request verifies the
 * whole-file hash, can unpack a zip, uploads each file (renaming on conflict when configured),
 * publishes one event per file and returns the item data. The finally block marks the upload
 * finished and deletes its temp folders.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Text.RegularExpressions;

using System.Security.Principal;
using System.Runtime.InteropServices;

using Brettle.Web.NeatUpload;

using StorageCenter.EncryptionLibrary;
using StorageCenter.Libraries;

using Microsoft.SharePoint.Client;

using SharePointConnector.Mappers;
using MeldaRix.Api.Common;
using MeldaRix.Api.Models;
using MeldaRix.Libraries;
using MeldaRix.Libraries.Common.Extensions;
using MeldaRix.Libraries.Filters;
using MeldaRix.Libraries.Logging;
using MeldaRix.Libraries.RemoteStorage;
using MeldaRix.Libraries.StorageCenter;
using MeldaRix.StorageCenter.Connector.Web.Shared;
using MeldaRix.StorageCenter.Connector.Web.Shared.EventAnalytics;
using MeldaRix.StorageCenter.Web.Shared.ApiCommon;
using Microsoft.Extensions.Logging;
using SharePointConnector.Util;
using Item = MeldaRix.Api.Models.Item;

namespace SharePointConnector.Uploaders
{
    /// <summary>
    /// All request handling lives in Page_Load. The static helpers keep no state between requests;
    /// job progress is carried from one request to the next only through StreamingUpload.Save.
    /// </summary>
    public class upload_streaming_2 : System.Web.UI.Page
    {
        protected System.Web.UI.HtmlControls.HtmlForm form1;
        /// <summary>
        /// File input control declared in the page markup. GetFileData tries it first, before
        /// Request.Files and the raw request body.
        /// </summary>
        protected InputFile Filedata;

        /// <summary>
        /// Used by ValidateParameters to check the format of the upload id.
        /// </summary>
        private readonly IInputParameterValidator _inputParameterValidator = new InputParameterValidator();
        /// <summary>
        /// Static, so one logger instance serves every request and the static helpers.
        /// </summary>
        private static readonly ILogger<upload_streaming_2> _logger = new SzcLogger<upload_streaming_2>();
        protected void Page_Load(object sender, EventArgs e)
        {
            // Clears any buffered output so the reply holds only what this handler writes.
            Response.Clear();

            _logger.LogDebug("upload_streaming2 PageLoad");
            Auth.SetCurrentPrincipalFromSessionCookie();
            // Impersonation here only proves that the session maps to a usable identity. The
            // context is released at once and taken again later just to create the temp folder.
            var ctx = Auth.Impersonate();
            if (ctx == null)
            {
                var errorString = "upload_streaming_2.aspx: Invalid Auth";
                _logger.LogError(errorString);
                ApiHelper.WriteError(errorString);
                // Response.End raises ThreadAbortException. Because this code sits outside the
                // try, the request stops without reaching the catch blocks below.
                Response.End();
            }
            else
            {
                Auth.UnImpersonate(ctx);
            }

            if (MeldaRix.Libraries.StorageCenter.OnPremise.IsSPEnabled() == false)
            {
                // Thrown before the try block, so none of the catch handlers below turn it into an
                // ERROR text reply.
                throw new ODataException(System.Net.HttpStatusCode.Forbidden, "This functionality is disabled", null, default(ExceptionReason));
            }

            _logger.LogDebug("After SetCurrentPrinicalFromSessionCookie");
            var message = "";
            var uploadId = "";
            var path = "";

            // Declared outside the try so the finally block can tell whether this was a finish
            // request and can pass the size on. A size of -1 means no filesize was sent.
            bool finishReceived = false;
            long size = -1;
            bool isWidget = false;
            string outputString = null;

            var url = HttpContext.Current.Request.Url.OriginalString;

            StreamingUpload job = null;

            // Every early exit below uses Response.End, which throws ThreadAbortException. The
            // first catch swallows it silently, and the finally block still runs.
            try
            {
                var authID = Request["authid"];
                uploadId = Request["uploadid"] ?? "";
                string parentId = Request["parentid"] ?? "";

                //needed to fix start fail for connector
              
                if(Page.Request.HttpMethod == "OPTIONS")
                    Response.End();
               
                // Runs after the OPTIONS check, so preflight requests end with an empty reply
                // instead of an invalid-method error.
                ValidateIsPost(uploadId);
                var uploadedFileHash = Request.QueryString["hash"] ?? "";

                var tool = Request.QueryString["tool"] ?? "Java";
                // Only finish=1 or finish=true mark the final request. Any other value is treated
                // as a plain chunk.
                finishReceived = Request.QueryString["finish"] != null && (Request.QueryString["finish"] == "1" || Request.QueryString["finish"] == "true");
                var fileHash = Request.QueryString["filehash"] ?? "";
                // A filesize that is not a number makes Int64.Parse throw. That lands in the
                // generic catch, which replies with an ERROR message.
                size = Request.QueryString["filesize"] == null ? -1 : Int64.Parse(Request.QueryString["filesize"]);
                if (tool.ToLower() == "widget")
                {
                   
                    isWidget = true;
                }
               
                tool = "StorageCenter-" + tool;

                if (fileHash.ToLower() == "none")
                {
                    isWidget = true;
                }
                // A widget tool and an explicit filehash of none both end with fileHash set to
                // "none", which later makes GetUploadedFileHash skip the whole-file comparison.
                // Example: tool=widget with filehash=abc still passes "none".
                if (isWidget)
                {
                    fileHash = "none";
                }

                ValidateParameters(uploadId, parentId);
                // Ends the request when the upload id does not match a known job.
                job = GetAndValidateUploadJob(uploadId);

                // The parent id is resolved to a folder path. An empty result ends the request
                // before anything is written.
                path = FileUtility.GetDecryptedFolderPathById(parentId);
                if (path.IsNullOrEmpty())
                {
                    _logger.LogError("target Path is empty");
                    ApiHelper.WriteError("File uploaded with no target id");
                    Response.End();
                }

                // Write the chunk
                var wroteData = false;

                if (finishReceived)
                {
                    // The hash and size sent with the finish request only fill values the job does
                    // not already hold, so values stored by earlier requests win. Example: with
                    // job.FileSize 5000 and filesize=6000, the job keeps 5000.
                    if (job.FileHash == "" && fileHash != "")
                        job.FileHash = fileHash;
                    if (job.FileSize == -1 && size != -1)
                        job.FileSize = size;
                    // After that merge, a finish request still needs both a size and a hash from
                    // some request, or it ends with an error.
                    if (job.FileSize == -1)
                    {
                        var errorStr = "upload-streaming-2.aspx: ID='" + uploadId + "' Cannot call upload-streaming-2 with finish=1 without having specified the filesize!";
                        _logger.LogError(errorStr);
                        ApiHelper.WriteError(errorStr);
                        Response.End();
                    }
                    if (string.IsNullOrEmpty(job.FileHash))
                    {
                        var error = "upload-streaming-2.aspx: ID='" + uploadId + "' Cannot call upload-streaming-2 with finish=1 without having specified the filehash!";
                        _logger.LogError(error);
                        ApiHelper.WriteError(error);
                        Response.End();
                    }
                }

                // The trailing slash lets the file name be appended directly to form the output
                // path.
                if (!path.EndsWith("/")) path += "/";

                outputString = path + job.Filename;

                // Each upload id gets its own temp folder, so chunks of concurrent uploads never
                // share files.
                job.TempDir = Configuration.TempDir + uploadId + Path.DirectorySeparatorChar;
                _logger.LogDebug("Job.TempDir " + job.TempDir);

                ctx = Auth.Impersonate();

                // The folder must exist before GetFileData runs, because it moves the posted file
                // into this folder.
                if (!Directory.Exists(job.TempDir))
                    Directory.CreateDirectory(job.TempDir);

                Auth.UnImpersonate(ctx);
                _logger.LogDebug("Temp Dir created, context unimpersonated");
                // Path of the assembled file. It is also the key that later tells the job's own
                // file apart from extracted zip entries.
                string localFilename = job.TempDir + job.NewFileName;
                
                byte[] fileData = GetFileData(job);
                _logger.LogDebug("Got FileData");

                // A missing chunk is accepted only on a finish request, which may carry no data.
                if (fileData == null && !finishReceived)
                {
                    var error = "upload-streaming-2.aspx: ID='" + uploadId + "' StorageCenter Error - Null chunk received in upload-streaming-2.aspx.";
                    _logger.LogError(error);
                    ApiHelper.WriteError(error);
                    Response.End();
                }
                else if (fileData != null)
                {
                    _logger.LogDebug("File Data is not null");
                    int dataLen = fileData.Length;
                    // When no hash was sent, this returns an empty string, the comparison passes
                    // and the chunk is stored unchecked. Otherwise the chunk's MD5 hex must equal
                    // the query hash exactly, letter case included.
                    string cHash = CheckHashForInvalidUpload(fileData, uploadedFileHash);
                    if (cHash != uploadedFileHash)
                    {
                        string sErr = "Chunk hash mismatch.";
                        _logger.LogError(string.Format("upload-streaming-2.aspx: ID='{0}' {1} Recieved {2} bytes. Query string hash is '{3}', calculated hash is '{4}'.", uploadId, sErr, dataLen, uploadedFileHash, cHash));
                        ApiHelper.WriteError(sErr);
                        Response.End();
                    }
                    UploadFileWrapper fw = new UploadFileWrapper(job);
                    // Hash and write both use the offset and index from before this chunk, and
                    // these are advanced only afterwards. Example: a first chunk of 1000 bytes
                    // goes to offset 0, index 0, and the job then stores offset 1000, index 1 for
                    // the next request.
                    fw.UpdateRunningHash(fileData, job.BytesReceivedSoFar, (int)job.Index, 1);
                    fw.WriteBytes(fileData, job.BytesReceivedSoFar, (int)job.Index);
                    _logger.LogDebug("Filewrapper.writeBytes done");
                    wroteData = true;
                    job.BytesReceivedSoFar += dataLen;
                    job.Index++;
                    // Saving the job is what lets the next request resume. Without it, the next
                    // chunk would be written at the old offset.
                    job.Save();
                    // Drops the reference to the chunk buffer so its memory can be reclaimed
                    // before the finish work.
                    Array.Resize<byte>(ref fileData, 0);
                }

                if (wroteData)
                {
                    _logger.LogDebug("chunkreceived updateupload");
                    // Reports the total bytes received so far to the upload list.
                    UploadList.UpdateUpload(job.UploadId, job.BytesReceivedSoFar);
                }

                if (!finishReceived && wroteData)
                {
                    _logger.LogDebug("Finish not set chunkreceived");
                    // A request with any fmt value gets the API success envelope. Others get the
                    // bare text true.
                    if (!string.IsNullOrEmpty(Request["fmt"]))
                    {
                        ApiHelper.WriteSuccess("OK");
                        Response.End();
                    }
                    else
                    {
                        Response.Write("true");
                        Response.End();
                    }
                }
                else if (finishReceived)
                {
                    _logger.LogDebug("chunkreceived and finish set");

                    // Throws ApplicationException on a whole-file hash mismatch. The catch below
                    // then replies with an ERROR message, and finally still removes the temp
                    // folders.
                    var hash = GetUploadedFileHash(job, tool);

                    int filecount = 0;
                    Hashtable files = new Hashtable();
                    Hashtable folderNameMapping = new Hashtable();

                    // The files table maps each local path to the name to use in SharePoint. Both
                    // branches fill it and return how many entries they added.
                    if (job.UnZip)
                    {
                        filecount += UnzipFileFromDisk(localFilename, job.Filename, uploadId, files);
                        _logger.LogDebug("****** upload-streaming-2.aspx: Extracted zip '" + job.Filename + "', ID=" + uploadId + ", Size=" + job.FileSize + ","
                            + "FileHash=" + job.FileHash + ", calculatedHash=" + hash + ", matches=" + (hash == job.FileHash));
                    }
                    else
                    {
                        _logger.LogDebug("Processing File from Disk");
                        filecount += ProcessFileFromDisk(localFilename, job, files);
                    }

                    // Only the zip branch can return zero, when RecursiveIteratePath finds no
                    // extracted files.
                    if (filecount == 0)
                    {
                        _logger.LogDebug("received filecount =0");
                        var error = "upload-streaming-2.aspx: ID='" + uploadId + "' No files processed successfully!";
                        _logger.LogError(error);
                        ApiHelper.WriteError(error);
                        Response.End();
                    }

                    List<ItemUpload> itemsUploaded = new List<ItemUpload>();

                    foreach (string localFile in files.Keys)
                    {
                        _logger.LogDebug("calling SP upload for file " + localFile);

                        try
                        {
                            string fileName = string.Empty;
                            fileName = (string)files[localFile];

                            string error, fileId;
                            // Uploads to the parent folder under the mapped name. The call fills
                            // error and fileId.
                            bool uploaded = SharePointUtility.Upload(fileName, parentId, localFile, out error, out fileId);
                            // When the first attempt fails and the config value is exactly "1",
                            // one retry is made under a fresh "- Copy (n)" name. Any failure
                            // triggers this, not only a name conflict.
                            if (!uploaded && SharePointConnector.Util.OnPremise.ReadFromConfigFile("RenameFileOnUploadConflict") == "1")
                            {
                                fileName = GetUnusedFileName(fileName, parentId);
                                uploaded = SharePointUtility.Upload(fileName, parentId, localFile, out error, out fileId);
                            }
                            // A failed file stops the whole request, so the remaining files in the
                            // table are not uploaded. Files already uploaded stay in SharePoint.
                            if (!uploaded)
                            {
                                _logger.LogError($"upload-streaming-2.aspx.cs Page_Load(): Upload failed for File:({fileName}) Error:({error})");

                                if (!string.IsNullOrEmpty(error))
                                {
                                    ApiHelper.WriteError(ApiErrorCode.UploadFileFail, error);
                                }
                                else
                                {
                                    ApiHelper.WriteError(ApiErrorCode.UploadFileFail, string.Format("Upload failed for File:({0})", fileName));
                                }
                                UploadList.FinishedOneStepUpload(uploadId, size, size, clientName: message);
                                NeatUploadUtils.DeleteDirectory(job.TempDir);
                                Response.End();
                            }
                            string parentLibraryName, decodedFilePath, parentLeafRef;
                            // The reported path is rebuilt from the parent id and the final name,
                            // which differs from the requested one after a rename.
                            SharePointUtility.GetDecryptedPathById(parentId, out parentLibraryName, out decodedFilePath, out parentLeafRef);
                            decodedFilePath = decodedFilePath.TrimEnd('/') + $"/{fileName}";
                            outputString = path.TrimEnd('/') + decodedFilePath;
                           
                            // A file taken from an unpacked zip has its own size and hash.
                            var unzipped = localFile != localFilename;
                            // Hashing a zip entry reads the whole extracted file into memory. The
                            // job's own file instead reuses the declared size and the final hash
                            // checked earlier.
                            ItemUpload fileUploaded = new ItemUpload(fileName, unzipped ? new FileInfo(localFile).Length : job.FileSize, outputString,
                                unzipped ? StorageCenter.EncryptionLibrary.Utils.BytesToHex(StorageCenter.Libraries.Encryption.Wrapper.CreateMD5Object().GetBytes(System.IO.File.ReadAllBytes(localFile))) : hash, mFileId: fileId);
                            itemsUploaded.Add(fileUploaded);
                        }
                        catch (Exception ex) { _logger.LogError(ex, "upload-streaming-2 :: Exception thrown"); throw; }
                    }

                    ArrayList folderNames = new ArrayList();
                    foreach (string srcDirectory in folderNameMapping.Keys)
                    {
                        folderNames.Add(srcDirectory);
                    }

                    // The message becomes the client name passed to FinishedOneStepUpload in
                    // finally. Example: 3 extracted files give "(3 files)" and 1 gives "(1 file)";
                    // a non-zip upload gives "(success)".
                    message = "(success)";
                    if (job.UnZip)
                    {
                        message = string.Format("({0} file{1})", filecount, (filecount == 1 ? "" : "s"));
                    }


                    // At least one item exists here, because a zero count or any failed upload has
                    // already ended the request.
                    var item = itemsUploaded.First();
                    var results = new CompoundResponse();

                    // Item details are returned only for a single file. A zip holding several
                    // files answers with an empty item entry.
                    if (filecount == 1)
                    {
                        results.Add("id", item.FileID);
                        results.Add("filename", item.Filename);
                        results.Add("displayname", item.Filename);
                        results.Add("size", item.Size);
                        results.Add("md5", item.Hash);
                    }

                    _logger.LogDebug("upload-streaming-2 returning the uploaded Item");
                    try
                    {
                        // Mono has no PageAsyncTask(Func<Task>): run PublishEvent to its end on this request
                        // thread, then write the response.
                        RequestThread.Run(() => PublishEvent(itemsUploaded));
                    }
                    catch (Exception ex)
                    {
                        // Publishing failures are only logged; the success reply below is still
                        // sent.
                        _logger.LogError(ex, "Exception while Publishing");
                    }
                    ApiHelper.WriteSuccessCompoundArray("item", new CompoundResponse[] { results });
                    Response.End();
                }
            }
            catch (System.Threading.ThreadAbortException) { }
            catch (ApplicationException ex)
            {
                // The hash mismatch thrown by GetUploadedFileHash arrives here.
                _logger.LogError(ex, "upload-streaming-2 :: Application Exception thrown");
                SendErrorMessage(string.Format("Error in upload-streaming-2.aspx - '{0}'", ex.Message),
                   string.Format("Server: {0}\r\nRequest: {1}\r\n\r\nException:\r\n\r\n{2}",
                       Request.Url.Host, Page.Request.RawUrl, ex));
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "upload-streaming-2 :: Exception thrown");
                SendErrorMessage(string.Format("Unhandled exception in upload-streaming-2.aspx - '{0}'", ex.Message),
                   string.Format("Server: {0}\r\nRequest: {1}\r\n\r\nException:\r\n\r\n{2}",
                       Request.Url.Host, Page.Request.RawUrl, ex));
            }
            finally
            {
                // Cleanup runs for every finish request once its job has loaded, whether the
                // request succeeded, failed or ended through Response.End. A request that never
                // loaded a job has nothing to mark or delete.
                if (finishReceived && job != null)
                {
                    UploadList.FinishedOneStepUpload(uploadId, size, size, clientName: message);
                    NeatUploadUtils.DeleteDirectory(job.TempDir);
                    // Also removes the folder that UnzipFileFromDisk extracts into; this name
                    // matches the one built there.
                    NeatUploadUtils.DeleteDirectory(Configuration.TempDir + "ulz-" + uploadId + Path.DirectorySeparatorChar);
                }
            }

        }

        /// <summary>
        /// Publishes one upload event per item. Each file is looked up again in SharePoint by its
        /// FileID, so the event carries the stored item's data.
        /// </summary>
        public async Task PublishEvent(List<ItemUpload> itemsUploaded)
        {

            foreach (var itemUploaded in itemsUploaded)
            {
                try
                {
                    string libraryName, decodedFilePath, fileLeafRef;
                    var serializer = SharePointSerializer.GetInstance();

                    ConnectorEventHandler eventHandler = new ConnectorEventHandler();

                    // FileID is resolved back into library name, folder path and leaf name.
                    SharePointUtility.GetDecryptedPathById(itemUploaded.FileID, out libraryName, out decodedFilePath, out fileLeafRef);

                    ClientObject clientObject;

                    clientObject = SharePointUtility.Get(libraryName, decodedFilePath, fileLeafRef);
                    var oDataItem = serializer.ToOData(clientObject);
                    string urlPath = oDataItem.url.ToString();
                    // Rewrites the item URL so it points at the v3 path instead of this page's
                    // name.
                    urlPath = urlPath.Replace("upload-streaming-2.aspx", "v3");
                    oDataItem.url = new Uri(urlPath);

                    // The client is fetched per item inside the try, so a failure here skips only
                    // that item.
                    var meldaRixClient = await ShareUtility.GetMeldaRixClientAsync();

                    var mapperToSfClient = SFClientModelMapper.GetMapper();
                    await eventHandler.PublishConnectorUploadEvent(meldaRixClient, mapperToSfClient.Map<MeldaRix.Api.Client.Models.Item>(oDataItem), itemUploaded.Size,
                        itemUploaded.Hash, "SP");
                }
                catch (Exception ex)
                {
                    // The failure is logged as a warning and the loop moves on to the next item.
                    _logger.LogWarning(ex, "Failed to publish event.");
                }
            }
        }

        /// <summary>
        /// This has been made similar to Windows Connector.
        /// </summary>
        /// <exception cref="ODataException"></exception>
        public static string GetUnusedFileName(string originalFileName, string parentid)
        {
            var ogFileExtension = "";
            var filenameWithoutNumbering = "";
            // Copy number. It starts at 1 and grows by one for each candidate name that already
            // exists.
            uint numTotalAttemptsToNameFile = 1;


            // Split the extension out of the file name
            var lastIndexOfDot = originalFileName.LastIndexOf('.');
            // The extension is everything from the last dot onward. Example: "Report (2).docx"
            // splits into "Report (2)" and ".docx", and stripping the numbering leaves "Report".
            if (lastIndexOfDot > -1)
            {
                filenameWithoutNumbering = GetFilenameWithoutDuplicateNumbering(originalFileName.Substring(0, lastIndexOfDot));
                ogFileExtension = originalFileName.Substring(lastIndexOfDot);
            }
            else
                filenameWithoutNumbering = GetFilenameWithoutDuplicateNumbering(originalFileName);



            // Restrict new file name length to '95 -ogFileExtension.Length' characters (needed for file attribute storage by MeldaRix)
            var maxLength = 95 - ogFileExtension.Length;
            // An extension of 95 characters or more leaves no room for a base name at all.
            if (maxLength < 0) maxLength = 0;


            // A shortened name is trimmed so the cut does not leave a space before the copy
            // suffix. Example: the extension .docx allows 90 base characters.
            var newFileName = filenameWithoutNumbering.Length > maxLength ? filenameWithoutNumbering.Substring(0, maxLength).Trim() : filenameWithoutNumbering;
            ClientObject clientObject = null;
            do
            {
                // Candidates run "Report - Copy (1).docx", then "(2)" and so on, until one is not
                // found.
                originalFileName = newFileName + " - Copy (" + (numTotalAttemptsToNameFile++) + ")" + ogFileExtension;
                originalFileName = originalFileName.Trim();

                //Check if file exists
                string libraryName, decodedFilePath, fileLeafRef;
                // The parent folder is resolved again on every attempt.
                SharePointUtility.GetDecryptedPathById(parentid, out libraryName, out decodedFilePath, out fileLeafRef);

                try
                {
                    clientObject = null;
                    // A non-null result means the name is taken, and the loop tries the next
                    // number.
                    clientObject = SharePointUtility.Get(libraryName, decodedFilePath + "/" + originalFileName, null);
                }
                catch (Exception ex)
                {
                    // Only exceptions with this exact HResult count as a free name: clientObject
                    // stays null and the loop ends. Any other error becomes a NotFound
                    // ODataException.
                    if (ex.HResult != -2146233088) //if exception is not because of file not found.
                    {
                        _logger.LogError(ex, "upload-streaming-2.aspx.cs GetUnusedFileName() error");
                        throw new ODataException(System.Net.HttpStatusCode.NotFound, ex.Message, null, default(ExceptionReason));
                    }

                }
            }
            while (clientObject != null);

            // Returns the first free candidate, already trimmed.
            return originalFileName;
        }





        public static string GetFilenameWithoutDuplicateNumbering(string input)
        {
            // Strips one trailing " (n)" with one to three digits. Because the group is optional,
            // a single trailing space is removed too. Example: "Report (12)" gives "Report", while
            // "Report (1234)" and "Report" come back unchanged. "Report - Copy (1)" gives "Report
            // - Copy", so the next candidate becomes "Report - Copy - Copy (1)".
            Regex numberingRegex = new Regex("^(.*) (?:\\(\\d\\d?\\d?\\))?$");
            if (input != null)
            {
                Match match = numberingRegex.Match(input);
                if (match.Success)
                {
                    return match.Groups[1].Value;
                }
            }
            // Null input, or a name without the pattern, is returned as given.
            return input;
        }


        /// <summary>
        /// Any method other than POST ends the request with an error naming that method.
        /// </summary>
        private void ValidateIsPost(string uploadID)
        {
            if (Page.Request.HttpMethod != "POST")
            {
                var errorStr = "upload-streaming-2.aspx: ID='" + uploadID + "' Invalid request method - " + Request.HttpMethod + ".";
                _logger.LogError(errorStr);
                ApiHelper.WriteError(errorStr);
                Response.End();
            }
        }

        private void ValidateParameters(string uploadId, string parentId)
        {
            // The upload id must be non-empty and pass the validator's format check, and a parent
            // id must be present.
            if (uploadId == "" || parentId.IsNullOrEmpty() || !_inputParameterValidator.IsUploadIdValid(uploadId))
            {
                _logger.LogError(string.Format("upload-streaming-2.aspx: ID='{0}' Missing or invalid parameters.", uploadId));
                ApiHelper.WriteError(string.Format("upload-streaming-2.aspx: ID='{0}' Missing or invalid parameters.", uploadId));
                Response.End();
            }
        }

        /// <summary>
        /// Static, so it ends the response through HttpContext.Current rather than the page's
        /// Response property.
        /// </summary>
        private static StreamingUpload GetAndValidateUploadJob(string uploadID)
        {
            var job = new StreamingUpload(uploadID);
            // An empty Filename on the loaded job is how an unknown upload id shows up.
            if (job.Filename == "")
            {
                var errorStr = "upload-streaming-2.aspx: ID='" + uploadID + "' Unrecognized Upload ID.";
                _logger.LogDebug(errorStr);
                ApiHelper.WriteError(errorStr);
                HttpContext.Current.Response.End();
            }
            return job;
        }

        /// <summary>
        /// Hashes the chunk only when the client sent a hash to check it against.
        /// </summary>
        private static string CheckHashForInvalidUpload(byte[] fileData, string hash)
        {
            if (!hash.IsNullOrEmpty())
            {
                byte[] buffer = StorageCenter.Libraries.Encryption.Wrapper.CreateMD5Object().GetBytes(fileData);
                return StorageCenter.EncryptionLibrary.Utils.BytesToHex(buffer);
            }
            return "";
        }

        /// <summary>
        /// Computes the whole-file hash from the running hash that UploadFileWrapper keeps across
        /// chunks, and checks it against the hash the client declared.
        /// </summary>
        private static string GetUploadedFileHash(ResumableUploadBase job, string tool)
        {
            UploadFileWrapper fw = new UploadFileWrapper(job);
            string hash = fw.ComputeFinalHash();
            string calculatedhash = "";

            string logstring = (!calculatedhash.IsNullOrEmpty()) ? "computed hash from upload info: '" + hash + "'; calculated hash from file: '" + calculatedhash + "'" : "computed hash from upload info: '" + hash + "'";
            _logger.LogDebug(logstring);
            // The check is skipped when the size is zero or less, or when the declared hash is
            // "none" in any letter case. Otherwise a mismatch throws ApplicationException.
            if (job.FileSize > 0 && job.FileHash.ToLower() != "none" && (hash != job.FileHash || (!calculatedhash.IsNullOrEmpty() && calculatedhash != job.FileHash)))
            {
                var error = "File hash does not match.";
                if (hash != job.FileHash)
                {
                    _logger.LogError(error + " Sent hash was '" + job.FileHash + "' but the received file's computed hash is '" + hash + "'.");
                    throw new ApplicationException(error);
                }
                if (!calculatedhash.IsNullOrEmpty() && calculatedhash != job.FileHash)
                {
                    _logger.LogError(error + " Sent hash was '" + job.FileHash + "' but the received file's calculated hash is '" + calculatedhash + "'.");
                    throw new ApplicationException(error);
                }
            }

            return hash;
        }

        /// <summary>
        /// Takes the chunk from the page's file control, then from the first posted file, then from
        /// the raw request body, in that order. It returns the whole chunk as one in-memory array.
        /// </summary>
        private byte[] GetFileData(ResumableUploadBase job)
        {
            byte[] fileData = null;

            if (Filedata.HasFile)
            {
                // The moved file gets a random name inside the job's temp folder so it cannot
                // overwrite the assembled file. It is deleted once read.
                string fileName = job.TempDir + Guid.NewGuid().ToString("n");
                Filedata.MoveTo(fileName, MoveToOptions.Overwrite);

                int dataLen = (int)(new FileInfo(fileName).Length);
                fileData = new byte[dataLen];
                FileStream f = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read);
                f.Read(fileData, 0, dataLen);
                f.Close();
                System.IO.File.Delete(fileName);
            }
            else if (Request.Files.Count > 0) //legacy code
            {

                // Probably will never hit this but keeping it for legacy reasons
                HttpPostedFile requestFile = Request.Files[0];
                int dataLen = requestFile.ContentLength;
                fileData = new byte[dataLen];
                Stream inputStream = requestFile.InputStream;
                // Read the chunk
                inputStream.Read(fileData, 0, dataLen);
                inputStream.Close();
            }
            else
            {
                // Get the raw chunk
                int dataLen = Request.TotalBytes;
                // TotalBytes covers the whole request body, so the chunk is the entire raw
                // content.
                fileData = new byte[dataLen];
                Stream inputStream = Request.InputStream;
                // Read the chunk
                inputStream.Read(fileData, 0, dataLen);
                inputStream.Close();
            }

            return fileData;
        }

        /// <summary>
        /// Registers the job's assembled file under the job's file name and always counts one.
        /// </summary>
        private static int ProcessFileFromDisk(string localFilename, ResumableUploadBase job, Hashtable files)
        {
            files.Add(localFilename, job.Filename);
            return 1;
        }

        /// <summary>
        /// Only a name ending in .zip, in any letter case, is extracted. Any other name is handled
        /// as a single file even when the job asked for unzip.
        /// </summary>
        private static int UnzipFileFromDisk(string localFilename, string realFilename, string uploadId, Hashtable files)
        {
            string localPath = Configuration.TempDir + "ulz-" + uploadId + Path.DirectorySeparatorChar;

            int nFileCount = 0;
            if ((Path.GetExtension(realFilename) ?? "").ToLower() == ".zip")
            {
                if (!Directory.Exists(localPath))
                    Directory.CreateDirectory(localPath);

                // Extraction goes to a ulz- folder keyed by upload id. It is kept apart from the
                // chunk folder, so the assembled zip and its entries never collide.
                ConnectorZipUtils.UnzipToDirectory(localFilename, localPath);
                // Clearing attributes is best effort. A failure is logged at debug level, and the
                // extracted files are still counted.
                try { UploadLogic.RecursiveClearAttributes(localPath); }
                catch (Exception ex) { _logger.LogDebug(ex, "Exception thrown"); }
                // Adds every extracted file to the table and returns how many were added.
                nFileCount += UploadLogic.RecursiveIteratePath(localPath, files);
            }
            else
            {
                nFileCount += ProcessFileFromDisk(localFilename, realFilename, files);
            }

            return nFileCount;
        }

        /// <summary>
        /// Works like the job overload, but maps the local file to the given plain name.
        /// </summary>
        private static int ProcessFileFromDisk(string localFilename, string realFilename, Hashtable files)
        {
            // WARNING: In this scenario, realFilename is just the filename (no path!)

            long localFileSize = new FileInfo(localFilename).Length;
            // Hashtable.Add throws on a duplicate key, so each local path can be registered only
            // once.
            files.Add(localFilename, realFilename);
            return 1;
        }

        /// <summary>
        /// Recursively copies a directory tree, overwriting files of the same name. It returns at
        /// once when source and target paths match ignoring case, which stops a folder from being
        /// copied onto itself.
        /// </summary>
        public static void CopyAll(DirectoryInfo source, DirectoryInfo target)
        {
            if (source.FullName.ToLower() == target.FullName.ToLower())
                return;

            // Check if the target directory exists, if not, create it.
            if (Directory.Exists(target.FullName) == false)
                Directory.CreateDirectory(target.FullName);

            // Copy each file into it’s new directory.
            foreach (FileInfo fi in source.GetFiles())
                fi.CopyTo(Path.Combine(target.ToString(), fi.Name), true);

            // Copy each subdirectory using recursion.
            foreach (DirectoryInfo diSourceSubDir in source.GetDirectories())
            {
                DirectoryInfo nextTargetSubDir = target.CreateSubdirectory(diSourceSubDir.Name);
                CopyAll(diSourceSubDir, nextTargetSubDir);
            }
        }

        /// <summary>
        /// Only userError is written, prefixed with "ERROR: ", and then the request ends.
        /// </summary>
        private void SendErrorMessage(string userError, string detailedError)
        {
            Response.Write("ERROR: " + userError);
            Response.End();
        }
    }
}
