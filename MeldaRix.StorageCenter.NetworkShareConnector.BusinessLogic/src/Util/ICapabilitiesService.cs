/*
 * Answers asynchronously whether items can be copied to SF.
 */
using System.Threading.Tasks;

namespace MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Util;

public interface ICapabilitiesService
{
    Task<bool> CanCopyToSF();
}
