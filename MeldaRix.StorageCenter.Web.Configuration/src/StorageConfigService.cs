/*
 * Builds, saves and validates the view model for the storage zone setup page. GetViewModel reads
 * the storage center ID and account preferences, then either loads the stored zone, repository,
 * connector, preview, Azure and S3 settings or applies defaults for a new zone. SaveStorageCenter
 * checks passphrases, rebuilds a view model from stored data through GetViewModel, and packs the
 * posted and stored values into a SaveConfigContext for _adminService.Save. It then maps the
 * result onto ModelState, State and StorageCenterEditMode. The public Validate methods either add
 * ModelState errors or ask the admin service to test ICAP URLs and cloud credentials, writing the
 * outcome back into the model. State moves from Creation or Update to SubmitCreate or SubmitEdit,
 * and then back to Creation, Update or Read depending on the outcome.
 */
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using MeldaRix.Api.Client.Models;
using MeldaRix.Libraries.ConfigService.Model;
using MeldaRix.Libraries.StorageCenter;
using MeldaRix.Libraries.V6Compatibility;
using MeldaRix.StorageCenter.Common.Configuration;
using MeldaRix.StorageCenter.Common.Extensions;
using MeldaRix.StorageCenter.Common.Security;
using MeldaRix.StorageCenter.ConfigService.BusinessLogic;
using MeldaRix.StorageCenter.ConfigService.BusinessLogic.Helpers;
using MeldaRix.StorageCenter.ConfigService.BusinessLogic.Models;
using MeldaRix.StorageCenter.ConfigService.BusinessLogic.Services;
using MeldaRix.StorageCenter.Web.Configuration.Enums;
using MeldaRix.StorageCenter.Web.Configuration.Models;
using MeldaRix.StorageCenter.Web.Configuration.Utils;
using MeldaRix.StorageCenter.Web.Configuration.ViewModels;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MeldaRix.Libraries.StorageCenter.V3APIUtils;

namespace MeldaRix.StorageCenter.Web.Configuration.Services
{
    /// <summary>
    /// Setup-page operations called from outside this class. Each one works on a
    /// MeldaRixDataViewModel passed in or built here, and reports errors through
    /// ModelStateDictionary rather than through return values.
    /// </summary>
    public interface IStorageConfigService
    {
        Task<MeldaRixDataViewModel> GetViewModel();
        void SetAvailableZoneList(MeldaRixDataViewModel vm);
        void SetStorageProviderTypeList(MeldaRixDataViewModel viewModel);
        Task SaveStorageCenter(MeldaRixDataViewModel model, ModelStateDictionary modelState);
        Task<MeldaRixDataViewModel> GetFailedConfigViewModel(ModelStateDictionary modelState);
        void ValidateDLPRequest(MeldaRixDataViewModel viewModel);
        void ValidateAntivirusRequest(MeldaRixDataViewModel viewModel);
        void ValidateAzureRequest(MeldaRixDataViewModel viewModel, ModelStateDictionary modelStateDictionary);
        void ValidateAmazonRequest(MeldaRixDataViewModel viewModel, ModelStateDictionary modelState);
        void ValidateStorageCenter(MeldaRixDataViewModel viewModel, ModelStateDictionary modelState);
        MeldaRixDataViewModel GetBasicViewModel(MeldaRixDataViewModel model);
    }

    /// <summary>
    /// Has no state of its own between calls apart from the injected services and a multi-tenant
    /// flag read once. Every method reads from or writes to the view model it is given.
    /// </summary>
    public class StorageConfigService : IStorageConfigService
    {
        private readonly ILogger<StorageConfigService> _logger;
        private readonly IOnPremiseWrapper _onPremiseWrapper;
        /// <summary>
        /// Snapshot taken at construction. SetAvailableZoneList uses it, while other paths read the
        /// multi-tenant setting again from configuration when they run.
        /// </summary>
        private readonly bool _isMultiTenant;
        private readonly IStorageCenterService _storageCenterService;
        private readonly IAccountsService _accountsService;
        private readonly IAdminService _adminService;
        private readonly IApiHelper _apiHelper;
        /// <summary>
        /// Gives the typed option values (storage center, network share connector, CICO service,
        /// WOPI server, DLP and antivirus scan tasks) that the Set methods copy into the model.
        /// </summary>
        private readonly ProductOptionsWriterContainer _productOptions;

        public StorageConfigService(ILogger<StorageConfigService> logger, IOnPremiseWrapper onPremiseWrapper, IStorageCenterService storageCenterService,
            IAccountsService accountsService, IAdminService adminService, IApiHelper apiHelper, ProductOptionsWriterContainer productOptions)
        {
            _logger = logger;
            _onPremiseWrapper = onPremiseWrapper;
            // Read once from the static configuration. If that setting changes later, this
            // instance keeps the old value.
            _isMultiTenant = MeldaRix.Libraries.StorageCenter.Configuration.IsMultiTenant;
            _storageCenterService = storageCenterService;
            _accountsService = accountsService;
            _adminService = adminService;
            _apiHelper = apiHelper;
            _productOptions = productOptions;
        }
        /// <summary>
        /// InitViewRestriction runs first in every case, then exactly one of the two initialisers.
        /// On the creation path InitViewForStorageCenterCreation replaces ZoneConfig, so the
        /// connector flags just taken from preferences are discarded. On the existing-data path
        /// SetZoneConfig reuses the same ZoneConfig object but overwrites both connector flags.
        /// Exceptions from loading stored data are not caught here.
        /// </summary>
        public async Task<MeldaRixDataViewModel> GetViewModel()
        {
            var storageId = _onPremiseWrapper.GetStorageCenterId();
            var model = new MeldaRixDataViewModel(storageId);
            // Fills the permission flags from account preferences. IsDLPASTEnabled, which is set
            // here only for created storage centers, survives the existing-data path because
            // SetZoneConfig keeps the ZoneConfig object.
            await InitViewRestriction(model);
            if (model.IsStorageCenterCreated)
            {
                await InitViewWithExistingData(model);
            }
            else
            {
                InitViewForStorageCenterCreation(model);
            }

            // The existing-data path always sets Read, so this log line marks a successful load of
            // a configured zone. The creation path sets Edit and skips it.
            if (model.IsStorageCenterCreated && model.StorageCenterEditMode == StorageCenterEditMode.Read)
            {
                _logger.LogDebug("OnPreRender: SC Configured and non-Update Operation");
            }
            return model;
        }

        /// <summary>
        /// Fallback model for when the stored configuration could not be loaded. It skips account
        /// preferences and the repository, connector, preview and cloud steps. For a created
        /// storage center it sets Update and Read. A Secondary then switches to
        /// ConfigurationLoadFailed and tries to load only the zone settings, while a Primary just
        /// records an error.
        /// </summary>
        public async Task<MeldaRixDataViewModel> GetFailedConfigViewModel(ModelStateDictionary modelState)
        {
            var storageId = _onPremiseWrapper.GetStorageCenterId();
            var model = new MeldaRixDataViewModel(storageId);
            // GetBasicViewModel forces Primary and Creation. For a created storage center the
            // lines below overwrite both, and otherwise the model is returned with those defaults.
            model = GetBasicViewModel(model);
            if (model.IsStorageCenterCreated)
            {
                model.StorageCenterType = _adminService.IsPrimaryConfigServer()
                    ? StorageCenterType.Primary
                    : StorageCenterType.Secondary;
                model.State = StorageCenterState.Update;
                model.StorageCenterEditMode = StorageCenterEditMode.Read;
                model.Config.IsMultitenant = V6Config.Get<StorageCenterOptions>().IsMultiTenant;
                if (model.StorageCenterType == StorageCenterType.Secondary)
                {
                    model.State = StorageCenterState.ConfigurationLoadFailed;
                    // The error is recorded before the retry, so the page shows it even when
                    // SetZoneConfig then succeeds.
                    modelState.AddModelError(string.Empty, "Failed to get StorageZones Controller configuration from Primary zone controller");
                    // SetZoneConfig throws ArgumentException when the storage center lookup
                    // returns null. The exception is logged and swallowed so that a model is still
                    // returned.
                    try
                    {
                        await SetZoneConfig(model);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "GetFailedConfigViewModel Exception");
                    }
                }
                else
                {
                    modelState.AddModelError(string.Empty, "Failed to get StorageZones Controller configuration from Configuration Service website");
                }
            }

            return model;
        }

        /// <summary>
        /// Returns the same instance it is given, or a new one when given null. Titles depend on
        /// the model's current edit mode. Type and State are always reset to Primary and Creation,
        /// so callers that need other values assign them afterwards.
        /// </summary>
        public MeldaRixDataViewModel GetBasicViewModel(MeldaRixDataViewModel model)
        {
            if (model == null)
            {
                model = new MeldaRixDataViewModel();
            }

            SetViewModelTitles(model);
            model.StorageCenterType = StorageCenterType.Primary;
            model.State = StorageCenterState.Creation;
            return model;
        }

        /// <summary>
        /// Only Edit mode gets the "Modify" titles. Read and any other mode get the summary titles.
        /// </summary>
        public void SetViewModelTitles(MeldaRixDataViewModel model)
        {
            if (model.StorageCenterEditMode == StorageCenterEditMode.Edit)
            {
                model.SetBasicViewModelProperties("StorageZone Setup", "Modify StorageZone Configuration", "StorageZone Configuration Update");
            }
            else
            {
                model.SetBasicViewModelProperties("StorageZone Setup", "StorageZone Configuration Summary", "StorageZone Information");
            }
        }

        /// <summary>
        /// Missing preferences, or a missing flag inside them, count as false. For example, null
        /// preferences give false for storing items, the connector and DLP, and both connector
        /// flags on ZoneConfig also become false.
        /// </summary>
        private async Task InitViewRestriction(MeldaRixDataViewModel model)
        {
            var preferences = await _accountsService.GetAccountPreferencesAsync();
            model.Config.CanStoreItemsInMeldaRix = preferences?.CanStoreItemsInMeldaRix ?? false;
            model.Config.CanUseStorageZoneConnector = preferences?.EnableStorageZoneConnector ?? false;
            model.Config.CanUseDLP = preferences?.EnableDLP ?? false;

            model.Config.ZoneConfig.IsCIFSConnectorEnabled = model.Config.CanUseStorageZoneConnector;
            model.Config.ZoneConfig.IsSPConnectorEnabled = model.Config.CanUseStorageZoneConnector;
            //keep this at the end after assigning values
            if (model.IsStorageCenterCreated)
            {
                model.Config.IsMultitenant = MeldaRix.Libraries.StorageCenter.Configuration.IsMultiTenant;
                // True unless the zone is multi-tenant and DLP is allowed. For example,
                // multi-tenant true with CanUseDLP true gives false, while multi-tenant false
                // gives true whatever CanUseDLP is.
                model.Config.ZoneConfig.IsDLPASTEnabled = !model.Config.IsMultitenant ||
                                                          !model.Config.CanUseDLP;
            }
        }

        /// <summary>
        /// Loads every stored section into the model in a fixed order. A failed lookup of the
        /// stored configuration or of the storage center throws out of this method, and
        /// GetViewModel and SaveStorageCenter do not catch it.
        /// </summary>
        private async Task InitViewWithExistingData(MeldaRixDataViewModel model)
        {
            using var _ = _logger.LogBeginScope(nameof(InitViewWithExistingData));
            // Titles are picked here from the edit mode the model already has, before Read is
            // assigned below. The Primary and Creation values from GetBasicViewModel are
            // overwritten at once.
            model = GetBasicViewModel(model);
            model.StorageCenterType = _adminService.IsPrimaryConfigServer()
                ? StorageCenterType.Primary
                : StorageCenterType.Secondary;
            model.State = StorageCenterState.Update;
            model.StorageCenterEditMode = StorageCenterEditMode.Read;
            model.Config.IsMultitenant = V6Config.Get<StorageCenterOptions>().IsMultiTenant;
            // Fetched before any section is filled, so a missing configuration stops the load
            // before the model is partly populated.
            var storageCenterConfig = ConfigServiceHelpers.GetConfigfromCS(ConfigServiceHelpers.ConfigServerType.Official, true, null, true);
            if (storageCenterConfig == null)
            {
                _logger.LogError("Failed to get StorageZones Controller configuration from Configuration Service website");
                throw new System.NullReferenceException("Failed to get StorageZones Controller configuration from Configuration Service website");

            }
            // The zone config has to be filled before the repository, preview, Azure and S3 steps,
            // because each of them returns early unless EnableStorageZonesForMeldaRixData is set.
            await SetZoneConfig(model);
            // Runs before the preview, Azure and S3 steps because it creates
            // StorageRepositoryConfig when that is null, and those steps write into it without
            // checking.
            SetStorageRepositoryConfig(model, storageCenterConfig);
            // Not gated on the storage-zones flag. Connector path lists load even when MeldaRix
            // data is not stored in this zone.
            SetConnectorConfig(model);
            SetOfficeFilePreviewConfig(model);
            SetAzureConfig(model);
            // Runs after the Azure step. If both the Azure and S3 registry flags are set,
            // SelectedStorageProviderType ends as S3StorageBucket.
            SetAmazonConfig(model);
            SetStorageProviderTypeList(model);
        }

        /// <summary>
        /// Host name and external address come from the remote storage center record, while the
        /// zone ID and controller URL come from local options. The ZoneConfig object is reused when
        /// present and attached to the model again at the end. Throws ArgumentException when the
        /// storage center is not found.
        /// </summary>
        private async Task SetZoneConfig(MeldaRixDataViewModel model)
        {
            var zoneConfig = model.Config.ZoneConfig ?? new ZoneConfiguration();
            zoneConfig.PrimaryZoneController = _productOptions.StorageCenter.Value.PrimaryConfigServiceUrl;

            zoneConfig.EnableStorageZonesForMeldaRixData = OnPremise.IsStorageCenterEnabled();

            // Looks up the record by the ID held in model.Config. A null result stops the method
            // before any zone identity field is assigned.
            var storageCenter = await _storageCenterService.GetStorageCenterAsync(model.Config.StorageCenterID);
            if (storageCenter == null)
            {
                _logger.LogError("Failed to get StorageZones Controller configuration from meldarix website");
                throw new ArgumentException("Failed to get StorageZones Controller configuration from meldarix website");
            }
            zoneConfig.ZoneID = _productOptions.StorageCenter.Value.ZoneId;
            // An empty zone name is only logged, not treated as an error, so the model can carry
            // an empty ZoneName.
            zoneConfig.ZoneName = _onPremiseWrapper.GetZoneName(zoneConfig.ZoneID, true);
            zoneConfig.HostName = storageCenter.HostName;
            zoneConfig.ExternalAddress = storageCenter.ExternalAddress;
            if (string.IsNullOrEmpty(zoneConfig.ZoneName))
            {
                _logger.LogError("Zone name is empty");
            }

            // Writes the CIFS and CICO fields through model.Config.ZoneConfig, the same object as
            // zoneConfig when one was already present.
            SetCIFSConfig(model);

            zoneConfig.IsSPConnectorEnabled = OnPremise.IsSPEnabled(ConfigServiceHelpers.ConfigServerType.Official);

            zoneConfig.IsCIFSConnectorEnabled = _productOptions.NetworkShareConnector.Value.IsEnabled;
            model.Config.ZoneConfig = zoneConfig;
        }

        /// <summary>
        /// Each level is read only when the one above is enabled: CICO settings only with the
        /// network share connector, and service-account details only with CICO. When the stored
        /// password value is empty, Password keeps whatever the model already held.
        /// </summary>
        private void SetCIFSConfig(MeldaRixDataViewModel model)
        {
            model.Config.ZoneConfig.IsCIFSConnectorEnabled = _productOptions.NetworkShareConnector.Value.IsEnabled;
            if (model.Config.ZoneConfig.IsCIFSConnectorEnabled)
            {
                var cicoListenerInfo = _productOptions.CicoServiceOptions.Value;
                model.Config.ZoneConfig.EnableCICOforCIFS = cicoListenerInfo.IsEnabled;
                if (cicoListenerInfo.IsEnabled)
                {
                    model.Config.ZoneConfig.CicoCifsConfig ??= new CicoCifsConfig();
                    model.Config.ZoneConfig.CicoCifsConfig.Domain = cicoListenerInfo.ServiceAccountDomain;
                    model.Config.ZoneConfig.CicoCifsConfig.UserName = cicoListenerInfo.ServiceAccountUserName;
                    if (cicoListenerInfo.TempData4.HasValue())
                    {
                        // The stored value is passed through PlatformEncryption.UnprotectBase64
                        // before being placed in the model.
                        model.Config.ZoneConfig.CicoCifsConfig.Password = PlatformEncryption.UnprotectBase64(cicoListenerInfo.TempData4);
                    }
                }
            }
        }

        /// <summary>
        /// AllowedPaths and DeniedPaths change only when the admin service reports connectors as
        /// configured and the fetch returns a result. Otherwise they keep their earlier values,
        /// such as "*" and empty from the creation defaults.
        /// </summary>
        private void SetConnectorConfig(MeldaRixDataViewModel model)
        {
            if (_adminService.IsConnectorsConfigured())
            {
                var connectors =
                    ConfigServiceHelpers.GetConnectorsConfigfromCS(
                        ConfigServiceHelpers.ConfigServerType.Official, true);
                if (connectors != null)
                {
                    // The stored white list maps to AllowedPaths and the black list to
                    // DeniedPaths.
                    model.Config.ZoneConfig.AllowedPaths = connectors.WhiteList;
                    model.Config.ZoneConfig.DeniedPaths = connectors.BlackList;
                }
            }
        }

        private void SetOfficeFilePreviewConfig(MeldaRixDataViewModel model)
        {
            // The preview, Azure, S3 and repository steps all skip zones that do not store MeldaRix
            // data, leaving those sections unset.
            if (!model.Config.ZoneConfig.EnableStorageZonesForMeldaRixData)
            {
                return;
            }
            // Created when missing so the enable flag can be set. The repository step has already
            // made StorageRepositoryConfig itself non-null.
            model.Config.ZoneConfig.StorageRepositoryConfig.OfficeOnlinePreviewService ??= new OfficeOnlinePreviewIntergation();
            var configuration = _productOptions.WopiServer.Value;
            model.Config.ZoneConfig.StorageRepositoryConfig.OfficeOnlinePreviewService.IsEnabled = configuration.IsPreviewEnabled;
            // Editing and URL are copied only when previews are enabled. When previews are off,
            // those two fields keep their earlier values.
            if (model.Config.ZoneConfig.StorageRepositoryConfig.OfficeOnlinePreviewService.IsEnabled)
            {
                model.Config.ZoneConfig.StorageRepositoryConfig.OfficeOnlinePreviewService.EnableOnlineOfficeEditing = configuration.IsEditingEnabled;
                // A null server URI becomes an empty string, not null.
                model.Config.ZoneConfig.StorageRepositoryConfig.OfficeOnlinePreviewService.URL =
                    configuration.OfficeOnlineServerUri?.ToString() ?? string.Empty;
            }
        }

        /// <summary>
        /// Runs only when the Azure flag is set in the registry. Account name, key and container
        /// name all come from the shared storage source, and a null account name becomes an empty
        /// string.
        /// </summary>
        private void SetAzureConfig(MeldaRixDataViewModel model)
        {
            if (!model.Config.ZoneConfig.EnableStorageZonesForMeldaRixData)
            {
                return;
            }
            if (_adminService.IsAzureEnabledInRegistry())
            {

                var azureConfig = new AzureConfig
                {
                    AccountName = MeldaRix.Libraries.StorageCenter.StorageConfig.StorageConfig.GetSource().GetAccountName() ?? string.Empty,
                    AccessKey = MeldaRix.Libraries.StorageCenter.StorageConfig.StorageConfig.GetSource().GetSecretKey(),
                    ContainerName = MeldaRix.Libraries.StorageCenter.StorageConfig.StorageConfig.GetSource().GetContainerName(),
                };

                // Adds the stored container to the dropdown only if it is not blank and not
                // already listed. This lets the saved container appear as a choice before the
                // container list is queried again.
                if (!string.IsNullOrWhiteSpace(azureConfig.ContainerName) && !model.AzureContainerList.Any(i => i.Value == azureConfig.ContainerName))
                {
                    model.AzureContainerList.Add(new(azureConfig.ContainerName, azureConfig.ContainerName));
                }
                model.Config.ZoneConfig.StorageRepositoryConfig.AzureConfig = azureConfig;
                // Marks Azure as the selected provider. The S3 step that follows may overwrite
                // this choice.
                model.Config.ZoneConfig.SelectedStorageProviderType = StorageProviderType.AzureStorageContainer;
            }
        }

        /// <summary>
        /// Reads the same three storage-source fields as the Azure step: the account name becomes
        /// the S3 access key, the secret key becomes the S3 secret, and the container name becomes
        /// the bucket name.
        /// </summary>
        private void SetAmazonConfig(MeldaRixDataViewModel model)
        {
            if (!model.Config.ZoneConfig.EnableStorageZonesForMeldaRixData)
            {
                return;
            }
            if (_adminService.IsS3EnabledInRegistry())
            {
                var amazonAttr = MeldaRix.Libraries.StorageCenter.StorageConfig.StorageConfig.GetSource();
                var amazonConfig = new AmazonConfig
                {
                    S3AccessKey = amazonAttr.GetAccountName(),
                    S3SecretAccessKey = amazonAttr.GetSecretKey(),
                    BucketName = amazonAttr.GetContainerName(),
                };

                // Same rule as for Azure containers: a non-blank bucket is added once, with its
                // name used as both text and value.
                if (!string.IsNullOrWhiteSpace(amazonConfig.BucketName) && !model.AmazonBucketList.Any(i => i.Value == amazonConfig.BucketName))
                {
                    model.AmazonBucketList.Add(new(amazonConfig.BucketName, amazonConfig.BucketName));
                }
                model.Config.ZoneConfig.StorageRepositoryConfig.AmazonConfig = amazonConfig;
                model.Config.ZoneConfig.SelectedStorageProviderType = StorageProviderType.S3StorageBucket;
            }
        }

        /// <summary>
        /// Takes location, user name and encrypted password from the stored configuration, and
        /// takes the encryption, DLP and antivirus settings from local options. The DLP URL is the
        /// ICAP REQMOD address and the antivirus URL is the RESPMOD address, each copied only when
        /// that service is enabled.
        /// </summary>
        private void SetStorageRepositoryConfig(MeldaRixDataViewModel model, MeldaRix.StorageCenter.Common.Configuration.StorageCenterConfig storageCenterConfig)
        {
            if (!model.Config.ZoneConfig.EnableStorageZonesForMeldaRixData)
            {
                return;
            }
            var repoConfig = model.Config.ZoneConfig.StorageRepositoryConfig ?? new StorageRepositoryConfig();
            repoConfig.OfficeOnlinePreviewService ??= new OfficeOnlinePreviewIntergation();
            repoConfig.EnableEncryption = !OnPremise.IsEncrDisabled();
            repoConfig.DLPService ??= new ServiceIntegration();
            repoConfig.DLPService.IsEnabled = _productOptions.DlpScanTask.Value.IsEnabled;
            if (repoConfig.DLPService.IsEnabled)
            {
                repoConfig.DLPService.URL = _productOptions.DlpScanTask.Value.IcapReqModUrl;
            }
            repoConfig.AntivirusService ??= new ServiceIntegration();
            repoConfig.AntivirusService.IsEnabled = _productOptions.AntivirusScanTask.Value.IsEnabled;
            if (repoConfig.AntivirusService.IsEnabled)
            {
                repoConfig.AntivirusService.URL = _productOptions.AntivirusScanTask.Value.IcapRespModUrl;
            }
            repoConfig.Location = storageCenterConfig.StorageLocation;
            repoConfig.UserName = storageCenterConfig.StorageUserName;

            if (!string.IsNullOrEmpty(storageCenterConfig.StorageTempData))
            {
                var passPhrase = _onPremiseWrapper.GetPassPhrase();
                // The stored password is decrypted with the passphrase from the on-premise
                // wrapper. When nothing is stored, the password becomes an empty string instead of
                // keeping an old value.
                repoConfig.Password = _onPremiseWrapper.DecryptKeyAES(storageCenterConfig.StorageTempData, passPhrase, true);
            }
            else
            {
                repoConfig.Password = string.Empty;
            }
            if (string.IsNullOrEmpty(repoConfig.Location))
            {
                // An empty location is only logged. The repository config is still attached with
                // an empty Location.
                _logger.LogError("Storage Location could not be read from registry");
            }
            model.Config.ZoneConfig.StorageRepositoryConfig = repoConfig;
        }

        /// <summary>
        /// Defaults for a zone that does not exist yet: Primary type, Creation state and Edit mode.
        /// A fresh ZoneConfig has all services off, allows every path with "*", denies none, and
        /// uses this machine's name as the host.
        /// </summary>
        private void InitViewForStorageCenterCreation(MeldaRixDataViewModel model)
        {
            _logger.LogDebug("SC Not Configured or Update Operation");
            model.SetBasicViewModelProperties("StorageZone Setup", "Select MeldaRix StorageZone", "StorageZone Setup");
            model.State = StorageCenterState.Creation;
            model.StorageCenterEditMode = StorageCenterEditMode.Edit;
            model.StorageCenterType = StorageCenterType.Primary;
            model.Config.ZoneConfig = new ZoneConfiguration
            {
                EnableStorageZonesForMeldaRixData = false,
                IsCIFSConnectorEnabled = false,
                IsSPConnectorEnabled = false,
                AllowedPaths = "*",
                DeniedPaths = string.Empty,
                HostName = Environment.MachineName
            };
        }

        /// <summary>
        /// Lists only zones whose Type starts with "private", ignoring case, sorted by name, with
        /// the name used as both text and value. A null zone list is treated as empty. Entries are
        /// appended to ZoneList without clearing it first.
        /// </summary>
        public void SetAvailableZoneList(MeldaRixDataViewModel model)
        {
            using var _ = _logger.LogBeginScope(nameof(SetAvailableZoneList));
            var zoneList = _onPremiseWrapper.GetZoneList(_isMultiTenant) ?? new List<Zone>();
            _logger.LogDebug($"UpdateZoneList Enter");

            if (zoneList.Any())
            {
                _logger.LogDebug("UpdateZoneList Exit");
            }

            foreach (var item in zoneList.Where(x => x.Type.ToLower().StartsWith("private")).OrderBy(x => x.Name))
            {
                model.ZoneList.Add(new SelectListItem(item.Name, item.Name));
            }
        }

        /// <summary>
        /// Clears and rebuilds the three provider choices, so it can be called after every load or
        /// save without adding duplicates. Each value is the enum member name, for example
        /// "NetworkShare", which matches how SelectedStorageProviderType binds from the posted
        /// form.
        /// </summary>
        public void SetStorageProviderTypeList(MeldaRixDataViewModel model)
        {
            model.StorageProviderTypeList ??= new();
            model.StorageProviderTypeList.Clear();
            model.StorageProviderTypeList.Add(new SelectListItem
            {
                Text = "Local network share",
                Value = $"{StorageProviderType.NetworkShare}",
            });
            model.StorageProviderTypeList.Add(new SelectListItem
            {
                Text = "Windows Azure storage container",
                Value = $"{StorageProviderType.AzureStorageContainer}",
            });
            model.StorageProviderTypeList.Add(new SelectListItem
            {
                Text = "Amazon S3 storage bucket",
                Value = $"{StorageProviderType.S3StorageBucket}"
            });
        }


        /// <summary>
        /// ModelState.IsValid is false once any error exists, including errors added by earlier
        /// validation, so those errors also stop the save before _adminService.Save is called. A
        /// failed check returns right away and skips the provider-list rebuild at the end.
        /// </summary>
        public async Task SaveStorageCenter(MeldaRixDataViewModel model, ModelStateDictionary modelState)
        {

            // The passphrase change is checked only for an edit submit with EditPassphrase set. On
            // failure the model goes back to Update and Edit.
            if (model.Config.EditPassphrase && model.State == StorageCenterState.SubmitEdit)
            {
                ChangePassPhraseCheck(model, modelState);
                if (!modelState.IsValid)
                {
                    ResetEditMode(model);
                    return;
                }
            }
            // A create submit always checks the new passphrase. On failure the model goes back to
            // Creation and Edit.
            if (model.State == StorageCenterState.SubmitCreate)
            {
                NewPassPhraseCheck(model, modelState);
                if (!modelState.IsValid)
                {
                    ResetCreateMode(model);
                    return;
                }
            }

            // szc holds the posted values. vm is rebuilt from stored data to supply the *Saved
            // values that the admin service compares against. GetViewModel can throw here when a
            // created storage center cannot be loaded.
            var enabledSzc = model.Config.ZoneConfig.EnableStorageZonesForMeldaRixData;
            var szc = model.Config.ZoneConfig;
            var vm = await GetViewModel();
            var zc = vm.Config.ZoneConfig;
            // The stored configuration is fetched only when a storage center already exists. For a
            // first-time create it is passed as null.
            var storageCenterConfig = model.IsStorageCenterCreated ? ConfigServiceHelpers.GetConfigfromCS(ConfigServiceHelpers.ConfigServerType.Official, true, null, true) : null;
            var storage = szc.StorageRepositoryConfig;
            var officeConfig = storage?.OfficeOnlinePreviewService;

            // Posted nulls become empty strings, while stored *Saved values can stay null. Azure
            // and S3 count as enabled only with storage zones on and that provider selected.
            // CreateZone is true only for Primary with SubmitCreate, and IsJoin only for Secondary
            // with SubmitCreate, so an edit submit sets both to false. The multi-tenant flag comes
            // from the posted model on create and from stored data otherwise. Passphrase comes
            // from NewPassphrase and PassphraseSaved from OldPassphrase.
            var context = new SaveConfigContext
            {
                IsAzureEnabled = enabledSzc && szc.SelectedStorageProviderType == StorageProviderType.AzureStorageContainer,
                IsS3Enabled = enabledSzc && szc.SelectedStorageProviderType == StorageProviderType.S3StorageBucket,
                Passphrase = szc.NewPassphrase ?? string.Empty,
                PassphraseSaved = szc.OldPassphrase ?? string.Empty,

                ZoneName = szc.ZoneName ?? string.Empty,

                ExtAddressSaved = zc.ExternalAddress,
                ExtAddress = szc.ExternalAddress ?? string.Empty,

                HostNameSaved = zc.HostName,
                HostName = szc.HostName ?? string.Empty,

                StorageLocation = storage?.Location ?? string.Empty,
                StorageUserName = storage?.UserName ?? string.Empty,
                StoragePassword = storage?.Password ?? string.Empty,

                AzureAccountName = storage?.AzureConfig?.AccountName ?? string.Empty,
                AzureSecretKey = storage?.AzureConfig?.AccessKey ?? string.Empty,
                AzureContainerName = storage?.AzureConfig?.ContainerName ?? string.Empty,
                S3AccessKey = storage?.AmazonConfig?.S3AccessKey ?? string.Empty,
                S3SecretKey = storage?.AmazonConfig?.S3SecretAccessKey ?? string.Empty,
                S3BucketName = storage?.AmazonConfig?.BucketName ?? string.Empty,

                WhiteList = szc.AllowedPaths ?? string.Empty,
                BlackList = szc.DeniedPaths ?? string.Empty,

                CreateZone = model.StorageCenterType == StorageCenterType.Primary && model.State == StorageCenterState.SubmitCreate,
                IsJoin = model.StorageCenterType == StorageCenterType.Secondary && model.State == StorageCenterState.SubmitCreate,
                PrimaryCS = szc.PrimaryZoneController ?? string.Empty,

                EnableDlp = storage?.DLPService?.IsEnabled ?? false,
                IcapDlpUrl = storage?.DLPService?.URL ?? string.Empty,
                EnableAV = storage?.AntivirusService?.IsEnabled ?? false,
                IcapAVUrl = storage?.AntivirusService?.URL ?? string.Empty,

                EnableOnPremPreviews = officeConfig?.IsEnabled == true && szc.EnableStorageZonesForMeldaRixData,
                EnableOnPremEditing = officeConfig?.EnableOnlineOfficeEditing == true && szc.EnableStorageZonesForMeldaRixData,
                OwaUrl = officeConfig?.URL ?? string.Empty,
                OwaUrlSaved = zc.StorageRepositoryConfig?.OfficeOnlinePreviewService?.URL ?? string.Empty,

                IsCifsEnabled = szc.IsCIFSConnectorEnabled,
                EnableCicoForCifs = szc.EnableCICOforCIFS,

                ServiceAccountDomain = szc.CicoCifsConfig?.Domain ?? string.Empty,
                ServiceAccountUserName = szc.CicoCifsConfig?.UserName ?? string.Empty,
                ServiceAccountPassword = szc.CicoCifsConfig?.Password ?? string.Empty,

                IsStorageCenterEnabled = szc.EnableStorageZonesForMeldaRixData,
                IsSPEnabled = szc.IsSPConnectorEnabled,

                IsFilePreviewingEnabled = officeConfig?.IsEnabled ?? false,
                IsFileEditingEnabled = officeConfig?.EnableOnlineOfficeEditing ?? false,

                OwaWopi = officeConfig?.IsEnabled ?? false,

                QSdkAddress = V6Config.Get<StorageCenterOptions>().QueueServiceUrl.ToString() ?? string.Empty,

                ChangePassphrase = model.Config.EditPassphrase,

                StorageLocationSaved = zc.StorageRepositoryConfig?.Location,
                StorageUserNameSaved = zc.StorageRepositoryConfig?.UserName,
                StoragePasswordSaved = zc.StorageRepositoryConfig?.Password,

                PrimaryCSSaved = zc.PrimaryZoneController,
                StorageCenterIdSaved = vm.Config.StorageCenterID ?? string.Empty,

                ZoneNameSaved = zc?.ZoneName,
                ZoneNameSelected = szc.SelectedZone ?? zc?.SelectedZone,
                ZoneIdSaved = zc?.ZoneID,

                IsEncryptionEnabled = !OnPremise.IsEncrDisabled(),
                StorageProviderTypeSelected = szc?.SelectedStorageProviderType ?? StorageProviderType.NetworkShare,
                EnableEncryption = storage?.EnableEncryption ?? false,
                StorageCenterConfig = storageCenterConfig,
                IsMultiTenant = model.State == StorageCenterState.SubmitCreate ? model.Config.IsMultitenant : vm.Config.IsMultitenant
            };
            // All persistence happens in this one call. The result supplies IsSuccess, ErrorCode
            // and Message for the branches below.
            var result = _adminService.Save(context);

            if (!result.IsSuccess)
            {
                // For join, service start or restart, and passphrase authentication failures, the
                // storage location is blanked in the returned model.
                if (result.ErrorCode == ErrorCodes.JoinZone ||
                    result.ErrorCode == ErrorCodes.RestartService ||
                    result.ErrorCode == ErrorCodes.StartService ||
                    result.ErrorCode == ErrorCodes.PassphraseAuthentication)
                {
                    model.Config.ZoneConfig.StorageRepositoryConfig.Location = string.Empty;
                }
                // Invalid Azure credentials drop the container list and the Azure settings, and
                // fall back to the network share provider.
                if (result.ErrorCode == ErrorCodes.AzureCredentialsInvalid)
                {
                    model.AzureContainerList = new();
                    model.Config.ZoneConfig.StorageRepositoryConfig.AzureConfig = null;
                    model.Config.ZoneConfig.SelectedStorageProviderType = StorageProviderType.NetworkShare;
                }
                // Same fallback for invalid S3 credentials: the bucket list and S3 settings are
                // cleared and NetworkShare is selected.
                if (result.ErrorCode == ErrorCodes.AmazonCredentialsInvalid)
                {
                    model.AmazonBucketList = new();
                    model.Config.ZoneConfig.StorageRepositoryConfig.AmazonConfig = null;
                    model.Config.ZoneConfig.SelectedStorageProviderType = StorageProviderType.NetworkShare;
                }
                // A create that failed and left no storage center ID reloads the caller's model
                // from stored data and switches it to edit mode. ResetMode then makes no change,
                // because the state is now Update.
                if (model.State == StorageCenterState.SubmitCreate && string.IsNullOrEmpty(_onPremiseWrapper.GetStorageCenterId()))
                {
                    var vm2 = await GetViewModel();
                    model.Config = vm2.Config;
                    model.StorageCenterType = vm2.StorageCenterType;
                    model.State = StorageCenterState.Update;
                    model.StorageCenterEditMode = StorageCenterEditMode.Edit;
                }
                // A non-empty OnPremise.jsonErrorMsg replaces the result message. It is cleared
                // right after use, so a later save does not show it again.
                modelState.AddModelError(string.Empty, !string.IsNullOrEmpty(OnPremise.jsonErrorMsg) ? OnPremise.jsonErrorMsg : result.Message);
                OnPremise.jsonErrorMsg = string.Empty;
                // Returns a failed submit to its editable state. States other than SubmitEdit and
                // SubmitCreate are left unchanged.
                ResetMode(model);
            }
            else
            {
                // The save succeeded, but ModelState may still carry errors from elsewhere. Only a
                // clean ModelState moves the model to Read and Update.
                if (modelState.IsValid)
                {
                    model.StorageCenterEditMode = StorageCenterEditMode.Read;
                    model.State = StorageCenterState.Update;
                }
                else
                {
                    ResetMode(model);
                }
            }

            // Rebuilt on both the success and failure paths, because the posted model does not
            // carry the list back.
            SetStorageProviderTypeList(model);
        }

        /// <summary>
        /// Used after an edit submit fails, so the form reopens for editing an existing zone.
        /// </summary>
        private void ResetEditMode(MeldaRixDataViewModel model)
        {
            model.State = StorageCenterState.Update;
            model.StorageCenterEditMode = StorageCenterEditMode.Edit;
        }
        /// <summary>
        /// Used after a create submit fails, so the form reopens in the creation flow.
        /// </summary>
        private void ResetCreateMode(MeldaRixDataViewModel model)
        {
            model.StorageCenterEditMode = StorageCenterEditMode.Edit;
            model.State = StorageCenterState.Creation;
        }

        /// <summary>
        /// Maps only the two submit states back to their editable forms. Any other state passes
        /// through unchanged.
        /// </summary>
        private void ResetMode(MeldaRixDataViewModel model)
        {
            if (model.State == StorageCenterState.SubmitEdit)
            {
                ResetEditMode(model);

            }
            else if (model.State == StorageCenterState.SubmitCreate)
            {
                ResetCreateMode(model);
            }
        }

        /// <summary>
        /// Empty or null passphrases add two errors: a general one and one keyed to the Passphrase
        /// field. The equality check uses ordinal string comparison, so two nulls count as
        /// matching. For example, "Abcdef1!" paired with "abcdef1!" fails only the match check,
        /// assuming the minimum-requirement rule accepts the first.
        /// </summary>
        private void NewPassPhraseCheck(MeldaRixDataViewModel model, ModelStateDictionary modelState)
        {
            var passphrase = model.Config.ZoneConfig?.Passphrase;
            var newPassphrase = model.Config.ZoneConfig?.NewPassphrase;
            var configUtil = new ConfigServiceUtility();
            if (string.IsNullOrEmpty(passphrase))
            {
                modelState.AddModelError(string.Empty, "Passphrase cannot be empty");
            }

            if (string.IsNullOrEmpty(passphrase) || !configUtil.ValidatePassphraseForMinRequirement(passphrase))
            {
                modelState.AddModelError("ViewModel.Config.ZoneConfig.Passphrase", "Passphrases must be at least 8 characters and include at least 1 upper case letter, 1 lower case letter, 1 number, and 1 special character.");
            }
            if (passphrase != newPassphrase)
            {
                modelState.AddModelError("ViewModel.Config.ZoneConfig.NewPassphrase", "Passphrase do not match.");
            }
        }

        /// <summary>
        /// Adds a required error when the old passphrase is missing, then always applies the same
        /// new-passphrase rules. Both errors can appear together.
        /// </summary>
        private void ChangePassPhraseCheck(MeldaRixDataViewModel model, ModelStateDictionary modelState)
        {
            if (string.IsNullOrEmpty(model.Config.ZoneConfig?.OldPassphrase))
            {
                modelState.AddModelError("ViewModel.Config.ZoneConfig.OldPassphrase", "required *");
            }
            NewPassPhraseCheck(model, modelState);
        }

        /// <summary>
        /// Creates the DLP settings when missing, checks the URL through the admin service, and
        /// stores the outcome in RequestStatus. Assumes StorageRepositoryConfig is not null.
        /// </summary>
        public void ValidateDLPRequest(MeldaRixDataViewModel model)
        {
            var dlpService = model.Config.ZoneConfig.StorageRepositoryConfig.DLPService ?? new ServiceIntegration();
            var results = _adminService.ValidateIcapDlpUrl(dlpService.URL);
            dlpService.RequestStatus = new ICAPRequestStatus
            {
                ServiceName = "DLPService",
                IsSuccess = results.IsSuccess,
                Message = results.Message
            };
            model.Config.ZoneConfig.StorageRepositoryConfig.DLPService = dlpService;
        }
        /// <summary>
        /// Follows the DLP flow: the antivirus URL is checked with the same ValidateIcapDlpUrl
        /// call, and the status is stored with ServiceName "DLPService".
        /// </summary>
        public void ValidateAntivirusRequest(MeldaRixDataViewModel model)
        {
            var antiVirus = model.Config.ZoneConfig.StorageRepositoryConfig.AntivirusService ?? new ServiceIntegration();
            var results = _adminService.ValidateIcapDlpUrl(antiVirus.URL);
            antiVirus.RequestStatus = new ICAPRequestStatus
            {
                ServiceName = "DLPService",
                IsSuccess = results.IsSuccess,
                Message = results.Message
            };
            model.Config.ZoneConfig.StorageRepositoryConfig.AntivirusService = antiVirus;
        }

        /// <summary>
        /// The bucket list is cleared before the call, so a failed credential check leaves it
        /// empty. A success fills it with bucket names used as both text and value. Status is
        /// written only on failure, so a success leaves any earlier status in place. Assumes
        /// AmazonConfig and its Request are not null.
        /// </summary>
        public void ValidateAmazonRequest(MeldaRixDataViewModel viewModel, ModelStateDictionary modelState)
        {
            var amazonConfig = viewModel.Config.ZoneConfig.StorageRepositoryConfig.AmazonConfig;
            var accessKey = amazonConfig.S3AccessKey;
            var secret = amazonConfig.S3SecretAccessKey;

            viewModel.AmazonBucketList.Clear();
            var amazonValidation = _adminService.GetS3BucketList(accessKey, secret);
            if (amazonValidation.IsSuccess)
            {
                foreach (var item in amazonValidation.BucketNames)
                {
                    viewModel.AmazonBucketList.Add(new(item, item));
                }
            }
            if (!amazonValidation.IsSuccess)
            {
                // Created on first failure so that IsSuccess and Message have an object to live
                // on.
                amazonConfig.Request.Status ??= new();
                amazonConfig.Request.Status.IsSuccess = amazonValidation.IsSuccess;
                amazonConfig.Request.Status.Message = amazonValidation.Message;
            }
        }

        /// <summary>
        /// Mirrors the S3 check using the Azure account name and key. The container list is cleared
        /// first, refilled only on success, and the status object is updated only on failure.
        /// </summary>
        public void ValidateAzureRequest(MeldaRixDataViewModel viewModel, ModelStateDictionary modelState)
        {
            var azureConfig = viewModel.Config.ZoneConfig.StorageRepositoryConfig.AzureConfig;
            var secretKey = azureConfig.AccessKey;
            var accountName = azureConfig.AccountName;

            viewModel.AzureContainerList.Clear();
            var azureValidation = _adminService.GetAzureContainerList(accountName, secretKey);
            if (azureValidation.IsSuccess)
            {
                foreach (var item in azureValidation.ContainerNames)
                {
                    viewModel.AzureContainerList.Add(new(item, item));
                }
            }
            if (!azureValidation.IsSuccess)
            {
                azureConfig.Request.Status ??= new();
                azureConfig.Request.Status.IsSuccess = azureValidation.IsSuccess;
                azureConfig.Request.Status.Message = azureValidation.Message;
            }
        }

        /// <summary>
        /// Only submitted forms are checked. For either submit state, both the creation and the
        /// update validators run.
        /// </summary>
        public void ValidateStorageCenter(MeldaRixDataViewModel viewModel, ModelStateDictionary modelState)
        {
            if (viewModel.State != StorageCenterState.SubmitEdit && viewModel.State != StorageCenterState.SubmitCreate)
            {
                //nothing to validate
                return;
            }
            ValidateCreation(viewModel, modelState);
            ValidateUpdate(viewModel, modelState);
        }

        private void ValidateUpdate(MeldaRixDataViewModel viewModel, ModelStateDictionary modelState)
        {
            ValidateJoinZone(viewModel, modelState);
        }

        private void ValidateCreation(MeldaRixDataViewModel viewModel, ModelStateDictionary modelState)
        {
            ValidateCreateZone(viewModel, modelState);
            ValidateJoinZone(viewModel, modelState);
            ValidateOneOfTheServicesEnabled(viewModel, modelState);
        }

        /// <summary>
        /// Adds an error when storing data in storage zones, the CIFS connector and the SharePoint
        /// connector are all off.
        /// </summary>
        private void ValidateOneOfTheServicesEnabled(MeldaRixDataViewModel viewModel, ModelStateDictionary modelState)
        {
            if (!viewModel.Config.ZoneConfig.EnableStorageZonesForMeldaRixData &&
                       !viewModel.Config.ZoneConfig.IsCIFSConnectorEnabled && viewModel.Config.ZoneConfig?.IsSPConnectorEnabled != true)
            {
                modelState.AddModelError(string.Empty, "A Zone must have atleast one service enabled");
            }
        }

        /// <summary>
        /// Applies only to Secondary zones: HostName and PrimaryZoneController must not be empty.
        /// The nameof values are just the last member names, for example "HostName", and these
        /// serve as both the error key and the message prefix.
        /// </summary>
        private void ValidateJoinZone(MeldaRixDataViewModel viewModel, ModelStateDictionary modelState)
        {
            if (viewModel.StorageCenterType != StorageCenterType.Secondary)
            {
                return;
            }
            SetEmptyFieldError(nameof(viewModel.Config.ZoneConfig.HostName), viewModel.Config.ZoneConfig.HostName, modelState);
            SetEmptyFieldError(nameof(viewModel.Config.ZoneConfig.PrimaryZoneController), viewModel.Config.ZoneConfig.PrimaryZoneController, modelState);
        }

        /// <summary>
        /// null and empty strings fail, but whitespace passes. For example, a null ZoneName gives
        /// the error "ZoneName cannot be empty" under the key "ZoneName".
        /// </summary>
        private void SetEmptyFieldError(string fieldName, string value, ModelStateDictionary modelState)
        {
            if (string.IsNullOrEmpty(value))
            {
                modelState.AddModelError(fieldName, $"{fieldName} cannot be empty");
            }
        }

        /// <summary>
        /// Applies only to Primary zones. Zone name, host name and external address must each be
        /// non-empty.
        /// </summary>
        private void ValidateCreateZone(MeldaRixDataViewModel viewModel, ModelStateDictionary modelState)
        {
            if (viewModel.StorageCenterType != StorageCenterType.Primary)
            {
                return;
            }
            SetEmptyFieldError(nameof(viewModel.Config.ZoneConfig.ZoneName), viewModel.Config.ZoneConfig.ZoneName, modelState);
            SetEmptyFieldError(nameof(viewModel.Config.ZoneConfig.HostName), viewModel.Config.ZoneConfig.HostName, modelState);
            SetEmptyFieldError(nameof(viewModel.Config.ZoneConfig.ExternalAddress), viewModel.Config.ZoneConfig.ExternalAddress, modelState);
            ValidateStorageZoneForMeldaRixData(viewModel, modelState);
        }

        private void ValidateStorageZoneForMeldaRixData(MeldaRixDataViewModel viewModel, ModelStateDictionary modelState)
        {
            if (!viewModel.Config.ZoneConfig.EnableStorageZonesForMeldaRixData)
            {
                return;
            }
        }
    }
}
