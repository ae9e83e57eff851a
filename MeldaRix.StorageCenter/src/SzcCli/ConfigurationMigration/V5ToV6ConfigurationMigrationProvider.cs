/*
 * Reads settings exported from an older installation, held under the "v5:Xml", "v5:Reg" and
 * "v5:Json" sections of a ConfigurationManager, and rewrites them as flat keys of the new options
 * layout, served through a configuration provider. Load runs a fixed list of per-component mapping
 * methods. Each method calls CfgHelper.Map with a property expression, a source section, a legacy
 * value name and an optional converter that turns stored numbers (milliseconds, seconds, hours,
 * ticks) into the text the new binder reads. Map looks up the target section in a static type map
 * built from the Product.V6 components and writes into the provider's Data dictionary, so a later
 * write to the same path replaces an earlier one. MapStorageCenter also copies four registry
 * subtrees whole with Data.Add.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using MeldaRix.StorageCenter.Common.Configuration;
using MeldaRix.StorageCenter.Common.Extensions;
using MeldaRix.StorageCenter.Common.Infrastructure;
using MeldaRix.StorageCenter.Common.Infrastructure.Configuration;
using MeldaRix.StorageCenter.Common.Security;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;
using System.Security.Principal;

namespace MeldaRix.StorageCenter.SzcCli.ConfigurationMigration
{
#pragma warning disable CA1416 // platform compatibility
    /// <summary>
    /// The provider owns no source of its own. It reads from the manager handed to the constructor,
    /// and Load fills the inherited Data dictionary, which the ConfigurationProvider base class
    /// then serves to the configuration system.
    /// </summary>
    public class V5ToV6ConfigurationMigrationProvider : ConfigurationProvider
    {
        /// <summary>
        /// Falls back to a no-op logger, so every logging call here and in CfgHelper can run
        /// without a null check.
        /// </summary>
        private readonly ILogger _logger;

        /// <summary>
        /// Only section handles are captured here. No value is read until Load runs, so the manager
        /// must already hold the exported v5 data by then.
        /// </summary>
        public V5ToV6ConfigurationMigrationProvider( ConfigurationManager manager, ILogger logger )
        {
            _logger = logger ?? NullLogger<V5ToV6ConfigurationMigrationProvider>.Instance;
            Xml = new XmlSection( manager );
            Reg = new RegSection( manager );
            Json = new JsonSection( manager );

            // CfgHelper keeps a back-reference to this provider, so its writes land in this
            // provider's Data and its errors go to _logger.
            Cfg = new CfgHelper( this );
        }

        /// <summary>
        /// The three wrappers resolve child sections on each property access, and CfgHelper
        /// performs every write.
        /// </summary>
        private XmlSection Xml { get; }
        private RegSection Reg { get; }
        private JsonSection Json { get; }
        private CfgHelper Cfg { get; }

        public override void Load()
        {
            // The sections run in this order. When two sections write the same key, the later one
            // wins. Each section runs inside its own try, so one failing section is logged and the
            // next still runs.
            foreach ( var migrationAction in new Action[] {
                MapS3Uploader,
                MapStorageCenter,
                MapConfigService,
                MapNetworkShareConnector,
                MapSharePointConnector,
                MapAntivirusService,
                MapCloudStorageUploaderService,
                MapDlpService,
                MapFileCopyService,
                MapFileDeleteService,
                MapWopiServer,
                MapCicoService
            } )
            {
                try
                {
                    // Each method writes straight into Data. Values mapped before an exception
                    // inside a method therefore stay in place, and only that method's remaining
                    // lines are lost.
                    migrationAction();
                }
                catch ( Exception ex )
                {
                    // The log names no section; the exception carries the failing detail.
                    _logger.LogError( ex, "V5 Configuration mapping failed." );
                }
            }
        }

        /// <summary>
        /// Every CICO value comes from the CIFS config registry key. Each line is mapped on its
        /// own, so a missing key leaves only its own property unset.
        /// </summary>
        private void MapCicoService()
        {
            Cfg.Map<CicoServiceOptions, bool>( x => x.IsEnabled, Reg.CifsConfig, "CICOforCIFSenabled" );
            // DateTime? is a value type to Map, so an empty registry value is skipped. There is no
            // converter, so the stored text is passed on for the binder to parse.
            Cfg.Map<CicoServiceOptions, DateTime?>( x => x.ConfigurationChangeTimestamp, Reg.CifsConfig, "CICOConfigChangeTime" );

            // String targets are written even when present but empty. An empty registry value
            // therefore still yields a key with no value.
            Cfg.Map<CicoServiceOptions, string>( x => x.TempData4, Reg.CifsConfig, "TempData4" );
            Cfg.Map<CicoServiceOptions, string>( x => x.ServiceAccountUserName, Reg.CifsConfig, "ServiceAccountUserName" );
            Cfg.Map<CicoServiceOptions, string>( x => x.ServiceAccountDomain, Reg.CifsConfig, "ServiceAccountDomain" );
        }

        /// <summary>
        /// Switch flags and URLs come from the registry, and the remaining tuning values come from
        /// the XML WopiServer section.
        /// </summary>
        private void MapWopiServer()
        {
            Cfg.Map<WopiServerOptions, bool>( x => x.IsEditingEnabled, Reg.StorageZone, "OnPremEditingEnabled" );
            Cfg.Map<WopiServerOptions, bool>( x => x.IsPreviewEnabled, Reg.StorageZone, "OnPremPreviewEnabled" );
            // Uri targets are written only when Uri.TryCreate accepts the text as relative or
            // absolute. Otherwise the property stays unset.
            Cfg.Map<WopiServerOptions, Uri>( x => x.ServerUri, Reg.FilePreviewsConfig, "wopiUrl" );
            Cfg.Map<WopiServerOptions, Uri>( x => x.OfficeOnlineServerUri, Reg.FilePreviewsConfig, "owaUrl" );
            Cfg.Map<WopiServerOptions, string>( x => x.WhitelistedSubdomains, Xml.WopiServer, "whitelistedSubdomains" );
            // Int targets get no converter. Only the empty check applies, and the raw text is
            // written for the binder to parse.
            Cfg.Map<WopiServerOptions, int>( x => x.LockExpiryTimeInMinutes, Xml.WopiServer, "lockExpiryTimeInMins" );
            Cfg.Map<WopiServerOptions, int>( x => x.OfficeOnlineRequestExpiryTimeInMinutes, Xml.WopiServer, "officeOnlineRequestExpiryTimeInMins" );
            Cfg.Map<WopiServerOptions, bool?>( x => x.CoAuthEnabled, Xml.WopiServer, "coauthEnabled" );
            Cfg.Map<WopiServerOptions, bool?>( x => x.DownloadFileFromSC, Xml.WopiServer, "downloadFileFromSC" );
            Cfg.Map<WopiServerOptions, int>( x => x.UnlockDelayInSeconds, Xml.WopiServer, "unlockDelayInSeconds" );
            Cfg.Map<WopiServerOptions, bool>( x => x.EnforceDateTimeForOOS, Xml.WopiServer, "enforceDateTimeForOOS" );
            Cfg.Map<WopiServerOptions, int>( x => x.AccessTokenTTLInMinutes, Xml.WopiServer, "accessTokenTTLInMinutes" );
            Cfg.Map<WopiServerOptions, bool>( x => x.SignDownloadUrls, Xml.WopiServer, "signDownloadUrls" );
            Cfg.Map<WopiServerOptions, int>( x => x.SignatureTTLInMinutes, Xml.WopiServer, "signatureTTLInMinutes" );
            Cfg.Map<WopiServerOptions, int>( x => x.DownloadUrlTTLInMinutes, Xml.WopiServer, "downloadUrlTTLInMinutes" );
        }

        /// <summary>
        /// CopyTimer holds milliseconds. For example, "60000" becomes "00:01:00" for Period.
        /// </summary>
        private void MapFileCopyService()
        {
            Cfg.Map<FileCopyTaskOptions, TimeSpan>( x => x.Period, Xml.SCFileCopySvc, "CopyTimer", Converter.FromMillisecondsAsTimeSpan );
            Cfg.Map<FileCopyTaskOptions, int>( x => x.MaxQueueProcessingThreads, Xml.SCFileCopySvc, "max-queue-processing-threads" );
            Cfg.Map<FileCopyTaskOptions, int>( x => x.BatchSize, Xml.SCFileCopySvc, "BatchSize" );
        }

        /// <summary>
        /// Mixes the StorageZone registry key for the switch and ICAP URL with the XML SCAVScanSvc
        /// section, plus the JSON SCAVScanSvc section for command-line scanner settings.
        /// </summary>
        private void MapAntivirusService()
        {
            Cfg.Map<AntivirusFileScanTaskOptions, bool>( x => x.IsEnabled, Reg.StorageZone, "AVEnabled" );
            // There is no converter here, so "scan-interval" must already hold TimeSpan text such
            // as "00:05:00" to bind later.
            Cfg.Map<AntivirusFileScanTaskOptions, TimeSpan>( x => x.Period, Xml.SCAVScanSvc, "scan-interval" );
            Cfg.Map<AntivirusFileScanTaskOptions, bool>( x => x.UseCommandLineScanner, Xml.SCAVScanSvc, "use-command-line-av" );
            Cfg.Map<AntivirusFileScanTaskOptions, long>( x => x.MaxFileSize, Xml.SCAVScanSvc, "icap-max-file-size-bytes" );
            // Two legacy names feed the same property. The later line wins when both keys exist,
            // so the generic "max-file-size-bytes" takes priority over the ICAP-specific name.
            Cfg.Map<AntivirusFileScanTaskOptions, long>( x => x.MaxFileSize, Xml.SCAVScanSvc, "max-file-size-bytes" );
            // The nested member chain is passed to ConfigurationMigrationUtils.PropertyPath
            // together with the section name that _typeMap holds for AntivirusFileScanTaskOptions.
            Cfg.Map<AntivirusFileScanTaskOptions, int>( x => x.QueueSettings.MaxQueueItemsToProcess, Xml.SCAVScanSvc, "max-queue-items-to-process" );
            Cfg.Map<AntivirusFileScanTaskOptions, int>( x => x.QueueSettings.MaxQueueProcessingThreads, Xml.SCAVScanSvc, "max-queue-processing-threads" );
            Cfg.Map<AntivirusFileScanTaskOptions, bool>( x => x.QueueSettings.LockQueueItems, Xml.SCAVScanSvc, "lock-queue-items" );
            Cfg.Map<AntivirusFileScanTaskOptions, int>( x => x.QueueSettings.MaxQueueItemRetries, Xml.SCAVScanSvc, "max-queue-item-retries" );
            // The antivirus ICAP URL comes from "ICAPAVURL", while the DLP section reads "ICAPURL"
            // for its own URL.
            Cfg.Map<AntivirusFileScanTaskOptions, string>( x => x.IcapRespModUrl, Reg.StorageZone, "ICAPAVURL" );
            Cfg.Map<AntivirusFileScanTaskOptions, TimeSpan>( x => x.IcapClientSettings.IcapResponseTimeout, Xml.SCAVScanSvc, "icap-response-timeout" );
            Cfg.Map<AntivirusFileScanTaskOptions, bool>( x => x.IcapClientSettings.SendIetfCompatibleUserIdentity, Xml.SCAVScanSvc, "icap-send-ietf-compatible-user-identity" );
            Cfg.Map<AntivirusFileScanTaskOptions, string>( x => x.IcapClientSettings.ClientIp, Xml.SCAVScanSvc, "icap-client-ip-default" );
            // Seconds become a TimeSpan. For example, "300" becomes "00:05:00".
            Cfg.Map<AntivirusFileScanTaskOptions, TimeSpan>( x => x.IcapClientSettings.OptionsTTL, Xml.SCAVScanSvc, "icap-options-ttl-default", Converter.FromSecondsAsTimeSpan );
            Cfg.Map<AntivirusFileScanTaskOptions, string>( x => x.ExcludedExtensions, Xml.SCAVScanSvc, "icap-excluded-extensions" );
            // Three legacy names map to ExcludedExtensions. The last key present wins:
            // "exclude-extensions" over "excluded-extensions" over "icap-excluded-extensions".
            Cfg.Map<AntivirusFileScanTaskOptions, string>( x => x.ExcludedExtensions, Xml.SCAVScanSvc, "excluded-extensions" );
            Cfg.Map<AntivirusFileScanTaskOptions, string>( x => x.ExcludedExtensions, Xml.SCAVScanSvc, "exclude-extensions" );
            // -- Command Line Scanner Settings --
            Cfg.Map<AntivirusFileScanTaskOptions, string>( x => x.CommandLineScannerSettings.FileToRun, Json.SCAVScanSvc, "command-file" );
            // The JSON export holds these scanner values. A key missing there leaves the matching
            // setting unset, since no XML fallback is mapped.
            Cfg.Map<AntivirusFileScanTaskOptions, string>( x => x.CommandLineScannerSettings.CommandLineParameters, Json.SCAVScanSvc, "command-options" );
            Cfg.Map<AntivirusFileScanTaskOptions, string>( x => x.CommandLineScannerSettings.ReturnCodesForCleanFile, Json.SCAVScanSvc, "scanner-codes-for-clean-file" );
            Cfg.Map<AntivirusFileScanTaskOptions, string>( x => x.CommandLineScannerSettings.ReturnCodesForInfectedFile, Json.SCAVScanSvc, "scanner-codes-for-infected-file" );
            Cfg.Map<AntivirusFileScanTaskOptions, string>( x => x.CommandLineScannerSettings.ReturnCodesForNotScannedFile, Json.SCAVScanSvc, "scanner-codes-for-notscanned-file" );
            // The timeout is stored in milliseconds, so "30000" becomes "00:00:30".
            Cfg.Map<AntivirusFileScanTaskOptions, TimeSpan>( x => x.CommandLineScannerSettings.Timeout, Json.SCAVScanSvc, "av-scan-timeout", Converter.FromMillisecondsAsTimeSpan );
        }

        private void MapCloudStorageUploaderService()
        {
            // Only the account name goes through the protect converter; the secret keys below are
            // copied as plain text. On Windows the protect converter throws unless the process runs
            // as a Network Service, Local Service or Local System account. In that case this value is
            // skipped and logged.
            Cfg.Map<CloudStorageUploaderServiceOptions, string>( x => x.AzureAccountName, Reg.CloudStorageUploaderConfig, "AzureAccountName", Converter.FromUnprotectedStringToProtect );
            Cfg.Map<CloudStorageUploaderServiceOptions, string>( x => x.AzureContainerName, Reg.CloudStorageUploaderConfig, "AzureContainerName" );
            Cfg.Map<CloudStorageUploaderServiceOptions, string>( x => x.AzureEndpointSuffix, Reg.CloudStorageUploaderConfig, "AzureEndpointSuffix" );
            Cfg.Map<CloudStorageUploaderServiceOptions, string>( x => x.AzureSecretKey, Reg.CloudStorageUploaderConfig, "AzureSecretKey" );
            Cfg.Map<CloudStorageUploaderServiceOptions, string>( x => x.S3AccessKey, Reg.CloudStorageUploaderConfig, "S3AccessKey" );
            Cfg.Map<CloudStorageUploaderServiceOptions, string>( x => x.S3BucketName, Reg.CloudStorageUploaderConfig, "S3ContainerName" );
            Cfg.Map<CloudStorageUploaderServiceOptions, string>( x => x.S3EndpointAddress, Reg.CloudStorageUploaderConfig, "S3EndpointAddress" );
            // S3ForcePathStyle is typed as string, so any text, including an empty value, is
            // copied without the bool normalization.
            Cfg.Map<CloudStorageUploaderServiceOptions, string>( x => x.S3ForcePathStyle, Reg.CloudStorageUploaderConfig, "S3ForcePathStyle" );
            Cfg.Map<CloudStorageUploaderServiceOptions, string>( x => x.S3SecretKey, Reg.CloudStorageUploaderConfig, "S3SecretKey" );
            // The retry count is read from the shared XML StorageCenter section, not from the
            // uploader's own section.
            Cfg.Map<CloudStorageUploaderServiceOptions, int>( x => x.AzureNumberOfRetries, Xml.StorageCenter, "numRetries" );
            // "2000" milliseconds becomes "00:00:02".
            Cfg.Map<CloudStorageUploaderServiceOptions, TimeSpan>( x => x.AzureRetryBackoffTime, Xml.StorageCenter, "retryBackoffInMS", Converter.FromMillisecondsAsTimeSpan );
            // From here on the target type is CloudStorageUploaderTaskOptions, which needs its own
            // entry in _typeMap. If that entry is missing, the lookup throws and the remaining
            // lines of this method are skipped.
            Cfg.Map<CloudStorageUploaderTaskOptions, TimeSpan>( x => x.Period, Xml.CloudStorageUploaderSvc, "pollingIntervalInMS", Converter.FromMillisecondsAsTimeSpan );
            Cfg.Map<CloudStorageUploaderTaskOptions, int>( x => x.BatchSize, Xml.CloudStorageUploaderSvc, "batchSize" );
            Cfg.Map<CloudStorageUploaderTaskOptions, bool>( x => x.DeleteAfterUpload, Xml.CloudStorageUploaderSvc, "deleteAfterUpload" );
            Cfg.Map<CloudStorageUploaderTaskOptions, bool>( x => x.LogEmptyQueueStatus, Xml.CloudStorageUploaderSvc, "logEmptyQueueStatus" );
            Cfg.Map<CloudStorageUploaderTaskOptions, int>( x => x.MaxNumberOfThreads, Xml.CloudStorageUploaderSvc, "maxNumThreads" );
        }

        /// <summary>
        /// Follows the antivirus layout, reading the StorageZone registry key and the XML
        /// SCDLPScanSvc section. There is no command-line scanner block.
        /// </summary>
        private void MapDlpService()
        {
            Cfg.Map<DlpFileScanTaskOptions, bool>( x => x.IsEnabled, Reg.StorageZone, "DLPEnabled" );
            Cfg.Map<DlpFileScanTaskOptions, TimeSpan>( x => x.Period, Xml.SCDLPScanSvc, "scan-interval" );
            Cfg.Map<DlpFileScanTaskOptions, long>( x => x.MaxFileSize, Xml.SCDLPScanSvc, "icap-max-file-size-bytes" );
            // Same order rule as in the antivirus section: the later key wins when both are
            // present.
            Cfg.Map<DlpFileScanTaskOptions, long>( x => x.MaxFileSize, Xml.SCDLPScanSvc, "max-file-size-bytes" );
            Cfg.Map<DlpFileScanTaskOptions, int>( x => x.QueueSettings.MaxQueueItemsToProcess, Xml.SCDLPScanSvc, "max-queue-items-to-process" );
            Cfg.Map<DlpFileScanTaskOptions, int>( x => x.QueueSettings.MaxQueueProcessingThreads, Xml.SCDLPScanSvc, "max-queue-processing-threads" );
            Cfg.Map<DlpFileScanTaskOptions, bool>( x => x.QueueSettings.LockQueueItems, Xml.SCDLPScanSvc, "lock-queue-items" );
            Cfg.Map<DlpFileScanTaskOptions, int>( x => x.QueueSettings.MaxQueueItemRetries, Xml.SCDLPScanSvc, "max-queue-item-retries" );
            // The DLP service reads "ICAPURL", and the value goes to the request-modification URL.
            Cfg.Map<DlpFileScanTaskOptions, string>( x => x.IcapReqModUrl, Reg.StorageZone, "ICAPURL" );
            Cfg.Map<DlpFileScanTaskOptions, TimeSpan>( x => x.IcapClientSettings.IcapResponseTimeout, Xml.SCDLPScanSvc, "icap-response-timeout" );
            Cfg.Map<DlpFileScanTaskOptions, bool>( x => x.IcapClientSettings.SendIetfCompatibleUserIdentity, Xml.SCDLPScanSvc, "icap-send-ietf-compatible-user-identity" );
            Cfg.Map<DlpFileScanTaskOptions, string>( x => x.IcapClientSettings.ClientIp, Xml.SCDLPScanSvc, "icap-client-ip-default" );
            // The verb is trimmed and upper-cased, so " post" is stored as "POST". A null value
            // stays null.
            Cfg.Map<DlpFileScanTaskOptions, string>( x => x.IcapClientSettings.ReqModHttpVerb, Xml.SCDLPScanSvc, "icap-reqmod-http-request-verb", s => s?.Trim().ToUpperInvariant() );
            // Seconds, for example "60" becomes "00:01:00".
            Cfg.Map<DlpFileScanTaskOptions, TimeSpan>( x => x.IcapClientSettings.OptionsTTL, Xml.SCDLPScanSvc, "icap-options-ttl-default", Converter.FromSecondsAsTimeSpan );
            // These three keys follow the antivirus rule. The last key present,
            // "exclude-extensions", sets the final value.
            Cfg.Map<DlpFileScanTaskOptions, string>( x => x.ExcludedExtensions, Xml.SCDLPScanSvc, "icap-excluded-extensions" );
            Cfg.Map<DlpFileScanTaskOptions, string>( x => x.ExcludedExtensions, Xml.SCDLPScanSvc, "excluded-extensions" );
            Cfg.Map<DlpFileScanTaskOptions, string>( x => x.ExcludedExtensions, Xml.SCDLPScanSvc, "exclude-extensions" );
        }

        /// <summary>
        /// Each pair reads the XML StorageCenter section first and the ConfigService section
        /// second, so the ConfigService value stays when both exist.
        /// </summary>
        private void MapConfigService()
        {
            // ValidateRequests has only the ConfigService location, and no fallback is mapped.
            Cfg.Map<ConfigurationServiceOptions, bool>( x => x.ValidateApiRequests, Xml.ConfigService, "ValidateRequests" );
            Cfg.Map<ConfigurationServiceOptions, bool>( x => x.RestrictAdminPageAccess, Xml.StorageCenter, "AdminPagesRestricted" );
            // The ConfigService entry follows the StorageCenter entry, so it overrides the older
            // location whenever both exist. The same holds for each pair below.
            Cfg.Map<ConfigurationServiceOptions, bool>( x => x.RestrictAdminPageAccess, Xml.ConfigService, "AdminPagesRestricted" );
            Cfg.Map<ConfigurationServiceOptions, bool>( x => x.RestrictApiAccess, Xml.StorageCenter, "ConfigApiRestricted" );
            Cfg.Map<ConfigurationServiceOptions, bool>( x => x.RestrictApiAccess, Xml.ConfigService, "ConfigApiRestricted" );
            // Both locations hold seconds and go through the same converter. For example, "120"
            // becomes "00:02:00" whichever one wins.
            Cfg.Map<ConfigurationServiceOptions, TimeSpan>( x => x.RequestToPrimaryTimeout, Xml.StorageCenter, "requestToPrimaryTimeoutSec", Converter.FromSecondsAsTimeSpan );
            Cfg.Map<ConfigurationServiceOptions, TimeSpan>( x => x.RequestToPrimaryTimeout, Xml.ConfigService, "requestToPrimaryTimeoutSec", Converter.FromSecondsAsTimeSpan );
            Cfg.Map<ConfigurationServiceOptions, int>( x => x.MaxQueueDisplaySize, Xml.StorageCenter, "max-queue-display-size" );
            Cfg.Map<ConfigurationServiceOptions, int>( x => x.MaxQueueDisplaySize, Xml.ConfigService, "max-queue-display-size" );
        }

        /// <summary>
        /// Spreads one legacy service's values across the producer state, producer, processor and
        /// disk-space cleanup option types. Each type needs its own _typeMap entry.
        /// </summary>
        private void MapFileDeleteService()
        {
            // The off-peak bounds are copied as TimeSpan text without conversion, for example
            // "22:00:00".
            Cfg.Map<FileDeleteServiceOptions, TimeSpan>( x => x.OffPeakTimeOfDayStart, Xml.SCFileCleanSvc, "OffPeakTimeOfDayStart" );
            Cfg.Map<FileDeleteServiceOptions, TimeSpan>( x => x.OffPeakTimeOfDayEnd, Xml.SCFileCleanSvc, "OffPeakTimeOfDayEnd" );

            // The value is parsed as a tick count and written as an invariant-culture date string.
            // A non-numeric value gives null, and the DateTime target then skips it.
            Cfg.Map<FileDeleteQueueProducerTaskState, DateTime>( x => x.StartDate, Reg.StorageCenter, "DeleteSvcStartTicks", Converter.FromTicksAsDateTime );
            // Hours become a TimeSpan, so "24" becomes "1.00:00:00".
            Cfg.Map<FileDeleteQueueProducerTaskOptions, TimeSpan>( x => x.RetrieveInterval, Reg.StorageCenter, "DeleteSvcStartEndInterval", Converter.FromHoursAsTimeSpan );
            // The value runs through ConfigurationMigrationUtils.EnsureInt before the empty check.
            // Whatever EnsureInt returns is what the int target receives.
            Cfg.Map<FileDeleteQueueProducerTaskOptions, int>( x => x.HttpRequestTimeout, Reg.StorageCenter, "DeleteSvcRequestTimeout", ConfigurationMigrationUtils.EnsureInt );
            Cfg.Map<FileDeleteQueueProducerTaskOptions, int>( x => x.TopLimitItemsPerRequest, Reg.StorageCenter, "DeleteSvcTopLimit", ConfigurationMigrationUtils.EnsureInt );
            Cfg.Map<FileDeleteQueueProducerTaskOptions, TimeSpan>( x => x.Period, Xml.SCFileCleanSvc, "ProducerTimerInterval" );
            // The legacy "Period" key holds the retention days. It does not feed the producer's
            // Period, which comes from "ProducerTimerInterval".
            Cfg.Map<FileDeleteQueueProducerTaskOptions, int>( x => x.RecycleBinRetentionDays, Xml.SCFileCleanSvc, "Period", ConfigurationMigrationUtils.EnsureInt );
            Cfg.Map<FileDeleteQueueProducerTaskOptions, bool>( x => x.PopulateQueueOnAllNodes, Xml.SCFileCleanSvc, "ProducerRunOnAllNodes" );
            // The processor timer is stored in milliseconds, unlike the producer interval, which
            // is TimeSpan text.
            Cfg.Map<FileDeleteQueueProcessorTaskOptions, TimeSpan>( x => x.Period, Xml.SCFileCleanSvc, "DeleteTimerInterval", Converter.FromMillisecondsAsTimeSpan );
            Cfg.Map<FileDeleteQueueProcessorTaskOptions, int>( x => x.BatchSize, Xml.SCFileCleanSvc, "BatchSize", ConfigurationMigrationUtils.EnsureInt );
            Cfg.Map<FileDeleteQueueProcessorTaskOptions, bool>( x => x.DeleteEmptyFolders, Xml.SCFileCleanSvc, "DeleteEmptyFoldersAfterFileDeletion" );
            // The minimum deletion ages are copied as TimeSpan text without conversion.
            Cfg.Map<FileDeleteQueueProcessorTaskOptions, TimeSpan>( x => x.MinTempFilesDeletionAge, Xml.SCFileCleanSvc, "MinDeletionAge" );
            Cfg.Map<FileDeleteQueueProcessorTaskOptions, TimeSpan>( x => x.MinZipDeletionAge, Xml.SCFileCleanSvc, "MinZipDeletionAge" );
            // "48" hours becomes "2.00:00:00".
            Cfg.Map<FileDeleteQueueProcessorTaskOptions, TimeSpan>( x => x.CacheCleanupFileThresholdPeriodNormal, Xml.SCFileCleanSvc, "CacheCleanupFileThresholdPeriodNormal", Converter.FromHoursAsTimeSpan );
            Cfg.Map<DiskSpaceThresholdCleanupTaskOptions, TimeSpan>( x => x.Period, Xml.SCFileCleanSvc, "CheckSizeThreasholdTimer", Converter.FromSecondsAsTimeSpan );
            // Map finds keys by a case-insensitive match on the exact exported name. This key and
            // the one above are matched exactly as spelled here.
            Cfg.Map<DiskSpaceThresholdCleanupTaskOptions, TimeSpan>( x => x.CacheCleanupFileThresholdPeriodUnexpected, Xml.SCFileCleanSvc, "CacheCleanupFileThreasholdPeriodUnexpected", Converter.FromHoursAsTimeSpan );
            // EnsureDouble's result is what the double target receives after the empty check.
            Cfg.Map<DiskSpaceThresholdCleanupTaskOptions, double>( x => x.DiskSpaceDropoutThreshold, Xml.SCFileCleanSvc, "DiskSpaceDropoutThresholdGB", ConfigurationMigrationUtils.EnsureDouble );
        }

        /// <summary>
        /// Maps the core storage-center settings from the StorageCenter and StorageZone registry
        /// keys and the XML StorageCenter section. It then copies the four registry connector
        /// subtrees whole.
        /// </summary>
        private void MapStorageCenter()
        {
            // The queue service URL must pass Uri.TryCreate, or it stays unset.
            Cfg.Map<StorageCenterOptions, Uri>( x => x.QueueServiceUrl, Reg.StorageCenter, "queueSdkUri" );
            // bool? uses the same normalization as bool, so "1" is written as "True".
            Cfg.Map<StorageCenterOptions, bool?>( x => x.IsPrimaryConfigServer, Reg.StorageCenter, "isPrimaryConfigServer" );
            Cfg.Map<StorageCenterOptions, string>( x => x.StorageCenterId, Reg.StorageCenter, "StorageCenterID" );
            Cfg.Map<StorageCenterOptions, string>( x => x.TempData1, Reg.StorageCenter, "TempData1" );
            Cfg.Map<StorageCenterOptions, string>( x => x.ZoneId, Reg.StorageZone, "ZoneID" );
            // Pairs like this read StorageZone first and StorageCenter second. When both are
            // present, the StorageCenter registry value wins.
            Cfg.Map<StorageCenterOptions, string>( x => x.ZoneId, Reg.StorageCenter, "ZoneID" );
            Cfg.Map<StorageCenterOptions, bool>( x => x.IsMultiTenant, Reg.StorageZone, "IsMultiTenant" );
            Cfg.Map<StorageCenterOptions, bool>( x => x.IsMultiTenant, Reg.StorageCenter, "IsMultiTenant" );
            Cfg.Map<StorageCenterOptions, string>( x => x.StorageCenterUrl, Reg.StorageCenter, "StorageCenterUrl" );
            // A trailing directory separator is added only to a non-empty path, so "D:\data"
            // becomes "D:\data\". An empty value passes through and is still written as a string.
            Cfg.Map<StorageCenterOptions, string>( x => x.StorageLocation, Reg.StorageCenter, "StorageLocation", Converter.EnsureFolderEndsWithSlash );
            Cfg.Map<StorageCenterOptions, string>( x => x.PrimaryConfigServiceUrl, Reg.StorageCenter, "PrimaryConfigServiceUrl" );
            Cfg.Map<StorageCenterOptions, string>( x => x.TempData2, Reg.StorageZone, "TempData2" );
            Cfg.Map<StorageCenterOptions, string>( x => x.TempData2, Reg.StorageCenter, "TempData2" );
            Cfg.Map<StorageCenterOptions, string>( x => x.ConfigServiceUrl, Reg.StorageCenter, "ConfigServiceUrl" );
            Cfg.Map<StorageCenterOptions, bool>( x => x.IsEnabled, Reg.StorageZone, "StorageCenterEnabled" );
            Cfg.Map<StorageCenterOptions, bool>( x => x.IsEnabled, Reg.StorageCenter, "StorageCenterEnabled" );
            Cfg.Map<StorageCenterOptions, bool>( x => x.UseAESEncryptionByDefault, Reg.StorageCenter, "UseAESEncryptionByDefault" );
            Cfg.Map<StorageCenterOptions, bool>( x => x.IsHighConcurrencyEnabled, Reg.StorageZone, "HighConcurrencyEnabled" );
            Cfg.Map<StorageCenterOptions, bool>( x => x.DisableThumbnailRendering, Reg.ThumbnailsConfig, "DisableThumbnailRendering" );
            Cfg.Map<StorageCenterOptions, string>( x => x.PathSelection, Reg.StorageZone, "PathSelection" );
            Cfg.Map<StorageCenterOptions, string>( x => x.PathSelectionParams, Reg.StorageZone, "PathSelectionParams" );
            Cfg.Map<StorageCenterOptions, string>( x => x.MeldaRixUrl, Reg.StorageZone, "MeldaRixUrl" );
            // Enum targets are written only when IsEnum<U> accepts the text. If the StorageCenter
            // value is rejected, the StorageZone value written just before it stays.
            Cfg.Map<StorageCenterOptions, StorageProviderType>( x => x.StorageProvider, Reg.StorageZone, "StorageProvider" );
            Cfg.Map<StorageCenterOptions, StorageProviderType>( x => x.StorageProvider, Reg.StorageCenter, "StorageProvider" );
            Cfg.Map<StorageCenterOptions, string>( x => x.StorageUserName, Reg.StorageCenter, "StorageUserName" );
            Cfg.Map<StorageCenterOptions, string>( x => x.StorageTempData, Reg.StorageCenter, "StorageTempData" );
            // -- Proxy --
            Cfg.Map<StorageCenterOptions, bool>( x => x.Proxy.IsEnabled, Reg.StorageCenter, "ProxyEnabled" );
            Cfg.Map<StorageCenterOptions, string>( x => x.Proxy.Address, Reg.StorageCenter, "ProxyAddress" );
            Cfg.Map<StorageCenterOptions, int>( x => x.Proxy.Port, Reg.StorageCenter, "ProxyPort" );
            // An authentication type that IsEnum rejects leaves AuthType unset.
            Cfg.Map<StorageCenterOptions, HttpProxyAuthType>( x => x.Proxy.AuthType, Reg.StorageCenter, "ProxyAuthentication" );
            Cfg.Map<StorageCenterOptions, string>( x => x.Proxy.UserName, Reg.StorageCenter, "ProxyUsername" );
            Cfg.Map<StorageCenterOptions, string>( x => x.Proxy.Domain, Reg.StorageCenter, "ProxyDomain" );
            // The proxy password is copied as the stored text, with no converter.
            Cfg.Map<StorageCenterOptions, string>( x => x.Proxy.Password, Reg.StorageCenter, "ProxyPassword" );
            Cfg.Map<StorageCenterOptions, bool>( x => x.Proxy.BypassOnLocal, Reg.StorageCenter, "ProxyByPassLocalEnabled" );
            Cfg.Map<StorageCenterOptions, string>( x => x.Proxy.BypassList, Reg.StorageCenter, "ProxyByPassList" );
            // -- Xml --
            Cfg.Map<StorageCenterOptions, bool>( x => x.IsFIPSOnlyModeEnabled, Xml.StorageCenter, "fipsOnly" );
            Cfg.Map<StorageCenterOptions, bool>( x => x.DownloadLimits.IsEnabled, Xml.StorageCenter, "DownloadLimitEnabled" );
            Cfg.Map<StorageCenterOptions, int>( x => x.DownloadLimits.MaxDownloadAttemptsPerToken, Xml.StorageCenter, "MaxDownloadCount" );
            Cfg.Map<StorageCenterOptions, string>( x => x.TrustedTLDs, Xml.StorageCenter, "allowable-top-level-app-domains" );
            Cfg.Map<StorageCenterOptions, string>( x => x.DomainControllers, Xml.StorageCenter, "DomainControllers" );
            Cfg.Map<StorageCenterOptions, bool>( x => x.ValidateRequests, Xml.StorageCenter, "ValidateRequests" );
            Cfg.Map<StorageCenterOptions, bool>( x => x.NSValidateRequests, Xml.StorageCenter, "NSValidateRequests" );
            Cfg.Map<StorageCenterOptions, bool>( x => x.QueueSDKRestricted, Xml.StorageCenter, "QueueSDKRestricted" );
            Cfg.Map<StorageCenterOptions, string>( x => x.OriginClientIpRequestHeaderName, Xml.StorageCenter, "origin-client-ip-request-header-name" );
            Cfg.Map<StorageCenterOptions, string>( x => x.ClientHostIpRequestHeaderName, Xml.StorageCenter, "clienthost-client-ip-request-header-name" );
            Cfg.Map<StorageCenterOptions, string>( x => x.DownloadBlockedLogAPI, Xml.StorageCenter, "download-blocked-log-API" );
            // "12" hours becomes "12:00:00".
            Cfg.Map<StorageCenterOptions, TimeSpan>( x => x.UrlTimeout, Xml.StorageCenter, "UrlTimeoutInHours", Converter.FromHoursAsTimeSpan );
            Cfg.Map<StorageCenterOptions, string>( x => x.HealthCheck.UserDataPath, Xml.StorageCenter, "user-data-path" );
            Cfg.Map<StorageCenterOptions, string>( x => x.HealthCheck.HostName, Xml.StorageCenter, "hostname" );
            Cfg.Map<StorageCenterOptions, string>( x => x.HealthCheck.HeartbeatSpace, Xml.StorageCenter, "heartbeat-space" );
            Cfg.Map<StorageCenterOptions, int>( x => x.HealthCheck.LongPrepTaskWarning, Xml.StorageCenter, "long-prep-task-warning" );
            Cfg.Map<StorageCenterOptions, int>( x => x.HealthCheck.LongPrepTaskOffline, Xml.StorageCenter, "long-prep-task-offline" );
            Cfg.Map<StorageCenterOptions, int>( x => x.HealthCheck.LongPrepTaskCountDropout, Xml.StorageCenter, "long-prep-task-count-dropout" );
            Cfg.Map<StorageCenterOptions, int>( x => x.HealthCheck.BusyPrepTaskCountWarning, Xml.StorageCenter, "busy-prep-task-count-warning" );
            Cfg.Map<StorageCenterOptions, int>( x => x.HealthCheck.BusyPrepTaskCountDropout, Xml.StorageCenter, "busy-prep-task-count-dropout" );
            Cfg.Map<StorageCenterOptions, int>( x => x.HealthCheck.S3DeferredQueueOffline, Xml.StorageCenter, "s3-deferred-queue-offline" );
            Cfg.Map<StorageCenterOptions, bool>( x => x.HealthCheck.DisableAutoOffline, Xml.StorageCenter, "disable-auto-offline" );
            Cfg.Map<StorageCenterOptions, bool>( x => x.HealthCheck.DisableHealthCheckOnHeartbeat, Xml.StorageCenter, "disable-healthcheck-on-heartbeat" );
            Cfg.Map<StorageCenterOptions, string>( x => x.MeldaRixDefaultUrl, Xml.StorageCenter, "meldarixUrl" );
            Cfg.Map<StorageCenterOptions, bool>( x => x.IsPrivateZone, Xml.StorageCenter, "IsPrivateZone" );
            Cfg.Map<StorageCenterOptions, string>( x => x.BannedDownloads, Xml.StorageCenter, "bannedDownloads" );
            // An empty value reaches the string branch unchanged, so ObmUploadCopyDir may be
            // written as empty.
            Cfg.Map<StorageCenterOptions, string>( x => x.ObmUploadCopyDir, Xml.StorageCenter, "obm-uploadcopydir", Converter.EnsureFolderEndsWithSlash );
            Cfg.Map<StorageCenterOptions, bool>( x => x.DeferredDisabled, Xml.StorageCenter, "s3-donotdefer" );
            Cfg.Map<StorageCenterOptions, string>( x => x.DebugUploadNotificationDir, Xml.StorageCenter, "debug-sfundir", Converter.EnsureFolderEndsWithSlash );
            Cfg.Map<StorageCenterOptions, string>( x => x.DownloadBlockedIPs, Xml.StorageCenter, "download-blockedips" );
            Cfg.Map<StorageCenterOptions, bool>( x => x.UpdateCachedFileTimestamp, Xml.StorageCenter, "update-cached-file-timestamp" );
            Cfg.Map<StorageCenterOptions, bool>( x => x.DisableEncryptUploadStreaming, Xml.StorageCenter, "disable-encrypt-upload-streaming" );
            Cfg.Map<StorageCenterOptions, bool>( x => x.DisableFlashUploadImprovements, Xml.StorageCenter, "disable-flash-upload-improvements" );
            Cfg.Map<StorageCenterOptions, bool>( x => x.AllowHttpDownloads, Xml.StorageCenter, "allow-http-downloads" );
            Cfg.Map<StorageCenterOptions, bool>( x => x.EnableEncryptUploadStreamingHashCheck, Xml.StorageCenter, "enable-encrypt-upload-streaming-hashcheck" );
            Cfg.Map<StorageCenterOptions, int>( x => x.MaxDownloadThreads, Xml.StorageCenter, "max-download-threads" );
            Cfg.Map<StorageCenterOptions, bool>( x => x.DisableUploadResume, Xml.StorageCenter, "disable-upload-resume" );
            Cfg.Map<StorageCenterOptions, bool>( x => x.DisableZeroLengthUploadAcknowledgment, Xml.StorageCenter, "disable-zero-length-upload-acknowledgment" );
            Cfg.Map<StorageCenterOptions, TimeSpan>( x => x.DownloadTokenExpirationTime, Xml.StorageCenter, "DownloadTokenExpiryTime", Converter.FromMinutesAsTimeSpan );
            // This key holds a TimeSpan string and is not converted. It is mapped after the
            // minutes-based key, so it wins when both exist. For example, "30" minutes becomes
            // "00:30:00".
            Cfg.Map<StorageCenterOptions, TimeSpan>( x => x.DownloadTokenExpirationTime, Xml.StorageCenter, "DownloadTokenExpiryTimeSpan" );
            Cfg.Map<StorageCenterOptions, string>( x => x.OverridableUploadEncParams, Xml.StorageCenter, "overridable-upload-encparams" );
            Cfg.Map<StorageCenterOptions, bool>( x => x.SharedEncryption.ProtectedConfig, Xml.StorageCenter, "protected-config" );
            // The shared encryption secret is copied as the stored text. Only the
            // "protected-config" flag above records whether it was protected.
            Cfg.Map<StorageCenterOptions, string>( x => x.SharedEncryption.SecretKey, Xml.StorageCenter, "sharedEncryptionSecretKey" );

            // Each connector subtree is copied whole. The registry path prefix is replaced with
            // the new property path, so child keys and their nesting carry over. Entries with
            // empty values are dropped.
            var path = ConfigurationMigrationUtils.PropertyPath<StorageCenterOptions>( CfgHelper._typeMap[typeof( StorageCenterOptions )], x => x.StorageCenterInfo );
            // Key.Replace swaps the registry subtree path for the new property path, so a child
            // key such as "<subtree path>:abc:Url" becomes "<property path>:abc:Url".
            foreach ( var kv in Reg.StorageCenters.AsEnumerable().Where( x => x.Value.HasValue() ).ToDictionary( x => x.Key.Replace( Reg.StorageCenters.Path, path ), x => x.Value ) )
            {
                // Data.Add throws on a key that already exists. A duplicate stops the rest of this
                // method, and Load logs it.
                Data.Add( kv );
            }
            // This uses the same whole-subtree copy as above, for the SharePoint connector
            // entries.
            path = ConfigurationMigrationUtils.PropertyPath<StorageCenterOptions>( CfgHelper._typeMap[typeof( StorageCenterOptions )], x => x.SharePointInfo );
            foreach ( var kv in Reg.SharePointConnectors.AsEnumerable().Where( x => x.Value.HasValue() ).ToDictionary( x => x.Key.Replace( Reg.SharePointConnectors.Path, path ), x => x.Value ) )
            {
                Data.Add( kv );
            }
            // This uses the same whole-subtree copy, for the queue server entries.
            path = ConfigurationMigrationUtils.PropertyPath<StorageCenterOptions>( CfgHelper._typeMap[typeof( StorageCenterOptions )], x => x.QueueServerInfo );
            foreach ( var kv in Reg.QueueServers.AsEnumerable().Where( x => x.Value.HasValue() ).ToDictionary( x => x.Key.Replace( Reg.QueueServers.Path, path ), x => x.Value ) )
            {
                Data.Add( kv );
            }
            // This uses the same whole-subtree copy, for the CIFS connector entries.
            path = ConfigurationMigrationUtils.PropertyPath<StorageCenterOptions>( CfgHelper._typeMap[typeof( StorageCenterOptions )], x => x.CIFSInfo );
            foreach ( var kv in Reg.CIFSConnectors.AsEnumerable().Where( x => x.Value.HasValue() ).ToDictionary( x => x.Key.Replace( Reg.CIFSConnectors.Path, path ), x => x.Value ) )
            {
                Data.Add( kv );
            }
        }

        /// <summary>
        /// Mixes the StorageZone, StorageCenter, CIFSConfig and ConnectorsConfig registry keys with
        /// the XML "cifs" section.
        /// </summary>
        private void MapNetworkShareConnector()
        {
            Cfg.Map<NetworkShareConnectorOptions, bool>( x => x.IsEnabled, Reg.StorageZone, "CIFSEnabled" );
            Cfg.Map<NetworkShareConnectorOptions, string>( x => x.DefaultUrl, Reg.StorageCenter, "cifsConnectorUri" );
            Cfg.Map<NetworkShareConnectorOptions, bool>( x => x.IsReadEnabled, Reg.CifsConfig, "ReadEnabled" );
            Cfg.Map<NetworkShareConnectorOptions, bool>( x => x.IsWriteEnable, Reg.CifsConfig, "WriteEnabled" );
            Cfg.Map<NetworkShareConnectorOptions, string>( x => x.TempData3, Reg.CifsConfig, "TempData3" );
            // ConnectorsConfig is shared, and MapSharePointConnector reads the same BlackList and
            // WhiteList values for its own options.
            Cfg.Map<NetworkShareConnectorOptions, string>( x => x.BlackList, Reg.ConnectorsConfig, "BlackList" );
            Cfg.Map<NetworkShareConnectorOptions, string>( x => x.WhiteList, Reg.ConnectorsConfig, "WhiteList" );
            // Cookie lifetime is in hours, so "8" becomes "08:00:00".
            Cfg.Map<NetworkShareConnectorOptions, TimeSpan>( x => x.AuthCookieTTL, Xml.NetworkShareConnector, "auth-cookie-expiration-hours", Converter.FromHoursAsTimeSpan );
            // A link type that IsEnum rejects is skipped and the property stays unset.
            Cfg.Map<NetworkShareConnectorOptions, DirectLinkType>( x => x.DirectLinkType, Xml.NetworkShareConnector, "CifsDirectLinkType" );
            Cfg.Map<NetworkShareConnectorOptions, bool>( x => x.DisableFolderWritePermissionVerification, Xml.NetworkShareConnector, "disable-folder-permission-verification" );
            Cfg.Map<NetworkShareConnectorOptions, bool>( x => x.EnableExplicitReadPermissionVerification, Xml.NetworkShareConnector, "enable-explicit-read-permission-verification" );
            Cfg.Map<NetworkShareConnectorOptions, bool>( x => x.RenameFileOnUploadConflict, Xml.NetworkShareConnector, "RenameFileOnUploadConflict" );
            Cfg.Map<NetworkShareConnectorOptions, bool>( x => x.ShowHiddenItems, Xml.NetworkShareConnector, "show-hidden-items" );
            Cfg.Map<NetworkShareConnectorOptions, bool>( x => x.SupportRangeRequest, Xml.NetworkShareConnector, "SupportRangeRequest" );
        }

        /// <summary>
        /// Reads the same value names as the network share connector, but from the SharePointConfig
        /// registry key.
        /// </summary>
        private void MapSharePointConnector()
        {
            Cfg.Map<SharePointConnectorOptions, bool>( x => x.IsEnabled, Reg.StorageZone, "SPEnabled" );
            Cfg.Map<SharePointConnectorOptions, string>( x => x.DefaultUrl, Reg.StorageCenter, "spConnectorUri" );
            Cfg.Map<SharePointConnectorOptions, bool>( x => x.IsReadEnabled, Reg.SharePointConfig, "ReadEnabled" );
            Cfg.Map<SharePointConnectorOptions, bool>( x => x.IsWriteEnable, Reg.SharePointConfig, "WriteEnabled" );
            Cfg.Map<SharePointConnectorOptions, string>( x => x.TempData4, Reg.SharePointConfig, "TempData4" );
            Cfg.Map<SharePointConnectorOptions, string>( x => x.BlackList, Reg.ConnectorsConfig, "BlackList" );
            Cfg.Map<SharePointConnectorOptions, string>( x => x.WhiteList, Reg.ConnectorsConfig, "WhiteList" );
        }

        /// <summary>
        /// This is the only S3Uploader value. "Recovery-Interval" holds seconds, so "600" becomes
        /// "00:10:00".
        /// </summary>
        private void MapS3Uploader()
        {
            Cfg.Map<FileRecoveryTaskOptions, TimeSpan>( x => x.Period, Xml.S3Uploader, "Recovery-Interval", Converter.FromSecondsAsTimeSpan );
        }

        #region -- Configuration Section --

        /// <summary>
        /// Wraps the "v5:Xml" section of the exported settings. Each property returns a child
        /// section by its old-version name.
        /// </summary>
        private sealed class XmlSection
        {
            /// <summary>
            /// Holds the "Xml" child of "v5" for the lifetime of the provider. Child lookups are
            /// resolved against it on each access.
            /// </summary>
            private readonly IConfigurationSection _xmlSection;

            public XmlSection( ConfigurationManager manager )
            {
                // ":" is the configuration path separator, so "v5:Xml" selects the Xml child under
                // v5.
                _xmlSection = manager.GetSection( "v5:Xml" );
            }

            /// <summary>
            /// Each property calls GetSection again. This is a lookup view, not a copy of the
            /// values.
            /// </summary>
            public IConfigurationSection CloudStorageUploaderSvc => _xmlSection.GetSection( "CloudStorageUploaderSvc" );
            public IConfigurationSection ConfigService => _xmlSection.GetSection( "ConfigService" );
            public IConfigurationSection StorageCenter => _xmlSection.GetSection( "StorageCenter" );
            /// <summary>
            /// The exported XML section is named "cifs", while the property keeps the connector
            /// name used by the mapping methods.
            /// </summary>
            public IConfigurationSection NetworkShareConnector => _xmlSection.GetSection( "cifs" );
            public IConfigurationSection S3Uploader => _xmlSection.GetSection( "S3Uploader" );
            public IConfigurationSection SCAVScanSvc => _xmlSection.GetSection( "SCAVScanSvc" );
            public IConfigurationSection SCFileCopySvc => _xmlSection.GetSection( "SCFileCopySvc" );
            public IConfigurationSection SCFileCleanSvc => _xmlSection.GetSection( "SCFileCleanSvc" );
            public IConfigurationSection SCDLPScanSvc => _xmlSection.GetSection( "SCDLPScanSvc" );
            public IConfigurationSection WopiServer => _xmlSection.GetSection( "WopiServer" );
        }

        /// <summary>
        /// Registry values are keyed by their full key path under the "v5:Reg" section. The
        /// separator stays "\" inside a key segment, while ":" joins it to the value name.
        /// </summary>
        private sealed class RegSection
        {            
            /// <summary>
            /// Holds the "Reg" child of "v5". Its child keys are whole registry paths.
            /// </summary>
            private readonly IConfigurationSection _regSection;

            public RegSection( ConfigurationManager manager )
            {
                // GetSection does not return null for a missing section. A missing export only
                // leaves every Map presence check failing.
                _regSection = manager.GetSection( "v5:Reg" );
            }

            /// <summary>
            /// Every registry property joins this root prefix with a subkey path, and the trailing
            /// backslash lets the two be concatenated directly.
            /// </summary>
            private const string RegistryRoot = @"HKEY_LOCAL_MACHINE\SOFTWARE\Wow6432Node\Obrotro\";

            /// <summary>
            /// The backslashes stay inside one key segment. A value name is then reached as
            /// "v5:Reg:&lt;root&gt;StorageCenter:&lt;name&gt;".
            /// </summary>
            public IConfigurationSection StorageCenter => _regSection.GetSection( $@"{RegistryRoot}StorageCenter" );
            public IConfigurationSection StorageZone => _regSection.GetSection( $@"{RegistryRoot}StorageZone" );
            public IConfigurationSection FilePreviewsConfig => _regSection.GetSection( $@"{RegistryRoot}StorageZone\FilePreviewsConfig" );
            public IConfigurationSection CifsConfig => _regSection.GetSection( $@"{RegistryRoot}StorageZone\CIFSConfig" );
            public IConfigurationSection ConnectorsConfig => _regSection.GetSection( $@"{RegistryRoot}StorageZone\ConnectorsConfig" );
            public IConfigurationSection SharePointConfig => _regSection.GetSection( $@"{RegistryRoot}StorageZone\SharePointConfig" );
            public IConfigurationSection CloudStorageUploaderConfig => _regSection.GetSection( $@"{RegistryRoot}StorageZone\CloudStorageUploaderConfig" );
            public IConfigurationSection ThumbnailsConfig => _regSection.GetSection( $@"{RegistryRoot}StorageZone\Thumbnails" );
            /// <summary>
            /// The Path of this section is what MapStorageCenter replaces when it rewrites copied
            /// child keys.
            /// </summary>
            public IConfigurationSection StorageCenters => _regSection.GetSection( $@"{RegistryRoot}StorageZone\StorageCenters" );
            public IConfigurationSection SharePointConnectors => _regSection.GetSection( $@"{RegistryRoot}StorageZone\SharePointConnectors" );
            public IConfigurationSection QueueServers => _regSection.GetSection( $@"{RegistryRoot}StorageZone\QueueServers" );
            public IConfigurationSection CIFSConnectors => _regSection.GetSection( $@"{RegistryRoot}StorageZone\CIFSConnectors" );
        }

        /// <summary>
        /// Wraps the "v5:Json" section. Only the antivirus command-line scanner settings are read
        /// from it.
        /// </summary>
        private sealed class JsonSection
        {
            private readonly IConfigurationSection _jsonSection;

            public JsonSection( ConfigurationManager manager )
            {
                // This resolves like the other wrappers, with ":" separating "v5" from "Json".
                _jsonSection = manager.GetSection( "v5:Json" );
            }

            public IConfigurationSection SCAVScanSvc => _jsonSection.GetSection( "SCAVScanSvc" );
        }

        #endregion -- Configuration Section --

        #region -- Mapping --

        /// <summary>
        /// Performs every single-value write for the provider. It resolves the new key path,
        /// applies converters and type checks, and writes the result into the owning provider's
        /// Data.
        /// </summary>
        private sealed class CfgHelper
        {
            /// <summary>
            /// The back-reference gives Map access to the provider's Data dictionary and its
            /// logger.
            /// </summary>
            private readonly V5ToV6ConfigurationMigrationProvider _provider;

            public CfgHelper( V5ToV6ConfigurationMigrationProvider provider )
            {
                _provider = provider;
            }

            /// <summary>
            /// Writes one old-version value into Data under the new section path for T. Skips
            /// silently when the key is absent, when a Uri or enum value does not parse, or when a
            /// value-type target gets an empty value. Strings are written as they are, even when
            /// empty or null after conversion.
            /// </summary>
            public void Map<T, U>( System.Linq.Expressions.Expression<Func<T, U>> expr, IConfigurationSection section, string valueName, Func<string, string> valueConverter = null )
            {
                // -- In case when value-name was not found, just return --
                if ( !section.AsEnumerable().Any( x => string.Equals( x.Key, $"{section.Path}:{valueName}", StringComparison.OrdinalIgnoreCase ) ) )
                {
                    // Returning here leaves any earlier write for the same property in Data. This
                    // is what lets the paired fallback keys keep the first value when the second
                    // key is absent.
                    return;
                }
                // The indexer is read only after the presence check, so a null here means the key
                // exists with no value.
                var v = section[valueName];
                // Only the converter runs inside this try. Errors from the path lookup further
                // down are not caught here.
                try
                {
                    if ( valueConverter != null )
                    {
                        // Converters return null when they cannot parse. For value types, the
                        // empty check below then drops the entry, so an unparsable number leaves
                        // the property unset.
                        v = valueConverter( v );
                    }
                }
                catch ( Exception ex )
                {
                    // A throwing converter, such as the protect step run under a disallowed
                    // account, loses only this one value. The rest of the section keeps mapping.
                    _provider._logger.LogError( ex, "Value converter failed for property " + $"{section.Path}:{valueName}" );
                    // Nothing is written for this value, so an earlier mapping of the same
                    // property stays.
                    return;
                }
                // Throws KeyNotFoundException when T has no section in the new product's storage
                // map. That ends the whole Map* method, and Load logs the error.
                var propertyPath = ConfigurationMigrationUtils.PropertyPath( _typeMap[typeof( T )], expr );
                // The declared target type U, not the converted text, decides which of the checks
                // below apply.
                var type = typeof( U );
                // Strings are written even when null, so a present-but-empty string key still
                // overwrites an earlier mapping of the same property.
                if ( type == typeof( string ) )
                {
                    // -- Write it as string, always --
                    _provider.Data[propertyPath] = v;
                    // The Uri, enum, empty and bool checks below apply only to non-string targets.
                    return;
                }
                // -- Check whether the string value are valid --
                if ( type == typeof( Uri ) && !Uri.TryCreate( v, UriKind.RelativeOrAbsolute, out _ ) )
                {
                    // A value that Uri.TryCreate rejects leaves the property unset, and any
                    // earlier value for the path stays.
                    return;
                }
                // IsEnum<U> decides whether the text is acceptable for U. A rejected value is
                // skipped without logging.
                if ( type.IsEnum && !v.IsEnum<U>() )
                {
                    return;
                }
                // Nullable targets such as bool? are also value types, so an empty value is
                // skipped for them too.
                if ( type.IsValueType && !v.HasValue() )
                {
                    // Because converters return null on a parse failure, this is the point where
                    // an unparsable number for a TimeSpan, DateTime or int target is dropped.
                    return;
                }
                // -- Boolean data contains values, like "false|true|0|1" --
                if ( type == typeof( bool ) || type == typeof( bool? ) )
                {
                    // The text is lower-cased with the current culture and matched against the six
                    // known words. Anything else, such as "enabled", becomes false.
                    var asBoolean = v?.ToLower() switch
                    {
                        "0" => false,
                        "1" => true,
                        "yes" => true,
                        "no" => false,
                        "true" => true,
                        "false" => false,
                        _ => false
                    };
                    // bool.ToString writes "True" or "False", so "yes" and "1" both end up stored
                    // as "True".
                    _provider.Data[propertyPath] = asBoolean.ToString();
                    return;
                }
                // Other value types, such as int, long, double, TimeSpan and DateTime, are written
                // as text without a type check. The binder parses them later.
                _provider.Data[propertyPath] = v;
            }

            /// <summary>
            /// Maps each options type to its section name in the new product. Distinct removes
            /// identical type-and-section pairs. The same type listed under two different section
            /// names would make ToDictionary throw during type initialization.
            /// </summary>
            public static readonly Dictionary<Type, string> _typeMap = ( ( ProductComponent )Product.V6 )
                .Components.SelectMany( x => x.ConfigurationStorage ).Select( x => ( x.Type, x.SectionName ) ).Distinct().ToDictionary( x => x.Type, x => x.SectionName );
        }
        #endregion -- Mapping --

        // SzcCli converter
        private static class Converter
        {
            /// <summary>
            /// Ticks are read as local time. The output culture is invariant, e.g. "01/02/2020
            /// 00:00:00".
            /// </summary>
            public static string? FromTicksAsDateTime( string value )
            {
                // Parses with the current culture. Text that is not a whole number in long range
                // returns null.
                if ( !long.TryParse( value, out var ticks ) )
                {
                    // Null tells Map to skip the value for the DateTime target.
                    return null!;
                }
                // A negative count or one past DateTime.MaxValue makes the constructor throw. Map
                // catches that, logs it and drops only this value.
                return new DateTime( ticks, DateTimeKind.Local ).ToString( CultureInfo.InvariantCulture );
            }

            /// <summary>
            /// Values are whole milliseconds in int range, so "1500" becomes "00:00:01.5000000".
            /// Non-numeric or overflowing input returns null.
            /// </summary>
            public static string FromMillisecondsAsTimeSpan( string value )
            {
                // Fractions such as "1.5" fail the int parse and return null.
                if ( !int.TryParse( value, out var ms ) )
                {
                    return null!;
                }
                // TimeSpan.ToString uses the constant "c" format, so the output binds back with
                // TimeSpan parsing.
                return TimeSpan.FromMilliseconds( ms ).ToString();
            }

            /// <summary>
            /// For example, "90" becomes "00:01:30". Values are parsed with the current culture,
            /// and anything beyond int range returns null.
            /// </summary>
            public static string FromSecondsAsTimeSpan( string value )
            {
                // Negative numbers parse, so "-30" becomes "-00:00:30".
                if ( !int.TryParse( value, out var s ) )
                {
                    return null!;
                }
                // Any int fits, since int.MaxValue seconds is about 68 years.
                return TimeSpan.FromSeconds( s ).ToString();
            }

            /// <summary>
            /// Whole minutes become a TimeSpan, so "45" becomes "00:45:00". Non-integer text
            /// returns null, and Map then skips the value.
            /// </summary>
            public static string FromMinutesAsTimeSpan( string value )
            {
                if ( !int.TryParse( value, out var minutes ) )
                {
                    return null!;
                }
                return TimeSpan.FromMinutes( minutes ).ToString();
            }

            /// <summary>
            /// For example, "36" becomes "1.12:00:00". Fractional hours such as "1.5" fail the int
            /// parse and return null.
            /// </summary>
            public static string FromHoursAsTimeSpan( string value )
            {
                // Parses with the current culture. Any text outside int range fails the parse and
                // returns null.
                if ( !int.TryParse( value, out var hours ) )
                {
                    return null!;
                }
                // TimeSpan holds about 256,204,778 hours at most. A larger int throws here, and
                // Map catches the exception and drops only this value.
                return TimeSpan.FromHours( hours ).ToString();
            }

            public static string EnsureFolderEndsWithSlash( string path )
            {
                // Input that HasValue rejects is returned unchanged, and the string branch in Map
                // writes it as it came.
                return path.HasValue() ? path.EnsureEndsWithDirectorySeparator() : path;
            }

            [SupportedOSPlatform( "windows" )]
            public static string? FromUnprotectedStringToProtect( string value )
            {
                // On Windows only the built-in service accounts may protect the value, so the
                // protected result stays tied to the account the service runs under; elsewhere the
                // platform's stand-in protects it for this process.
                var allowedIdentityTypes = new List<WellKnownSidType> { WellKnownSidType.NetworkServiceSid, WellKnownSidType.LocalServiceSid, WellKnownSidType.LocalSystemSid };
                // On other platforms no identity is taken, so the account check below is skipped
                // and protection goes straight to PlatformEncryption.
                var windowsPrincipal = OperatingSystem.IsWindows() ? WindowsIdentity.GetCurrent() : null;
                // A null User counts as not allowed, because the null-coalescing fallback returns
                // false for every allowed type.
                if ( windowsPrincipal != null && !allowedIdentityTypes.Exists( x => windowsPrincipal.User?.IsWellKnown( x ) ?? false ) )
                {
                    // Map catches this exception, logs it with the value's key path and leaves
                    // that property unset.
                    throw new UnauthorizedAccessException( $"Current user '{windowsPrincipal.Name}' is not allowed to migrate protected configuration data" );
                }
                // An empty input returns null rather than being protected. The string path in Map
                // then writes that null.
                return value.HasValue() ? PlatformEncryption.ProtectBase64( value ) : null;
            }
        }
    }
}
