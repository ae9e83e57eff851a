/*
 * Talks to the lock service over HTTP. Each public method maps to one request on a locks resource,
 * which SendAsync builds and sends and ReadAsync reads. SendAsync looks up the endpoint on every
 * call, adds the current user's name in a header unless the call runs as the service account, and
 * sends through the named client from IHttpClientFactory. Any failure status other than the
 * conflict case surfaces as HttpRequestException from EnsureSuccessStatusCode.
 */
using System.Net;
using System.Net.Http.Json;
using MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Resources;
using MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Util;

namespace MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Cico;

/// <summary>
/// Client of the zone's lock (check-in/check-out) service at the endpoint that ICicoUtility
/// reports. Locks are keyed by file path and held by the calling user, whose name is sent along;
/// a lock held by another user is answered with 409, which is raised as LockedByDifferentUser.
/// </summary>
public class CicoApiClient : ICicoApiClient
{
    private const string UserHeader = "X-Cico-User";
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ICicoUtility _cicoUtility;
    private readonly IUserUtil _userUtil;

    public CicoApiClient(IHttpClientFactory httpClientFactory, ICicoUtility cicoUtility, IUserUtil userUtil)
    {
        _httpClientFactory = httpClientFactory ?? throw new ArgumentNullException(nameof(httpClientFactory));
        _cicoUtility = cicoUtility ?? throw new ArgumentNullException(nameof(cicoUtility));
        _userUtil = userUtil ?? throw new ArgumentNullException(nameof(userUtil));
    }

    public async Task<bool> IsAliveAsync()
    {
        using var response = await SendAsync(HttpMethod.Get, "alive", null, asServiceAccount: true);
        // A failure status gives false without throwing, unlike the calls that go through
        // ReadAsync.
        return response.IsSuccessStatusCode && await response.Content.ReadFromJsonAsync<bool>();
    }

    public async Task<bool> UnlockFileWithServiceAccountAsync(RequestedFile requestedFile)
    {
        // Sent as the service account with force=true, so no user name goes with the request.
        using var response = await SendAsync(HttpMethod.Delete, "locks?force=true&path=" + Uri.EscapeDataString(requestedFile.FilePath), null, asServiceAccount: true);
        return await ReadAsync<bool>(response);
    }

    public async Task<LockedFileInfo> GetLockedFileInfo(string filePath)
    {
        using var response = await SendAsync(HttpMethod.Get, "locks?path=" + Uri.EscapeDataString(filePath), null);
        // 404 means there is no lock on the path and gives null; a 409 still throws through
        // ReadAsync.
        return response.StatusCode == HttpStatusCode.NotFound ? null : await ReadAsync<LockedFileInfo>(response);
    }

    public async Task<LockedFileInfo> LockFile(string filePath, string sfUserId, bool temporaryOperation, string oldFilePath)
    {
        // The body is JSON with FilePath, UserId and OldFilePath, and OldFilePath may be null.
        using var response = await SendAsync(HttpMethod.Post, "locks", new { FilePath = filePath, UserId = sfUserId, OldFilePath = oldFilePath });
        return await ReadAsync<LockedFileInfo>(response);
    }

    public async Task<bool> UnlockFile(string filePath, bool temporaryOperation)
    {
        using var response = await SendAsync(HttpMethod.Delete, "locks?path=" + Uri.EscapeDataString(filePath), null);
        return await ReadAsync<bool>(response);
    }

    public async Task<Dictionary<string, LockedFileInfo>> ReleaseLocksForFolderOps(string folderPath)
    {
        using var response = await SendAsync(HttpMethod.Post, "locks/release?folder=" + Uri.EscapeDataString(folderPath), null);
        return await ReadAsync<Dictionary<string, LockedFileInfo>>(response);
    }

    public async Task<Dictionary<string, LockedFileInfo>> GetCheckedOutFiles(string parentFolderPath)
    {
        using var response = await SendAsync(HttpMethod.Get, "locks?folder=" + Uri.EscapeDataString(parentFolderPath), null);
        return await ReadAsync<Dictionary<string, LockedFileInfo>>(response);
    }

    private Task<HttpResponseMessage> SendAsync(HttpMethod method, string relativeUri, object body, bool asServiceAccount = false)
    {
        string endpoint = _cicoUtility.GetCicoEndpoint();
        // Checked on every call, so a missing endpoint fails before any request is built.
        if (string.IsNullOrEmpty(endpoint))
        {
            throw new InvalidOperationException("The lock service endpoint is not configured.");
        }

        // The trailing slash makes relativeUri resolve under the endpoint's path: a base path
        // ending in /cico turns "locks" into /cico/locks, whereas without the slash "locks" would
        // replace the last segment and give /locks.
        var request = new HttpRequestMessage(method, new Uri(new Uri(endpoint.TrimEnd('/') + "/"), relativeUri));
        if (!asServiceAccount)
        {
            request.Headers.Add(UserHeader, _userUtil.GetCurrentUserName());
        }
        if (body != null)
        {
            // JsonContent.Create serializes the anonymous object with System.Text.Json defaults.
            request.Content = JsonContent.Create(body);
        }
        return _httpClientFactory.CreateClient(CifsConstants.CicoHttpClientName).SendAsync(request);
    }

    private static async Task<T> ReadAsync<T>(HttpResponseMessage response)
    {
        // Checked before EnsureSuccessStatusCode so that a conflict surfaces with the user-facing
        // message rather than as HttpRequestException.
        if (response.StatusCode == HttpStatusCode.Conflict)
        {
            throw new Exception(AppResources.LockedByDifferentUser);
        }
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<T>();
    }
}
