/*
 * ASP.NET page that receives uploaded files and writes each one into a SharePoint folder through
 * SharePointUtility.Upload. Page_Load checks authentication and the request parameters. It
 * resolves the parent id to a folder path, stores that path in the targetPath field and insists on
 * POST. It then collects files from three sources: the eleven form file controls, a zero-byte
 * request carrying only a name, and a raw request body. Each helper returns 1 per uploaded file
 * and appends an ItemUpload, and Page_Load uses those items to write either "OK" or a compound API
 * response and to publish analytics events. Response.End stops a request at any point by raising
 * ThreadAbortException. The finally block then always records the finished upload in UploadList.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.Extensions.Logging;
using MeldaRix.Api.Client.Models;
using MeldaRix.Api.Common;
using SharePointConnector.Mappers;
using SharePointConnector.Util;
using MeldaRix.Api.Models;
using MeldaRix.Libraries.Common.Extensions;
using MeldaRix.Libraries.Filters;
using MeldaRix.Libraries.Logging;
using MeldaRix.Libraries.RemoteStorage;
using MeldaRix.Libraries.StorageCenter;
using MeldaRix.StorageCenter.Connector.Web.Shared.EventAnalytics;
using MeldaRix.StorageCenter.Connector.Web.Shared.Uploaders;
using MeldaRix.StorageCenter.Web.Shared.ApiCommon;
using AutoMapper;
using MeldaRix.Api.Client;
using Brettle.Web.NeatUpload;

#region ::MeldaRix POST Parameters::
//
// File1
// File2
// ..
// File10
// Filedata          : This is a special File handle which is still under development.
//
// Filedata.FileName : This is a more reliable parameter that can be used to get the file name from POST. No XML parsing is necessary.
// FileName          : This is the file name, but has to be retrieved by xml parsing.
// 
// overwrite         : overwrite existing file (true|false). Flash always send false. checke file exists!
// 
// start             : file partition offset
// sid               : Unique uploadID  ,  treat it same as uploadID
//
// uploadid          : This is the same ad sid above.
// parentid          : ID of Containing Folder
//
// trunc             : no description. not used in code-base
// 
// fmt               : if value is xml, instead of sending OK, apiCommon. is used to write apiCommon response.
// title             : not used in code base
// filesize          : size of file
// raw               : upload as raw file without name info.
// details           : No Description. not used in code-base
// unzip             : No Description. not used in code-base
// zerobyte          : true, only send parameters.
// dontunzip         : No Description. not used in code-base
// preview           : No Description. not used in code-base
// firstbatch        : No Description. not used in code-base
// ipaddress         : No Description. not used in code-base
// SPHostUrl         : No Description. not used in code-base
// 
// CLIENT SPECIFIC POST PARAMETER
// ------------------------------
// 
// 
// Flash Parameters
//
// PROPERTY                     -   DESCRIPTION
//
// SFAPIVersion                 -   This is the current API in use. If it's from the new API, it is v3
// SourceHTTPVersion            -   This is the actual http version in use. The header itself also has this.
// content_transfer_encoding    -   Flash sends it, but we don't seem to be using it.
// Content-Type                 -   Standard Content-Type. Application/octet-stream, most of the time.
// Content-Disposition          -   Standard Content-Disposition. HTTP Header. Form Data. Will contain filename. Which we can grab.
// Content-Length               -   Content-Length of the http request.
// Authorization                -   Authorization for the http request.
//
// zerofilename                 -   Flash has a comma seperated file name parameter for zerobyte file. file name can include comma(,) and other delimiters. This needs some attention.
#endregion

namespace SharePointConnector.Uploaders
{
	/// <summary>
	/// Page code behind the upload endpoint; one instance serves one request, so targetPath and the
	/// item list belong to that request only.
	/// </summary>
	public class Upload : Page
	{
		/// <summary>
		/// Protected so the page markup binds these controls by name; File1 to File10 and Filedata
		/// are the inputs scanned for posted files.
		/// </summary>
		protected System.Web.UI.HtmlControls.HtmlForm Form1;
		protected InputFile File1;
		protected InputFile File2;
		protected InputFile File3;
		protected InputFile File4;
		protected InputFile File5;
		protected InputFile File6;
		protected InputFile File7;
		protected InputFile File8;
		protected InputFile File9;
		protected InputFile File10;
		protected InputFile Filedata;
		protected System.Web.UI.WebControls.Label lblResults;
		/// <summary>
		/// Checks the upload id format in ValidateParameters.
		/// </summary>
		private readonly IInputParameterValidator _inputParameterValidator = new InputParameterValidator();

		/// <summary>
		/// Static, so one logger is shared by every request to this page.
		/// </summary>
		private static readonly ILogger<Upload> _logger = new SzcLogger<Upload>();

		/// <summary>
		/// Event handler that is called when the page is loaded.  This is the entry point that is called when
		/// the browser makes a request to upload files.  Files are processed and sent to SharePoint using the
		/// Client Side Object Model (CSOM).
		/// 
		/// Different clients may send their file in different form components, so we loop through them all
		/// and process whichever one has non-null content.
		///   
		/// Once the file is read locally from SharePoint it is then inserted into SharePoint using the CSOM.
		///   
		/// The specific file we are uploading to SharePoint is known before this method is called and is passed in.
		/// 
		/// There is a call to PublishEvent in the middle of the method. This is to report the file size for analytics. 
		///   
		/// Performance - this process starts when a browser posts a file or files to MeldaRix.  This process
		/// call reads the file and writes it to SharePoint so there is both disk and network access in a tight loop
		/// until all the bytes have been transferred.  For that reason this process will generally obtain
		/// the bulk of the processing time.  Using SharePoint CSOM remote API is more efficient than writing methods
		/// to talking directly with the database.
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Usage", "CA2202:Do not dispose objects multiple times")]
		protected void Page_Load(object sender, System.EventArgs e)
		{
			// The principal must be set from the session cookie first, because Impersonate relies
			// on the current identity.
			SharePointConnector.Util.Auth.SetCurrentPrincipalFromSessionCookie();

			// Impersonation is used here only as an authentication check. A null context ends the
			// request with "Invalid Auth".
			WindowsImpersonationContext impContext = SharePointConnector.Util.Auth.Impersonate();
			if (impContext == null)
			{
				var errmsg = "upload.aspx: Invalid Auth";
				_logger.LogError(errmsg);
				ApiHelper.WriteError(errmsg);
				Response.End();
				return;
			}
			// Impersonation is undone straight away, so all later work runs under the original
			// identity.
			SharePointConnector.Util.Auth.UnImpersonate(impContext);

			// Declared before the try block so the finally block can report them; they stay "" and
			// 0 if the request ends early.
			var auditmsg = "";
			long numBytes = 0;

			// Return header that tells client what methods & headers are allowed before sending PUT
			if (this.Page.Request.HttpMethod == "OPTIONS")
				Response.End();

			// Called outside the try block, so an exception here skips the error handlers and the
			// finally below.
			var uploadParams = UploadLogic.GetUploadParams(HttpContext.Current);

			#region ::Process Attached File(s)::
			try
			{
				// Response.End raises ThreadAbortException, which ends the rest of this block; the
				// finally still records the upload.
				if (uploadParams.ParentId.IsNullOrEmpty())
				{
					var errmsg = "upload.aspx: ID='" + uploadParams.ParentId + "' Missing parameters.";
					_logger.LogError(errmsg);
					ApiHelper.WriteError(errmsg);
					Response.End();
				}

				// ValidateParameters repeats the parent id check and also checks the upload id.
				// That id later becomes part of a temp directory name in the helpers.
				ValidateParameters(uploadParams.UploadId, uploadParams.ParentId);

				// Turns the parent id into a folder path; an empty result ends the request.
				var decryptedPath = FileUtility.GetDecryptedFolderPathById(uploadParams.ParentId);
				if (decryptedPath.IsNullOrEmpty())
				{
					var errmsg = "Upload.aspx: Could not resolve the target path from parent id";
					_logger.LogError(errmsg);
					ApiHelper.WriteError(errmsg);
					Response.End();
				}

				// Must be set before any Process helper runs, because they all build item paths
				// from targetPath.
				targetPath = decryptedPath;

				// Adds the trailing slash so a file name can be appended directly: "lib/folder"
				// plus "a.txt" gives "lib/folder/a.txt".
				if (!targetPath.EndsWith(@"/")) 
					targetPath += @"/";

				// Checked only after the parameters and path resolve, so a bad id is reported
				// before a wrong method.
				ValidateIsPost(uploadParams.UploadId);

				// fileNames gets temp file paths as keys from ProcessZeroByteFile. The key count
				// numbers the temp files, and the keys drive the byte count below.
				var fileNames = new Hashtable();
				var fileHashes = new Hashtable();
				var container = new Hashtable();

				//keep track of the uploaded files to send them to ProcessFileControl (for publishing)
				var itemsUploaded = new List<ItemUpload>();
				// With unzip requested, nothing is read from the file controls. The count then
				// comes only from the zero-byte and raw paths, and ends as "No files were
				// received" if those add nothing.
				int numFiles = 0;
				if (uploadParams.UnZip)
				{
					_logger.LogError("Upload.aspx::Page_load() Unzip capability not supported");
				}
				else
				{
					// Controls without a file add 0, so the result here is between 0 and 11.
					numFiles += ProcessFileControls(new[] { File1, File2, File3, File4, File5, File6, File7, File8, File9, File10, Filedata }, uploadParams.UploadId, fileNames, container, uploadParams.ParentId, itemsUploaded);
				}

				// The zero-byte and raw paths add to the count from the controls, so one request
				// can count files from several sources.
				if (uploadParams.ZeroByte)
				{
					//We should come here for flash uploads as zero byte file - only with file name and some other parameters.
					_logger.LogDebug("upload.aspx.cs calling ProcessZeroByteFile()");
					numFiles += ProcessZeroByteFile(uploadParams.FileName ?? "", uploadParams.UploadId, fileNames, uploadParams.ParentId, itemsUploaded);
				}

				if (uploadParams.Raw)
				{
					numFiles += ProcessRawPostedFile(uploadParams.FileName ?? "", uploadParams.UploadId, fileNames, container, uploadParams.ParentId, itemsUploaded);
				}

				// Builds the audit text: 1 gives "(1 file)", 3 gives "(3 files)", and 0 gives "(0
				// files)".
				auditmsg = String.Format("({0} file{1})", numFiles, ((numFiles == 1) ? "" : "s"));

				_logger.LogDebug(String.Format("upload.aspx: ID='{0}', FileCount={1}", uploadParams.UploadId, numFiles));

				// Every helper that returns 1 also adds an ItemUpload, so reaching past this check
				// means itemsUploaded is not empty.
				if (numFiles == 0)
				{
					var errmsg = "upload.aspx: ID='" + uploadParams.UploadId + "' No files were received!";
					_logger.LogError(errmsg);
					ApiHelper.WriteError(errmsg);
					Response.End();
				}

				#region --count bytes uploaded
				// Adds up the on-disk length of each recorded temp file. A file that cannot be
				// read adds nothing, so numBytes counts only what is still on disk.
				foreach (string filename in fileNames.Keys)
				{
					long filesize = 0;
					try
					{
						FileInfo fi = new FileInfo(filename);
						filesize = fi.Length;
						numBytes += filesize;
					}
					catch {/* swallow*/}
				}
				#endregion


				// assemble list of namespaced filenames for display
				#region ::Generate Report::
				var ns = new ArrayList();
				foreach (string token in fileHashes.Keys)
					ns.Add(token);

				#endregion

				//all the files are uploaded at this point
				string format = Request["fmt"];
				// Any non-empty fmt value selects the compound API response; without fmt the
				// client gets plain "OK".
				if (!string.IsNullOrEmpty(format))
				{
					CompoundResponse results = new CompoundResponse();
					results.Add("uploadid", uploadParams.UploadId);

					if (!uploadParams.ParentId.IsNullOrEmpty())
						results.Add("parentid", uploadParams.ParentId);

					// First() cannot throw here, because the numFiles check above guarantees at
					// least one item.
					ItemUpload item = itemsUploaded.First();

					// The upload API is only supporting one file.  So the caller should only support one upload anyway.
					if (numFiles == 1)
					{
						// With two or more files only uploadid and parentid are returned, with no
						// per-file details.
						results.Add("id", item.FileID);
						results.Add("filename", item.Filename);
						results.Add("displayname", item.Filename);
						results.Add("size", item.Size);
						results.Add("md5", item.Hash);
					}
					try
					{
						//Mono has no PageAsyncTask(Func<Task>): run the PublishEvent task to its end on this request
						//thread, then write the response.
						Func<Task> asyncTask = () => PublishEvent(itemsUploaded);
						// PublishEvent catches failures per item. The outer catch handles anything
						// else, so the success response is still written.
						RequestThread.Run(asyncTask);
					}
					catch(Exception ex)
					{
						_logger.LogError(ex, "Exception while Publishing");
					}
					// Writes a single compound result under the "item" key.
					ApiHelper.WriteSuccessCompoundArray("item", new[] { results });
					Response.End();
				}
				else
				{
					Response.Write("OK");
					Response.End();
				}
			}
			catch (System.Threading.ThreadAbortException)
			{
				// This usually happens when Response.End() is called.
				return;
			}
			catch (Exception ex)
			{
				// Any other failure is logged and its message is written as an API error, then the
				// request ends.
				_logger.LogError(ex, "upload.aspx :: Exception thrown");
				ApiHelper.WriteError(ex.Message);
				Response.End();
				return;
			}
			#endregion
			finally
			{
				// Runs on every exit from the try block, including aborts from Response.End.
				// numBytes is passed as both byte values along with the audit text. Nothing is
				// recorded when the upload id is null or empty.
				if ((uploadParams.UploadId ?? "") != "")
					UploadList.FinishedOneStepUpload(uploadParams.UploadId, numBytes, numBytes, auditmsg);
			}
		}
		
		/// <summary>
		/// Publishes the connector upload event.
		/// </summary>
		/// <param name="itemsUploaded">Information on the uploaded items.</param>
		/// <returns></returns>
		public async Task PublishEvent(List<ItemUpload> itemsUploaded)
		{
			// Each item is published on its own; a failure is logged as a warning and the loop
			// moves on to the next item.
			foreach (var itemUploaded in itemsUploaded)
			{
				try
				{
					string connectorId;
					string docLib;
					string fileName;
					// A fresh serializer instance and event handler are created for every item.
					var ser = SharePointSerializer.GetInstance();
					var eventHandler = new ConnectorEventHandler();

					// fileID = connectorid:library:filepath
					SharePointUtility.GetDecryptedPathById(itemUploaded.FileID, out connectorId, out docLib, out fileName);

					// this will return a file or folder, depending on what is in fileName
					Microsoft.SharePoint.Client.ClientObject targetItem = SharePointUtility.Get(connectorId, docLib, fileName);
					// Converts the SharePoint file or folder object into the API Item model.
					MeldaRix.Api.Models.Item oDataItem = ser.ToOData(targetItem);

					// Point the url at the v3 endpoint instead of upload.aspx
					string urlPath = oDataItem.url.ToString();
					urlPath = urlPath.Replace("upload.aspx", "v3");
					oDataItem.url = new Uri(urlPath);

					//Gets the MeldaRixClient with the default auth params.
					var sfClient = await ShareUtility.GetMeldaRixClientAsync();

					// AutoMapper turns the API model Item into the client model Item that the
					// event handler expects.
					AutoMapper.IMapper mapper = SFClientModelMapper.GetMapper();
					// Sends the item's size and hash with the fixed source tag "SP" and a null
					// last argument.
					await eventHandler.PublishConnectorUploadEvent(
							sfClient,
							mapper.Map<MeldaRix.Api.Client.Models.Item>(oDataItem),
							itemUploaded.Size, itemUploaded.Hash, "SP", null);
				}
				catch (Exception ex)
				{
					_logger.LogWarning(ex, "Failed to publish event.");
				}
			}
		}

		
		/// <summary>
		/// Validates that the method has been set to POST.  If not, it writes an error message.
		/// </summary>
		/// <param name="uploadId"></param>
		private void ValidateIsPost(string uploadId)
		{
			// Any method other than POST, such as PUT or GET, ends the request.
			if (this.Page.Request.HttpMethod != "POST")
			{
				var errmsg = "upload.aspx: ID='" + uploadId + "' Invalid request method - " + Request.HttpMethod + ".";

				_logger.LogError(errmsg);
				ApiHelper.WriteError(errmsg);

				// Writes a plain "ERROR: " line after the API error.
				Response.Write(String.Format("ERROR: {0}", errmsg));
				Response.End();
			}
		}

		/// <summary>
		/// Uploads each file.  "File1".."File10" are supported.  There is also a special FileData but
		/// it is not currently functioning.  
		/// </summary>
		private int ProcessFileControls(IEnumerable<InputFile> fileControls, string uploadId,
			Hashtable files, Hashtable fileHashes, string parentid, List<ItemUpload> itemsUploaded)
		{
			// Each control adds 0 or 1. A failed upload ends the request inside
			// ProcessFileControl, so later controls are never processed.
			int numfiles = 0;
			foreach (InputFile fc in fileControls)
				numfiles += ProcessFileControl(fc, uploadId, files, fileHashes, parentid, itemsUploaded);
			return numfiles;
		}

		/// <summary>
		/// Uploads one file.  Some clients will perform multiple tests to check if the 
		/// upload is allowed to proceed.  These tests occur before the file is uploaded
		/// so there are some conditions where a file needs to be rejected because it is
		/// not the correct size or does not match a hash or something like that.
		/// 
		/// This code derived from MeldaRix's V1_UploadControl code.
		/// </summary>
		[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.MSInternal", "CA903:InternalNamespaceShouldNotContainPublicTypes")]
		[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Usage", "CA2202:Do not dispose objects multiple times")]
		private int ProcessFileControl(InputFile fileControl, string uploadId,
			Hashtable files, Hashtable fileHashes, string parentid, List<ItemUpload> itemsUploaded)
		{
			// Controls without a posted file are skipped and count as 0.
			if (!fileControl.HasFile)
				return 0;

			// An empty posted file goes through the zero-byte path, which creates and uploads an
			// empty file under the control's file name.
			if (fileControl.ContentLength == 0)
				return ProcessZeroByteFile(fileControl.FileName, uploadId, files, parentid, itemsUploaded);

			// Sanitizing first means the SharePoint upload and the recorded item path use the same
			// name.
			var filename = Utils.SanitizeFilename(fileControl.FileName);
			var filepath = targetPath + filename;

			//get file content
			string error;
			string fileId;
			// The control's content length becomes the item size reported in the response and the
			// event.
			long numBytes = fileControl.ContentLength;

			//Beyond Trust software may be used in certain environments that scans for web delimiters. 
			//Due to this a workaround of writing to temp disk and checking the file size was implemented.
			//That should be compliant with BT because there is no usage of batch web delimiters.
			//This method is significant memory usage reduction as we simply dont stream the file into memory before sending. 
			if (!SharePointUtility.Upload(filename, parentid, fileControl.TmpFile.FullName, out error, out fileId))
			{
				_logger.LogError("upload-streaming-2.aspx.cs Page_Load(): Upload failed for File:(" + filename + ") Error:(" + error + ")");

				// A non-empty upload error is passed through; otherwise a generic message naming
				// the file is written.
				if (!String.IsNullOrEmpty(error))
					ApiHelper.WriteError(ApiErrorCode.GeneralError, error);
				else
					ApiHelper.WriteError(ApiErrorCode.GeneralError, String.Format("Upload failed for File:({0})", filename));

				// Ends the whole request, so Page_Load's abort handler and finally take over.
				HttpContext.Current.Response.End();
			}

			// The control's FinalHash is stored as the item hash, which becomes "md5" in the
			// response and the hash in the event.
			ItemUpload item = new ItemUpload(filename, numBytes, filepath, fileControl.FinalHash, fileId, string.Empty);
			itemsUploaded.Add(item);
			return 1;
		}

		/// <summary>
		/// In several web browsers it is possible to send an empty file but there would still
		/// be several parameters included with the upload.  This method extracts parameters from the
		/// HttpContext and creates a blank file of size 0 and a filename obtained from a parameter, which
		/// is then uploaded to SharePoint.
		/// </summary>
		/// <param name="filename">Name to use for this new file.</param>
		/// <param name="uploadId"></param>
		/// <param name="parentid">Folder where we'll create this file.</param>
		/// <returns></returns>
		[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.MSInternal", "CA903:InternalNamespaceShouldNotContainPublicTypes")]
		private int ProcessZeroByteFile(string filename, string uploadId, Hashtable files, string parentid, List<ItemUpload> itemsUploaded)
		{
			// Sanitized first, so the temp file extension, the SharePoint name and the item path
			// all use the cleaned name.
			filename = Utils.SanitizeFilename(filename);

			// One temp directory per upload id, for example TempDir plus "ul-abc" plus the
			// separator.
			string tempdir = Configuration.TempDir + "ul-" + uploadId + System.IO.Path.DirectorySeparatorChar;
			if (!Directory.Exists(tempdir))
				Directory.CreateDirectory(tempdir);

			// Temp files are numbered by the files already recorded: the first "notes.txt" becomes
			// "file0.txt" and the next becomes "file1.txt".
			string tempfile = "file" + files.Keys.Count.ToString() + Path.GetExtension(filename);

			if (!Directory.Exists(tempdir))
				Directory.CreateDirectory(tempdir);

			// Creates an empty file and closes the handle at once, so the upload can open it.
			new FileStream(tempdir + tempfile, FileMode.Create).Close();
			// Records temp path to name; the key count numbers later temp files and Page_Load
			// counts bytes from these keys.
			files.Add(tempdir + tempfile, filename);

			string error;
			string fileId;
			if (!SharePointUtility.Upload(filename, parentid, tempdir + tempfile, out error, out fileId))
			{
				_logger.LogError("upload.aspx.cs ProcessZeroByteFile(): Upload failed for File:(" + filename + ") Error:(" + error + ")");
				// A null error is replaced by a generic message naming the file.
				ApiHelper.WriteError(ApiErrorCode.GeneralError, error ?? String.Format("Upload failed for File:({0})", filename));
				// The directory is deleted before Response.End, because the abort skips everything
				// after it.
				NeatUploadUtils.DeleteDirectory(tempdir);
				HttpContext.Current.Response.End();
			}
			NeatUploadUtils.DeleteDirectory(tempdir);

			// Recorded with size 0, an empty hash, and the path targetPath plus the sanitized
			// name.
			itemsUploaded.Add(new ItemUpload(filename, 0, targetPath + filename, string.Empty, fileId, string.Empty));
			return 1;
		}

		[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Globalization", "CA1303:Do not pass literals as localized parameters", MessageId = "MeldaRix.StorageCenter.Connector.Web.Shared.ApiCommon.ApiHelper.WriteError(System.String)")][System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Usage", "CA2202:Do not dispose objects multiple times")]		
		private int ProcessRawPostedFile(string filename, string uploadId, 
			Hashtable files, Hashtable fileHashes, string parentid, List<ItemUpload> itemsUploaded)
		{
			// The sanitized name becomes the temp file name as well as the SharePoint name.
			filename = Utils.SanitizeFilename(filename);

			// Uses the same per-upload temp directory layout as ProcessZeroByteFile.
			string tempdir = Configuration.TempDir + "ul-" + uploadId + System.IO.Path.DirectorySeparatorChar;
			if (!Directory.Exists(tempdir))
				Directory.CreateDirectory(tempdir);

			string tempfile = tempdir + filename;

			var filepath = targetPath + filename;
			//Writes the raw file data to the operating system's temporary folder

			_logger.LogDebug($"upload.aspx.cs ProcessRawPostedFile(): using new code={!Configuration.DisableFlashUploadImprovements}, Request.TotalBytes={Request.TotalBytes}");
			// TotalBytes is the length of the whole request body, which is treated as the file
			// content.
			int ContentLength = Request.TotalBytes;

			// The buffer holds the whole body in memory, so memory use grows with the upload size.
			byte[] buffer = new byte[ContentLength];
			//here we are loading the binary rep of the file into buffer
			Stream stream = Request.InputStream;
			// A single Read call into the buffer; the stream is then closed.
			stream.Read(buffer, 0, ContentLength);
			stream.Close();

			//create a buffer similar in byte size to that of the raw file contents and stream,
			//this was an improvement request made by Flash for page performance. Here good old C#
			//does most of the work for us memory improvement is clearly seen when performing a task manager
			//measurement before and after utilizing the stream methods.
			FileStream fs = new FileStream(tempfile, FileMode.Create);
			// Writes ContentLength bytes from the buffer to the temp file, which the upload then
			// reads from disk.
			fs.Write(buffer, 0, ContentLength);
			fs.Close();

			string error;
			string fileId;

			if (!SharePointUtility.Upload(filename, parentid, tempfile, out error, out fileId))
			{
				_logger.LogError("upload-streaming-2.aspx.cs Page_Load(): Upload failed for File:(" + filename +
				                 ") Error:(" + error + ")");

				if (!String.IsNullOrEmpty(error))
					ApiHelper.WriteError(ApiErrorCode.GeneralError, error);
				else
					ApiHelper.WriteError(ApiErrorCode.GeneralError, String.Format("Upload failed for File:({0})", filename));

				// Cleanup runs before Response.End, because the abort skips the cleanup below it.
				NeatUploadUtils.DeleteDirectory(tempdir);
				Response.End();
			}

			NeatUploadUtils.DeleteDirectory(tempdir);

			// The item size is the request body length, and the hash is empty.
			ItemUpload item = new ItemUpload(filename, ContentLength, filepath, string.Empty, fileId, string.Empty);
			itemsUploaded.Add(item);
			return 1;
		}


		/// <summary>
		/// Tests whether the two key parameters are valid so we can process the rest of the request.
		/// </summary>
		private void ValidateParameters(string uploadId, string parentId)
		{
			// Fails when uploadId is exactly "", when parentId is null or empty, or when the
			// validator rejects uploadId.
			if (uploadId == "" || parentId.IsNullOrEmpty() || !_inputParameterValidator.IsUploadIdValid(uploadId))
			{
				_logger.LogError("upload-streaming-2.aspx: ID='" + uploadId + "' Missing or invalid parameters.");
				ApiHelper.WriteError("upload-streaming-2.aspx: ID='" + uploadId + "' Missing or invalid parameters.");
				Response.End();
			}
		}

		#region Web Form Designer generated code
		/// <summary>
		/// InitializeComponent runs before base.OnInit, so designer wiring is in place before the
		/// base class raises Init.
		/// </summary>
		protected override void OnInit(EventArgs e)
		{
			//
			// CODEGEN: This call is required by the ASP.NET Web Form Designer.
			//
			InitializeComponent();
			base.OnInit(e);
		}

		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{

		}
		#endregion

		/// <summary>
		/// Stays "" until Page_Load sets it to the resolved folder path with a trailing slash.
		/// </summary>
		private string targetPath = "";
	}
}
