/*
 * Prepares a threaded upload. It saves a new ThreadedUpload, registers it in the upload list, and
 * builds the chunk and finish URLs that ThreadedFileHandler serves. Both URLs carry the upload,
 * batch and parent ids, so that later requests can be tied back to this upload.
 */
using System;
using System.Text;
using System.Web;
using MeldaRix.Api.Common;
using MeldaRix.Api.Models;
using MeldaRix.Libraries.StorageCenter;
using MeldaRix.StorageCenter.Connector.Web.Shared;

namespace SharePointConnector.Uploaders
{
	public class ThreadedUploader : Uploader
	{
		public ThreadedUploader() : base(UploadMethod.Threaded)
		{
		}

		/// <summary>
		/// Builds a fresh upload with nothing received yet. An empty batchID is replaced by the
		/// first 10 hex digits of a new GUID, such as 3f2a9c1b7d.
		/// </summary>
		private ThreadedUpload GetResumeOrNewUpload(string filename, int numberOfUploadThreads, long fileSize,
			string batchID, string tool, bool uploadResumeSupported, bool skipResumeCheck)
		{
			ThreadedUpload item = new ThreadedUpload
			{
				Filename = filename,
				FileSize = fileSize,
				BatchId = batchID == "" ? Guid.NewGuid().ToString("n").Substring(0, 10) : batchID,
				BytesReceivedSoFar = 0,
				NumberOfUploadThreads = numberOfUploadThreads,
				Tool = tool
			};

			UploadLogic.SetFileNameAndStreamProperties(item);
			return item;
		}

		public override bool OnPostConfigure()
		{
			// get this upload from the old style list (may have a lower SFID)
			var item = GetResumeOrNewUpload(FileName, ThreadCount, FileSize, BatchId, Tool, CanResume, true);

			if (!UploadPath.EndsWith(@"\"))
				UploadPath = UploadPath + @"\";

			item.Save();

			// A size of -1 registers the upload without a size. Any other value, 0 included, is
			// passed on.
			if (item.FileSize != -1)
				UploadList.AddStreamingUpload(item.UploadId, item.FileSize);
			else
				UploadList.AddStreamingUpload(item.UploadId);

			UploadId = item.UploadId;

			string sUrl = "https://" + HttpContext.Current.Request.Url.Authority + HttpContext.Current.Request.ApplicationPath;

			var chunkBuilder = new StringBuilder();

			// The URLs carry the item's batch id, which is the generated one when BatchId was
			// empty; AppendIsBatchLast receives BatchId itself.
			chunkBuilder.Append(sUrl +
				"/v3/ThreadedFile?uploadid=" + UploadId +
				"&batchid=" + item.BatchId +
				"&parentid=" + ParentId);

			ConnectorQueryStringUtils.AppendTool(chunkBuilder, Tool);

			ConnectorQueryStringUtils.AppendIsBatchLast(chunkBuilder, BatchId, IsBatchLast);

			ConnectorQueryStringUtils.AppendOverwrite(chunkBuilder, Overwrite);

			ConnectorQueryStringUtils.AppendIsRaw(chunkBuilder, IsRaw);

			ConnectorQueryStringUtils.AppendDetails(chunkBuilder, Details);

			ConnectorQueryStringUtils.AppendTitle(chunkBuilder, Title);

			var finishBuilder = new StringBuilder();

			// The finish URL writes its options inline instead of using ConnectorQueryStringUtils.
			// It also adds the thread count t and the URL-encoded file name, which the chunk URL
			// lacks.
			finishBuilder.Append(sUrl +
				"/v3/ThreadedFileFinish?uploadid=" + UploadId +
				"&batchid=" + item.BatchId +
				"&parentid=" + ParentId +
				"&t=" + this.ThreadCount.ToString() +
				"&filename=" + HttpUtility.UrlEncode(FileName));

			// Without a tool, uploadtool=API is sent in place of tool.
			if (string.IsNullOrEmpty(Tool))
				finishBuilder.Append("&uploadtool=API");
			else
				finishBuilder.AppendFormat("&tool={0}", Tool);

			if (Overwrite)
				finishBuilder.Append("&overwrite=true");

			if (IsRaw)
				finishBuilder.Append("&raw=1");

			if (Details != null)
				finishBuilder.Append("&details=" + HttpUtility.UrlEncode(Details));

			if (!string.IsNullOrWhiteSpace(Title))
				finishBuilder.Append("&title=" + HttpUtility.UrlEncode(Title));

			// The filesize parameter is left out for an empty file.
			if (!IsEmptyFile)
				finishBuilder.AppendFormat("&filesize={0}", HttpUtility.UrlEncode(FileSize.ToString()));

			ChunkUri = new Uri(chunkBuilder.ToString());
			FinishUri = new Uri(finishBuilder.ToString());

			return true;
		}
	}
}
