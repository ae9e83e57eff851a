/*
 * Builds shares for sending network-share files. It creates empty shares, gathers the files behind
 * items or ids, makes titles and direct links, and copies the files into a share as a given
 * identity.
 */
using MeldaRix.Api.Client;
using MeldaRix.Api.Client.Models;

using System.Collections.Generic;
using System.IO;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;

using SFISGItem = MeldaRix.Api.Models.Item;
using SFISGShare = MeldaRix.Api.Models.Share;
using SFISGShareParams = MeldaRix.Api.Models.ShareSendParams;

namespace MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Util;

public interface IShareUtility
{
    /// <summary>
    /// CreateEmptyShareAsync takes either send parameters, or a share plus a notify flag.
    /// </summary>
    Task<SFISGShare> CreateEmptyShareAsync(IInternalMeldaRixClient sfClient, SFISGShareParams shareSendParams, IEnumerable<FileInfo> files);
    Task<SFISGShare> CreateEmptyShareAsync(IInternalMeldaRixClient sfClient, SFISGShare share, bool notify, IEnumerable<FileInfo> files);
    /// <summary>
    /// By default maxLength is 256.
    /// </summary>
    string GenerateAlternateSendTitle(IEnumerable<Item> sentItems, int maxLength = 256);
    Task<SFISGShare> GetDirectLink(SFISGShare share, System.Uri requestUri);
    IEnumerable<FileInfo> GetFiles(IEnumerable<SFISGItem> items);
    IEnumerable<FileInfo> GetFiles(IEnumerable<string> itemIds);
    Task CopyToMeldaRixAsync(
        CancellationToken ct,
        IMeldaRixClient sfClient,
        SFISGShare emptyShare,
        IEnumerable<FileInfo> fileInfos,
        IIdentity identity,
        SFISGShareParams sendParams = null);
}
