/*
 * Handles the data and finish requests of an upload from the wrapped HTTP context, each returning
 * an ASP.NET Core result.
 */
using MeldaRix.StorageCenter.Web.Shared.HttpContextUtils;
using Microsoft.AspNetCore.Http;

namespace MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Uploaders.UploadHandlers;

public interface IThreadedUploadService
{
    Task<IResult> HandleUploadData(IHttpContextWrapper httpContext);
    Task<IResult> HandleUploadFinish(IHttpContextWrapper httpContext);
}
