/*
 * Builds the chunk upload address for a standard upload. A fresh GUID becomes the uploadid query
 * value. The address points at upload.aspx under the current request's host and application path,
 * always over https, and shared helpers then append the remaining query options.
 */
using System;
using System.Text;
using System.Web;
using MeldaRix.Api.Models;
using MeldaRix.StorageCenter.Connector.Web.Shared;

namespace SharePointConnector.Uploaders
{
	public class StandardUploader : Uploader
	{
		public StandardUploader() : base(UploadMethod.Standard)
		{
		}

		public override bool OnPostConfigure()
		{
			// A new GUID on every call, so calling this twice gives two different upload ids. The
			// value goes only into the query string.
			var uploadId = Guid.NewGuid().ToString();

			var chunkBuilder = new StringBuilder();

			// build up the upload uri
			string sUrl = "https://" + HttpContext.Current.Request.Url.Authority + HttpContext.Current.Request.ApplicationPath;

			chunkBuilder.Append(sUrl);
			chunkBuilder.Append("/upload.aspx?uploadid=");
			chunkBuilder.Append(uploadId);
			chunkBuilder.Append("&parentid=");
			chunkBuilder.Append(ParentId);

			// load in the remaining parameters

			ConnectorQueryStringUtils.AppendTool(chunkBuilder, Tool);

			ConnectorQueryStringUtils.AppendIsBatchLast(chunkBuilder, BatchId, IsBatchLast);

			ConnectorQueryStringUtils.AppendOverwrite(chunkBuilder, Overwrite);

			ConnectorQueryStringUtils.AppendIsRaw(chunkBuilder, IsRaw);

			ConnectorQueryStringUtils.AppendDetails(chunkBuilder, Details);

			ConnectorQueryStringUtils.AppendTitle(chunkBuilder, Title);

			// The Uri constructor throws UriFormatException if the assembled text is not a valid
			// absolute address.
			ChunkUri = new Uri(chunkBuilder.ToString());
			return true;
		}
	}
}
