/*
 * Configures a streamed upload in two steps. First it creates and saves a StreamingUpload record
 * and registers it with UploadList. Then it builds a chunk address pointing at
 * upload-streaming-2.aspx that carries the saved record's upload id and the parent id. The
 * remaining options are appended by the same query-string helpers the standard uploader uses.
 */
using System;
using System.Text;
using System.Web;
using MeldaRix.Api.Models;
using MeldaRix.Libraries.RemoteStorage;
using MeldaRix.Libraries.StorageCenter;
using MeldaRix.StorageCenter.Connector.Web.Shared;
using MeldaRix.StorageCenter.Connector.Web.Shared.Uploaders;

namespace SharePointConnector.Uploaders
{
	public class StreamedUploader : Uploader
	{
		public StreamedUploader() : base(UploadMethod.Streamed)
		{
		}

		/// <summary>
		/// Always builds a new StreamingUpload, with zero bytes received so far, and lets
		/// UploadLogic fill in its file name and stream properties.
		/// </summary>
		private StreamingUpload GetResumeOrNewUpload(string filename, long fileSize, string batchID, string tool,
			bool uploadResumeSupported, bool skipResumeCheck)
		{
			// An empty batch id is replaced by the first 10 characters of a new GUID in "n"
			// format, which has 32 hex digits and no hyphens. A null batch id is kept as it is.
			StreamingUpload item = new StreamingUpload
			{
				Filename = filename,
				FileSize = fileSize,
				BatchId = batchID == "" ? Guid.NewGuid().ToString("n").Substring(0, 10) : batchID,
				BytesReceivedSoFar = 0,
				Tool = tool,
				UnZip = Unzip
			};

			UploadLogic.SetFileNameAndStreamProperties(item);
			return item;
		}

		public override bool OnPostConfigure()
		{
			// get this upload from the old style list (may have a lower SFID)
			var legacyUpload = GetResumeOrNewUpload(FileName, FileSize, BatchId, Tool, CanResume, true);

			if (!UploadPath.EndsWith(@"\"))
				UploadPath = UploadPath + @"\";

			legacyUpload.Save();

			// A FileSize of -1 registers the upload without a size; any other value is registered
			// as the expected size.
			if (legacyUpload.FileSize != -1)
				UploadList.AddStreamingUpload(legacyUpload.UploadId, legacyUpload.FileSize);
			else
				UploadList.AddStreamingUpload(legacyUpload.UploadId);

			// UploadId is read only after Save, so the registration and the address both use the
			// id the saved record carries.
			UploadId = legacyUpload.UploadId;

			var chunkBuilder = new StringBuilder();

			string sUrl = "https://" + HttpContext.Current.Request.Url.Authority + HttpContext.Current.Request.ApplicationPath;

			chunkBuilder.Append(sUrl +"/upload-streaming-2.aspx?uploadid=" + UploadId + "&parentid=" + ParentId);

			ConnectorQueryStringUtils.AppendTool(chunkBuilder, Tool);

			ConnectorQueryStringUtils.AppendIsBatchLast(chunkBuilder, BatchId, IsBatchLast);

			ConnectorQueryStringUtils.AppendOverwrite(chunkBuilder, Overwrite);

			ConnectorQueryStringUtils.AppendIsRaw(chunkBuilder, IsRaw);

			ConnectorQueryStringUtils.AppendDetails(chunkBuilder, Details);

			ConnectorQueryStringUtils.AppendTitle(chunkBuilder, Title);

			ChunkUri = new Uri(chunkBuilder.ToString());
			return true;
		}
	}
}
