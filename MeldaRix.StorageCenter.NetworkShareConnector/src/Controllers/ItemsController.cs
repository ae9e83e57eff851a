/*
 * Serves the v3 Items REST endpoints for files and folders on a network share. Most actions
 * rebuild the full encoded request URL, read the "knownRoots" dictionary from HttpContext.Items,
 * and hand both to the item service, which does the actual work and builds the response model.
 * Download is handled here: it resolves an item id to a file path, opens the file under the
 * caller's impersonated identity, returns a full or ranged stream, and publishes an analytics
 * event for full downloads. Upload checks the file name and base version, then returns the
 * specification from a method-specific uploader; the chunk and finish URLs are passed on to upload
 * services. Several endpoints only answer 501.
 */
using AutoMapper;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Formatters;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using MeldaRix.Api.Models;
using MeldaRix.StorageCenter.Connector.Web.Shared.EventAnalytics;
using MeldaRix.StorageCenter.Connector.Web.Shared.Util;
using MeldaRix.StorageCenter.NetworkShareConnector.Attributes;
using MeldaRix.StorageCenter.NetworkShareConnector.Authentication;
using MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic;
using MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Items;
using MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Mappers;
using MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Resources;
using MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Uploaders;
using MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Util;
using MeldaRix.StorageCenter.Web.Shared;
using MeldaRix.StorageCenter.Web.Shared.Authentication;
using MeldaRix.StorageCenter.Web.Shared.HttpContextUtils;
using MeldaRix.Libraries.Common;
using MeldaRix.Libraries.StorageCenter;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using MeldaRix.StorageCenter.Common.Extensions;
using Task = System.Threading.Tasks.Task;

namespace MeldaRix.StorageCenter.NetworkShareConnector.Controllers
{
    [ApiController]
    public class ItemsController : ControllerBase
    {
        /// <summary>
        /// Each injected dependency is checked for null in the constructor, so every field except
        /// the mapper is guaranteed non-null once the controller exists.
        /// </summary>
        private readonly IConnectorEventHandler _eventHandler;
        private readonly INetworkShareSerializer _networkShareSerializer;
        private readonly IFileUtility _fileUtility;
        private readonly IAuthService _authService;
        private readonly IMeldaRixClientFactory _meldaRixClientFactory;
        private readonly IUploaderFactory _uploaderFactory;
        private readonly IItemService _itemService;
        /// <summary>
        /// Not injected; the constructor fills it from a static factory. Only the download
        /// analytics path uses it.
        /// </summary>
        private readonly IMapper _mapper;
        private readonly ILogger<ItemsController> _logger;

        public ItemsController(
            IConnectorEventHandler eventHandler,
            INetworkShareSerializer networkShareSerializer,
            IFileUtility fileUtility,
            IAuthService authService,
            IMeldaRixClientFactory meldaRixClientFactory,
            IUploaderFactory uploaderFactory,
            IItemService itemService,
            ILogger<ItemsController> logger)
        {
            // A missing registration fails when the controller is built, not later inside an
            // action that happens to use that dependency.
            _eventHandler = eventHandler ?? throw new ArgumentNullException(nameof(eventHandler));
            _networkShareSerializer = networkShareSerializer ?? throw new ArgumentNullException(nameof(networkShareSerializer));
            _fileUtility = fileUtility ?? throw new ArgumentNullException(nameof(fileUtility));
            _authService = authService ?? throw new ArgumentNullException(nameof(authService));
            _meldaRixClientFactory = meldaRixClientFactory ?? throw new ArgumentNullException(nameof(meldaRixClientFactory));
            _uploaderFactory = uploaderFactory ?? throw new ArgumentNullException(nameof(uploaderFactory));
            _itemService = itemService ?? throw new ArgumentNullException(nameof(itemService));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            // The mapper turns the connector's OData Item into the API client's Item model for the
            // analytics event.
            _mapper = SFClientModelMapper.GetMapper();
        }

        // GET /v3/Items - Get

        [CifsAuthorize(new[] { "Cookie" })]
        [FeatureFilter(true, false, false)]
        [HttpGet]
        [Route("~/v3/Items")]
        public Item Get()
        {
            // The collection root is not served, so this always answers 501.
            throw new ODataException(HttpStatusCode.NotImplemented, "Get not implemented.");
        }

        // GET /v3/Items({id}) - Get

        [CifsAuthorize(new[] { "Cookie" })]
        [FeatureFilter(true, false, false)]
        [HttpGet]
        [Route("~/v3/Items({id})")]
        public Item Get(string id, bool setRoot = false)
        {
            // The full encoded URL, including scheme, host, path base and query string, is what
            // the service receives as the request context.
            Uri requestUri = new Uri(UriHelper.GetEncodedUrl(HttpContext.Request));
            // The "as" cast yields null if the stored value is not this dictionary type. The
            // service then receives null and must cope with it.
            var knownRoots = HttpContext.Items["knownRoots"] as Dictionary<string, RemoteReference>;

            Item item = _itemService.Get(id, requestUri, knownRoots);

            // With setRoot, the fetched item becomes a root reference whose path is "/". The
            // reference is kept for later requests in a cookie.
            if (setRoot)
            {

                // The empty SymbolicLinkId and the request URL as SymbolicLinkParent tie the root
                // to the request that created it.
                RemoteReference rootRef = new RemoteReference
                {
                    ItemIdPath = "/",
                    ChildItemId = item.Id,
                    SymbolicLinkId = "",
                    SymbolicLinkParent = requestUri
                };

                // The cookie is only placed in HttpContext.Items under "rootCookie"; this method
                // never appends it to the response. Items.Add throws if that key is already
                // present for this request. For an item id "abc" the cookie name is "sfrootabc".
                // It is secure-only, expires one day from local server time, and is scoped to the
                // app's path base.
                HttpContext.Items.Add("rootCookie", new ResponseCookie()
                {
                    Name = "sfroot" + item.Id,
                    Value = rootRef.Encode(false),
                    Secure = true,
                    Expires = DateTime.Now.AddDays(1),
                    Path = HttpContext.Request.PathBase
                });
            }
            // The item is returned whether or not setRoot was set, so a cookie is only a side
            // effect.
            return item;
        }

        // GET /v3/Items/ByPath

        [CifsAuthorize(new[] { "Cookie" })]
        [FeatureFilter(true, false, false)]
        [HttpGet]
        [Route("~/v3/Items/ByPath")]
        public Item ByPath(string path)
        {
            // The absolute path is screened before any URL or service work happens. A rejected
            // path ends in 403.
            if (!FileUtility.CheckIfPathAllowed(path))
            {
                throw new ODataException(HttpStatusCode.Forbidden, "Path not allowed.");
            }

            // This overload passes no knownRoots, so the service resolves the path on its own.
            Uri requestUri = new Uri(UriHelper.GetEncodedUrl(HttpContext.Request));

            return _itemService.GetByPath(path, requestUri);
        }

        // GET /v3/Items({parentid})/ByPath

        [CifsAuthorize(new[] { "Cookie" })]
        [FeatureFilter(true, false, false)]
        [HttpGet]
        [Route("~/v3/Items({parentid})/ByPath")]
        public Item ByPath(string parentid, string path)
        {
            // Here the path is taken relative to parentid, and the known roots are passed so the
            // parent id can be resolved.
            Uri requestUri = new Uri(UriHelper.GetEncodedUrl(HttpContext.Request));
            var knownRoots = HttpContext.Items["knownRoots"] as Dictionary<string, RemoteReference>;

            return _itemService.GetByPath(parentid, path, requestUri, knownRoots);
        }

        // POST /v3/Items({parentid})/Folder - Create Folder
        // POST /v3/Items({parentid})/Folder?overwrite=false - Create Folder

        [CifsAuthorize(new[] { "Cookie" })]
        [FeatureFilter(false, true, false)]
        [HttpPost]
        [Route("~/v3/Items({parentid})/Folder")]
        public Item CreateFolder(string parentid, Item item, bool overwrite = false)
        {
            Uri requestUri = new Uri(UriHelper.GetEncodedUrl(HttpContext.Request));
            var knownRoots = HttpContext.Items["knownRoots"] as Dictionary<string, RemoteReference>;

            // overwrite defaults to false. Whether an existing folder causes an error or is
            // replaced is decided by the service.
            return _itemService.CreateFolder(parentid, item, overwrite, requestUri, knownRoots);
        }

        // GET /v3/Items({parentid})/Parent

        [CifsAuthorize(new[] { "Cookie" })]
        [FeatureFilter(true, false, false)]
        [Route("~/v3/Items({parentid})/Parent")]
        [HttpGet]
        public Item GetParent(string parentid)
        {
            Uri requestUri = new Uri(UriHelper.GetEncodedUrl(HttpContext.Request));
            var knownRoots = HttpContext.Items["knownRoots"] as Dictionary<string, RemoteReference>;

            // The service returns null when the item has no parent, for example a root.
            var parent = _itemService.GetParent(parentid, requestUri, knownRoots);

            if (parent == null)
            {
                // That null becomes 404 rather than an empty 200 body.
                throw new ODataException(HttpStatusCode.NotFound, "Item does not have a parent");
            }

            return parent;
        }

        // GET /v3/Items({parentId})/Children

        [CifsAuthorize(new[] { "Cookie" })]
        [FeatureFilter(true, false, false)]
        [Route("~/v3/Items({parentId})/Children")]
        [HttpGet]
        public ODataFeed<Item> GetChildren(string parentid)
        {
            Uri requestUri = new Uri(UriHelper.GetEncodedUrl(HttpContext.Request));
            var knownRoots = HttpContext.Items["knownRoots"] as Dictionary<string, RemoteReference>;

            // Paging or filtering from the query string can only come through requestUri, since
            // nothing else from the query is passed.
            return _itemService.GetChildren(parentid, requestUri, knownRoots);
        }

        // GET /v3/Items({parentid})/Search

        [CifsAuthorize(new[] { "Cookie" })]
        [FeatureFilter(true, false, false)]
        [Route("~/v3/Items({parentid})/Search")]
        [HttpGet]
        public ODataFeed<Item> Search(string parentid, string query, bool recursive = true)
        {
            Uri requestUri = new Uri(UriHelper.GetEncodedUrl(HttpContext.Request));

            // recursive defaults to true. No knownRoots are passed for search.
            return _itemService.Search(parentid, query, recursive, requestUri);
        }

        // PATCH /v3/Items({id}) - Patch

        [CifsAuthorize(new[] { "Cookie" })]
        [FeatureFilter(false, true, false)]
        [Route("~/v3/Items({id})")]
        [HttpPatch]
        public async Task<ODataObject> Patch(string id, Item item)
        {
            Uri requestUri = new Uri(UriHelper.GetEncodedUrl(HttpContext.Request));
            var knownRoots = HttpContext.Items["knownRoots"] as Dictionary<string, RemoteReference>;

            // The service applies the changes in the Item body and returns the updated object.
            return await _itemService.Update(id, item, requestUri, knownRoots);
        }

        // DELETE /v3/Items({id}) - Delete

        [CifsAuthorize(new[] { "Cookie" })]
        [FeatureFilter(false, true, false)]
        [Route("~/v3/Items({id})")]
        [HttpDelete]
        public async Task<IResult> Delete(string id)
        {
            Uri requestUri = new Uri(UriHelper.GetEncodedUrl(HttpContext.Request));

            // Any failure in the service propagates before the 204 below is produced.
            await _itemService.Delete(id, requestUri);

            // A successful delete answers 204 with no body.
            return ApiResult.NoContent();
        }

        // POST /v3/Items({parentid})/Copy - Copy

        [CifsAuthorize(new[] { "Cookie" })]
        [FeatureFilter(false, true, false)]
        [Route("~/v3/Items({parentid})/Copy")]
        [HttpPost]
        public async Task<ODataObject> Copy(string parentid, string targetid)
        {
            Uri requestUri = new Uri(UriHelper.GetEncodedUrl(HttpContext.Request));
            var knownRoots = HttpContext.Items["knownRoots"] as Dictionary<string, RemoteReference>;

            // Both ids are passed unchanged. Which one is the source and which the destination is
            // defined by the service.
            return await _itemService.Copy(parentid, targetid, requestUri, knownRoots);
        }

        // GET /v3/Items({parentid})/Info - Get Info

        [CifsAuthorize(new[] { "Cookie" })]
        [FeatureFilter(true, false, false)]
        [Route("~/v3/Items({parentid})/Info")]
        [HttpGet]
        public ItemInfo GetInfo(string parentid)
        {
            Uri requestUri = new Uri(UriHelper.GetEncodedUrl(HttpContext.Request));
            var knownRoots = HttpContext.Items["knownRoots"] as Dictionary<string, RemoteReference>;

            // Returns metadata about the item instead of the item itself.
            return _itemService.GetInfo(parentid, requestUri, knownRoots);
        }

        // GET /v3/Items({parentid})/Breadcrumbs - Breadcrumbs
        // GET /v3/Items({parentid})/Breadcrumbs?vroot=%7Bvroot%7D&path=%7Bpath%7D

        [CifsAuthorize(new[] { "Cookie" })]
        [FeatureFilter(true, false, false)]
        [Route("~/v3/Items({parentid})/Breadcrumbs")]
        [HttpGet]
        public ODataFeed<Item> GetBreadcrumbs(string parentid, string path = null, VRootType vroot = VRootType.All)
        {
            Uri requestUri = new Uri(UriHelper.GetEncodedUrl(HttpContext.Request));
            var knownRoots = HttpContext.Items["knownRoots"] as Dictionary<string, RemoteReference>;

            // The optional path and the known roots let the service build the chain of items from
            // the root down to parentid.
            return _itemService.GetBreadcrumbs(parentid, path, requestUri, knownRoots);
        }

        // GET /v3/Items({parentid})/Download - Download
        // GET /v3/Items({parentid})/Download?redirect=false

        [CifsAuthorize(new[] { "Cookie" })]
        [FeatureFilter(true, false, false)]
        [Route("~/v3/Items({parentid})/Download")]
        [HttpGet]
        public async Task<IResult> Download(string parentid, bool redirect = true)
        {
            // The same URL serves two purposes below: it is the source of the redirect=false link
            // and the context for the analytics item.
            Uri requestUri = new Uri(UriHelper.GetEncodedUrl(HttpContext.Request));
            var knownRoots = HttpContext.Items["knownRoots"] as Dictionary<string, RemoteReference>;

            // The id carries the share path in encrypted form. Decrypting it gives the real file
            // path that is opened below.
            string decryptedPath = _fileUtility.GetDecryptedFolderPathById(parentid);

            // This metadata gives the file name for the MIME type, the download name and the
            // analytics event. It is fetched before the redirect check, so both branches fail the
            // same way for a bad id.
            FileSystemInfo sfItem = _fileUtility.Get(decryptedPath);

            // With redirect=false the file is not streamed. The client gets JSON that points back
            // at this endpoint.
            if (!redirect)
            {
                DownloadSpecification spec = new DownloadSpecification()
                {
                    DownloadUrl = new Uri(requestUri.GetLeftPart(UriPartial.Path).Replace("http://", "https://")),
                };

                return ApiResult.Ok(SafeJsonConverter.Serialize(spec), "application/json");
            }

            // The start time is taken before the impersonated open. The window therefore includes
            // opening the file.
            DateTime startTime = DateTime.Now;

            (IResult result, bool isPartialDownload) = _authService.RunImpersonated(() => {
                // The file is opened under the caller's Windows identity, so share permissions
                // decide access. FileShare.ReadWrite lets the file be read while other processes
                // hold it open for writing. The stream is handed to the result and not disposed
                // here, except when the range is refused.
                FileStream fileStream = new FileStream(decryptedPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);

                // A non-empty Range header selects a ranged response. In that case the analytics
                // event is skipped further down.
                if (Request.Headers["Range"].FirstOrDefault().HasValue())
                {
                    try
                    {
                        // Building the partial result is where a bad range is detected, so it sits
                        // inside the try.
                        return (
                            ApiResult.PartialContent(fileStream, MimeTypes.Get(sfItem.Name)),
                            true);
                    }
                    catch (InvalidByteRangeException e)
                    {
                        // An unsatisfiable or malformed range becomes 400, and the file is closed.
                        // The exception message is appended directly after the fixed text, with
                        // no separator.
                        fileStream.Dispose();
                        // Thrown from inside the impersonated delegate, so it leaves
                        // RunImpersonated and the action as a 400.
                        throw new ODataException(HttpStatusCode.BadRequest, "Invalid Range header" + e.Message);
                    }
                }
                else
                {
                    // A full download sends the file name, so the client receives it as a named
                    // file.
                    return (
                        ApiResult.File(fileStream, MimeTypes.Get(sfItem.Name), sfItem.Name),
                        false);
                }
            }, null);

            // Only full downloads are recorded, so a client fetching many ranges of one file does
            // not produce one event per range.
            if (!isPartialDownload)
            {
                // An analytics failure must not turn a good download into an error. It is logged,
                // and the stream result is still returned.
                try
                {
                    // The end time is taken after the result object is built. The file body is
                    // written later, when the result executes, so transfer time is not included.
                    DateTime endTime = DateTime.Now;

                    await CommenceDownloadAnalyticEvent(sfItem, startTime, endTime, requestUri);
                }
                catch (Exception e)
                {
                    // The exception is logged as a warning with its details.
                    _logger.LogWarning(e, "Failed to publish download event.");
                }
            }

            // Ownership of the still-open file stream passes to the result.
            return result;
        }

        // POST /v3/Items({parentid})/Upload - Upload
        // POST /v3/Items({parentid})/Upload?method=standard&unzip=false&overwrite=false&restart=false

        [CifsAuthorize(new[] { "Cookie" })]
        [FeatureFilter(false, true, false)]
        [Route("~/v3/Items({parentid})/Upload")]
        [HttpGet]
        [HttpPost]
        public IResult Upload(string parentid, string method = "Standard", bool raw = false, string fileName = null, long fileSize = 0,
            string batchId = null, bool batchLast = false, bool canResume = false, bool startOver = false, bool unzip = false,
            string tool = "apiv3", bool overwrite = false, string title = null, string details = null, bool isSend = false,
            string sendGuid = null, string opid = null, int threadCount = 4, string responseFormat = "json", bool notify = false,
            string baseFileId = null)
        {
            // Upload accepts GET as well as POST. Either way it only returns a specification and
            // does not receive file data itself.
            Uri requestUri = new Uri(UriHelper.GetEncodedUrl(HttpContext.Request));

            // The query parameters are bundled into one request object so the checks below and the
            // uploader all read the same values.
            ItemUploadRequest request = new ItemUploadRequest(parentid, method, raw, fileName, fileSize,
                batchId, batchLast, canResume, startOver, unzip, tool, overwrite, title, details, isSend,
                sendGuid, opid, threadCount, responseFormat, notify, baseFileId);

            // An invalid name is answered with 400 and the name echoed in the message, before any
            // version check or uploader is created.
            if (!_fileUtility.IsValidFilename(request.FileName))
            {
                return ApiResult.BadRequest($"The file name '{request.FileName}' contains invalid characters. Please use a different name.", null);
            }

            // BaseFileId lets the client assert which version of the file it is replacing. Without
            // it, no version check is done.
            if (!string.IsNullOrEmpty(request.BaseFileId))
            {
                // An empty result means no file with that name exists yet in the parent folder, so
                // the upload can go ahead.
                string currentFileId = _fileUtility.GetFileId(request.ParentId, request.FileName);

                // The ids are compared ignoring case. Base "A1" against current "a1" passes, while
                // base "A1" against current "B2" raises the conflict.
                if (!string.IsNullOrEmpty(currentFileId) &&
                    !string.Equals(request.BaseFileId, currentFileId, StringComparison.OrdinalIgnoreCase))
                {
                    // The 409 carries both ids and a reason code that tells the client its copy is
                    // out of date.
                    throw new ODataException(HttpStatusCode.Conflict,
                        string.Format(AppResources.ErrFileUploadConflict, request.BaseFileId, currentFileId),
                        null, ExceptionReason.FileVersionNotUpdatedToLatest);
                }
            }

            // The uploader type comes from the method parameter, which defaults to "Standard".
            IUploader uploader = _uploaderFactory.Create(request.Method);

            // BaseFileId is not passed on; it only served the conflict check above. A false result
            // from Configure is reported as 404.
            if (!uploader.Configure(request.ParentId, request.FileName, request.FileSize, request.Raw, request.BatchId, request.BatchLast, request.CanResume, request.StartOver, request.Unzip, request.Tool, request.Overwrite, request.Title, request.Details, request.IsSend, request.SendGuid, request.OpId, request.ThreadCount, request.ResponseFormat, request.Notify))
            {
                return ApiResult.NotFound();
            }

            // The context built from the request URL lets the uploader produce its URLs, such as
            // the chunk and finish endpoints below, relative to this request.
            ODataContext context = new ODataContext(requestUri);

            // The specification is serialized to JSON text and returned with an explicit JSON
            // content type.
            return ApiResult.Ok(SafeJsonConverter.Serialize(uploader.GetSpecification(context)), "application/json");
        }

        // POST /v3/ThreadedFile, /v3/ThreadedFileFinish and /upload-streaming-2.aspx - the chunk and
        // finish URLs that the uploaders hand out in the upload specification

        [CifsAuthorize(new[] { "Cookie" })]
        [FeatureFilter(false, true, false)]
        [Route("~/v3/ThreadedFile")]
        [HttpPost]
        public Task<IResult> ThreadedFile([FromServices] BusinessLogic.Uploaders.UploadHandlers.IThreadedUploadService threadedUploadService, [FromServices] IHttpContextWrapper httpContext)
        {
            // The service reads the chunk from the wrapped context and builds the whole response
            // itself.
            return threadedUploadService.HandleUploadData(httpContext);
        }

        /// <summary>
        /// The finish endpoint has the same authorization and feature filter as the chunk endpoint.
        /// The service completes the upload started by the specification.
        /// </summary>
        [CifsAuthorize(new[] { "Cookie" })]
        [FeatureFilter(false, true, false)]
        [Route("~/v3/ThreadedFileFinish")]
        [HttpPost]
        public Task<IResult> ThreadedFileFinish([FromServices] BusinessLogic.Uploaders.UploadHandlers.IThreadedUploadService threadedUploadService, [FromServices] IHttpContextWrapper httpContext)
        {
            // The finish call is sent to a separate service method from the chunk data.
            return threadedUploadService.HandleUploadFinish(httpContext);
        }

        [CifsAuthorize(new[] { "Cookie" })]
        [FeatureFilter(false, true, false)]
        [Route("~/upload-streaming-2.aspx")]
        [HttpPost]
        public async Task<IResult> UploadStreamed([FromQuery] Models.StreamedFileUploadRequest request, [FromServices] Services.IStreamedUploadHandler streamedUploadHandler)
        {
            // The handler reads the chunk synchronously from the start of the stream, so a raw body
            // is read in first.
            List<InputFile> files = new List<InputFile>();
            // The buffer is only filled for non-form bodies. A multipart request leaves it empty,
            // so the handler receives length 0 and an empty stream.
            var body = new MemoryStream();
            // For multipart form data each uploaded file becomes an InputFile with its own read
            // stream and length.
            if (HttpContext.Request.HasFormContentType)
            {
                // ReadFormAsync consumes the request body, which is why the raw copy only happens
                // in the other branch.
                files = (await HttpContext.Request.ReadFormAsync()).Files.Select(f => new InputFile(f.OpenReadStream(), f.Length)).ToList();
            }
            else
            {
                await HttpContext.Request.Body.CopyToAsync(body);
            }
            // The handler receives the request URL, the parameters converted from the query, the
            // form files, the body length as an int and the buffered body.
            var response = await streamedUploadHandler.HandleUploadData(new Uri(UriHelper.GetEncodedUrl(HttpContext.Request)), request.ToUploadParams(), files, (int)body.Length, body);
            // On success, missing data is replaced by "OK" so the JSON payload is never null. On
            // failure the handler's message goes back as 400.
            return response.IsSuccess
                ? ApiResult.Ok(Web.Shared.ApiCommon.ApiHelper.ConvertSuccess(Web.Shared.ApiCommon.OutputFormat.Json, (object)response.Data ?? "OK"), "application/json")
                : ApiResult.Error(StatusCodes.Status400BadRequest, response.Message);
        }

        // POST /v3/Items({parentid})/CheckIn - Check In

        [CifsAuthorize(new[] { "Cookie" })]
        [FeatureFilter(false, true, false)]
        [Route("~/v3/Items({parentid})/CheckIn")]
        [HttpPost]
        public void CheckIn(string parentid, string message)
        {
            // CheckIn and the following check-out, stream, note, link, symbolic-link and thumbnail
            // endpoints are routed but always answer 501.
            throw new ODataException(HttpStatusCode.NotImplemented, "CheckIn not implemented.");
        }

        // POST /v3/Items({parentid})/CheckOut - Check Out

        [CifsAuthorize(new[] { "Cookie" })]
        [FeatureFilter(false, true, false)]
        [Route("~/v3/Items({parentid})/CheckOut")]
        [HttpPost]
        public void CheckOut(string parentid)
        {
            throw new ODataException(HttpStatusCode.NotImplemented, "CheckOut not implemented.");
        }

        // POST /v3/Items({parentid})/DiscardCheckOut - Discard Check Out

        [CifsAuthorize(new[] { "Cookie" })]
        [FeatureFilter(false, true, false)]
        [Route("~/v3/Items({parentid})/DiscardCheckOut")]
        [HttpPost]
        public Item DiscardCheckOut(string parentid)
        {
            throw new ODataException(HttpStatusCode.NotImplemented, "DiscardCheckOut not implemented.");
        }

        // GET /v3/Items({parentid})/Stream - Get

        [CifsAuthorize(new[] { "Cookie" })]
        [FeatureFilter(false, true, false)]
        [Route("~/v3/Items({parentid})/Stream")]
        [HttpGet]
        public ODataFeed<Item> Stream(string parentid, bool includeDeleted = false)
        {
            throw new ODataException(HttpStatusCode.NotImplemented, "Stream not implemented.");
        }

        // POST /v3/Items({parentid})/Note - Create

        [CifsAuthorize(new[] { "Cookie" })]
        [FeatureFilter(false, true, false)]
        [Route("~/v3/Items({parentid})/Note")]
        [HttpPost]
        public Item CreateNote(string parentid, Note note)
        {
            throw new ODataException(HttpStatusCode.NotImplemented, "Note not implemented.");
        }

        // POST /v3/Items({parentid})/Link - Create

        [CifsAuthorize(new[] { "Cookie" })]
        [FeatureFilter(false, true, false)]
        [Route("~/v3/Items({parentid})/Link")]
        [HttpPost]
        public Item CreateLink(string parentid, Link link)
        {
            throw new ODataException(HttpStatusCode.NotImplemented, "Link not implemented.");
        }

        // POST /v3/Items({parentid})/SymbolicLink - Create
        // POST /v3/Items({parentid})/SymbolicLink?overwrite=false - Create

        [CifsAuthorize(new[] { "Cookie" })]
        [FeatureFilter(false, true, false)]
        [Route("~/v3/Items({parentid})/SymbolicLink")]
        [HttpPost]
        public SymbolicLink CreateSymbolicLink(string parentid, SymbolicLink symlink, bool overwrite = false)
        {
            throw new ODataException(HttpStatusCode.NotImplemented, "SymbolicLink not implemented.");
        }

        // PATCH /v3/Items/Link({id}) - Patch
        // PATCH /v3/Items/Link({id})?notify=false - Patch

        [CifsAuthorize(new[] { "Cookie" })]
        [FeatureFilter(false, true, false)]
        [Route("~/v3/Items/Link({id})")]
        [HttpPatch]
        public Item PatchLink(string id, Link link, bool notify = false)
        {
            throw new ODataException(HttpStatusCode.NotImplemented, "PatchLink not implemented.");
        }

        // PATCH /v3/Items/Note({id}) - Patch
        // PATCH /v3/Items/Note({id})?notify=false - Patch

        [CifsAuthorize(new[] { "Cookie" })]
        [FeatureFilter(false, true, false)]
        [Route("~/v3/Items/Note({id})")]
        [HttpPatch]
        public Item PatchNote(string id, Note note, bool notify = false)
        {
            throw new ODataException(HttpStatusCode.NotImplemented, "PatchNote not implemented.");
        }

        // PATCH /v3/Items/SymbolicLink({id}) - Patch

        [CifsAuthorize(new[] { "Cookie" })]
        [FeatureFilter(false, true, false)]
        [Route("~/v3/Items/SymbolicLink({id})")]
        [HttpPatch]
        public Item PatchSymbolicLink(string id, SymbolicLink symlink)
        {
            throw new ODataException(HttpStatusCode.NotImplemented, "PatchSymbolicLink not implemented.");
        }

        // GET /v3/Items({parentid})/Thumbnail
        // GET /v3/Items({parentid})/Thumbnail?size=75

        [CifsAuthorize(new[] { "Cookie" })]
        [FeatureFilter(true, false, false)]
        [Route("~/v3/Items({parentid})/Thumbnail")]
        [HttpGet]
        [HttpHead]
        public HttpResponseMessage GetThumbnail(string parentid, int size = 75)
        {
            // Thumbnails answer 501 for both GET and HEAD, whatever the size.
            throw new ODataException(HttpStatusCode.NotImplemented, "Thumbnail not implemented.");
        }

        /// <summary>
        /// Builds and publishes the download analytics event. Exceptions are not caught here; the
        /// caller in Download logs them as a warning.
        /// </summary>
        private async Task CommenceDownloadAnalyticEvent(FileSystemInfo sfItem, DateTime startTime, DateTime endTime, Uri requestUri)
        {
            // The client and user are looked up on every call and are not cached in the
            // controller.
            var (client, user) = await _meldaRixClientFactory.GetMeldaRixClientDetailsAsync();

            // The file system entry is converted into the same OData Item shape the API returns,
            // using the request URL as context.
            Item item = _networkShareSerializer.ToOData(sfItem, requestUri);

            // The item is mapped to the API client model, and "CIFS" is sent as the connector type
            // with the timing window and user.
            await _eventHandler.PublishConnectorDownloadEvent(client, _mapper.Map<MeldaRix.Api.Client.Models.Item>(item), startTime, endTime, "CIFS", user);
        }
    }
}
