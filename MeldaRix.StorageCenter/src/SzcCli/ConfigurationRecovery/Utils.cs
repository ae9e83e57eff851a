/*
 * Writes recovered Storage Center settings into writable options objects and queries a zone from
 * the MeldaRix v3 API. Each save method gets a writable StorageCenterOptions or
 * CloudStorageUploaderServiceOptions, queues setter delegates for the inputs that have values and
 * applies them through TryUpdate. Any failed update or caught exception becomes false, and
 * exceptions are logged through Program.Logger. Passphrases and keys are passed through the
 * supplied DPAPIWrapper before being stored. GetZone first obtains an OAuth token by password
 * grant, using client credentials from Program.SzcCliSettings and a host split by ParseApiUrl,
 * then makes a blocking zone request with that token.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.Logging;
using MeldaRix.Api.Client;
using MeldaRix.Api.Client.Models;
using MeldaRix.Api.Client.Security.Authentication.OAuth2;
using MeldaRix.StorageCenter.Common.Configuration;
using MeldaRix.StorageCenter.Common.Extensions;
using MeldaRix.StorageCenter.Common.Utilities;
using static MeldaRix.StorageCenter.SzcCli.Commands.CommandHelpers;
using IConfigurationRoot = Microsoft.Extensions.Configuration.IConfigurationRoot;

namespace MeldaRix.StorageCenter.SzcCli.ConfigurationRecovery
{
    public static class Utils
    {
        /// <summary>
        /// Saves the passphrase in protected form, then the server id, as two separate updates, and
        /// returns false at the first update that fails.
        /// </summary>
        public static bool SavePassAndScid(string passphrase, string scid, DPAPIWrapper dpapi)
        {
            try
            {
                // Protect runs before either update, so if it throws, the catch logs the exception
                // and returns false with nothing written by this method.
                string protectedPassphrase = dpapi.Protect(passphrase);

                var storageCenterOptions = MeldaRix.Libraries.V6Compatibility.V6Config.GetWritable<StorageCenterOptions>();
                if (!storageCenterOptions.TryUpdate(x =>
                    {
                        return x.SetTempData1(protectedPassphrase);   
                    }
                ))
                {
                    return false;
                }

                // The second update's result is returned directly, so true means both updates
                // reported success.
                return storageCenterOptions.TryUpdate(x =>
                {
                    return x.SetStorageCenterId(scid);
                });
            }
            catch (Exception exc)
            {
                Program.Logger.LogError(exc, "SavePassAndScid Exception");
                return false;
            }
        }

        /// <summary>
        /// Collects a setter for every non-empty field and applies them in one TryUpdate call, then
        /// writes StorageTempData and StorageUserName in separate calls, stopping at the first call
        /// that returns false. Returns true only when every attempted update succeeds; passphrase
        /// is not used, and exceptions inside the try are logged and turned into false.
        /// </summary>
        public static bool UpdateSCConfig(StorageCenterConfig scConfig, string passphrase, string configServiceUrl, DPAPIWrapper dpapi)
        {
            // Fetched before the try block, so an exception from GetWritable reaches the caller
            // instead of being logged here.
            var storageCenterOptions = MeldaRix.Libraries.V6Compatibility.V6Config.GetWritable<StorageCenterOptions>();
            bool returnVal = false;
            try
            {
                // Setters are only queued here; none of them runs until the list is handed to
                // TryUpdate.
                var updateTasks = new List<Func<StorageCenterOptions, CallResult>>();
                
                if (scConfig.StorageLocation.HasValue())
                {
                    updateTasks.Add(
                        x =>
                        {
                            return x.SetStorageLocation(scConfig.StorageLocation);
                        }
                    );
                }

                if (scConfig.ZoneID.HasValue())
                {
                    updateTasks.Add(
                        x =>
                        {
                            return x.SetZoneId(scConfig.ZoneID);
                        }
                    );
                }

                if (configServiceUrl.HasValue())
                {
                    updateTasks.Add(
                        x =>
                        {
                            return x.SetPrimaryConfigServiceUrl(configServiceUrl);
                        }
                    );
                }

                if (scConfig.StorageCenterEnabled.HasValue())
                {
                    updateTasks.Add(
                        x =>
                        {   
                            // bool.Parse accepts only true or false, ignoring case and surrounding
                            // whitespace; any other text throws FormatException when this setter
                            // runs, and if that exception leaves TryUpdate the catch below returns
                            // false.
                            return x.SetIsEnabled(bool.Parse(scConfig.StorageCenterEnabled));                                            
                        }
                    );
                }

                if (scConfig.MeldaRixUrl.HasValue())
                {
                    updateTasks.Add(
                        x =>
                        {
                            return x.SetMeldaRixUrl(scConfig.MeldaRixUrl);
                        }
                    );
                }

                if (scConfig.TempData2.HasValue())
                {
                    updateTasks.Add(
                        x =>
                        {
                            // Protect runs inside the setter, so the plain value is protected only
                            // when TryUpdate invokes it.
                            return x.SetTempData2(dpapi.Protect(scConfig.TempData2));
                        }
                    );
                }

                // Added unconditionally, so the batch always contains at least this setter and
                // always marks this server as the primary configuration server.
                updateTasks.Add(
                        x =>
                        {
                            return x.SetIsPrimaryConfigServer(true);
                        }
                    );

                // All queued setters go to a single TryUpdate call as an array; if it returns
                // false, nothing below is attempted.
                if (updateTasks.Any() && !storageCenterOptions.TryUpdate(updateTasks.ToArray()))
                {
                    return returnVal;
                }

                // Reached only after the batch succeeded; an empty field skips this step and does
                // not count as a failure.
                if (scConfig.StorageTempData.HasValue() && 
                    !storageCenterOptions.TryUpdate(
                        x =>
                        {
                            return x.SetStorageTempData(dpapi.Protect(scConfig.StorageTempData));
                        }
                    ))
                {
                    return returnVal;
                }

                // This is the last write; getting past it is what lets returnVal become true.
                if (scConfig.StorageUserName.HasValue() && 
                    !storageCenterOptions.TryUpdate(
                        x =>
                        {
                            return x.SetStorageUserName(scConfig.StorageUserName);
                        }
                    ))
                {
                    return returnVal;
                }

                returnVal = true;
            }
            catch (Exception exc)
            {
                Program.Logger.LogError(exc, "UpdateSCConfig Exception");
                return returnVal;
            }

            return returnVal;
        }

        /// <summary>
        /// Writes the provider type to StorageCenterOptions first, then only the credentials for
        /// that provider. A provider that is neither Azure nor S3 is stored with no keys.
        /// passphrase is not used here.
        /// </summary>
        public static bool UpdateCloudStorageConfig(CloudStorageUploaderConfig cloudStorageUploaderConfig, string passphrase, DPAPIWrapper dpapi)
        {
            bool returnVal = false;
            try
            {
                var cloudUploaderOptions = MeldaRix.Libraries.V6Compatibility.V6Config.GetWritable<CloudStorageUploaderServiceOptions>();
                var storageCenterOptions = MeldaRix.Libraries.V6Compatibility.V6Config.GetWritable<StorageCenterOptions>();
                var updateTasks = new List<Func<CloudStorageUploaderServiceOptions, CallResult>>();

                // The provider type is written even if no credentials follow; if this update
                // fails, the method returns false without touching the uploader options.
                if (!storageCenterOptions.TryUpdate(
                        x =>
                        {
                            return x.SetStorageProvider(cloudStorageUploaderConfig.StorageProvider);
                        }
                    ))
                {
                    return returnVal;
                }

                // Plain string equality, so the value must match the enum name exactly, including
                // case; the Azure and S3 branches cannot both run because the provider holds one
                // value.
                if (cloudStorageUploaderConfig.StorageProvider == StorageProviderType.Azure.ToString())
                {
                    if (cloudStorageUploaderConfig.AzureAccountName.HasValue())
                    {
                        updateTasks.Add(
                            x =>
                            {
                                return x.SetAzureAccountName(dpapi.Protect(cloudStorageUploaderConfig.AzureAccountName));
                            }
                        );
                    }

                    if (cloudStorageUploaderConfig.AzureSecretKey.HasValue())
                    {
                        updateTasks.Add(
                            x =>
                            {
                                return x.SetAzureSecretKey(dpapi.Protect(cloudStorageUploaderConfig.AzureSecretKey));
                            }
                        );
                    }

                    if (cloudStorageUploaderConfig.AzureContainerName.HasValue())
                    {
                        updateTasks.Add(
                            x =>
                            {
                                return x.SetAzureContainerName(dpapi.Protect(cloudStorageUploaderConfig.AzureContainerName));
                            }
                        );
                    }
                }

                if (cloudStorageUploaderConfig.StorageProvider == StorageProviderType.S3.ToString())
                {
                    if (cloudStorageUploaderConfig.S3AccessKey.HasValue())
                    {
                        updateTasks.Add(
                            x =>
                            {
                                return x.SetS3AccessKey(dpapi.Protect(cloudStorageUploaderConfig.S3AccessKey));
                            }
                        );
                    }

                    if (cloudStorageUploaderConfig.S3SecretKey.HasValue())
                    {
                        updateTasks.Add(
                            x =>
                            {
                                return x.SetS3SecretKey(dpapi.Protect(cloudStorageUploaderConfig.S3SecretKey));
                            }
                        );
                    }

                    if (cloudStorageUploaderConfig.S3ContainerName.HasValue())
                    {
                        updateTasks.Add(
                            x =>
                            {
                                // S3ContainerName is stored as the S3 bucket name, protected like
                                // the keys.
                                return x.SetS3BucketName(dpapi.Protect(cloudStorageUploaderConfig.S3ContainerName));
                            }
                        );
                    }

                    if (cloudStorageUploaderConfig.S3EndpointAddress.HasValue())
                    {
                        updateTasks.Add(
                            x =>
                            {
                                // The endpoint address and the path-style flag below are stored
                                // without Protect.
                                return x.SetS3EndpointAddress(cloudStorageUploaderConfig.S3EndpointAddress);
                            }
                        );
                    }

                    if (cloudStorageUploaderConfig.S3ForcePathStyle.HasValue())
                    {
                        updateTasks.Add(
                            x =>
                            {
                                return x.SetS3ForcePathStyle(cloudStorageUploaderConfig.S3ForcePathStyle);
                            }
                        );
                    }
                }

                // With no queued setters, the uploader options are left alone and the method still
                // reports success.
                if (updateTasks.Any() && !cloudUploaderOptions.TryUpdate(updateTasks.ToArray()))
                {
                    return returnVal;
                }
                
                returnVal = true;
            }
            catch (Exception exc)
            {
                Program.Logger.LogError(exc, "UpdateCloudStorageConfig Exception");
                return returnVal;
            }

            return returnVal;
        }

        /// <summary>
        /// Builds the v3 base address from meldaRixUrl, attaches an OAuth token and fetches the
        /// zone with the given id, blocking until the request completes; errors from the zone
        /// request are not caught here.
        /// </summary>
        public static Zone GetZone(string meldaRixUrl, string zoneId, string meldaRixUserName, string meldaRixPassword)
        {
            string urlv3 = meldaRixUrl + "/sf/v3/";
            string zoneUrl = urlv3 + "/Zones(" + zoneId + ")";

            // 3 * 60 * 1000 evaluates to 180000 for HttpTimeout.
            var config = new MeldaRix.Api.Client.Configuration()
            {
                LogFullResponse = true,
                HttpTimeout = 3 * 60 * 1000,
            };

            // This client targets the v3 base address for the zone call, while the token is
            // requested through a separate MeldaRixClient on the plain meldaRixUrl.
            var meldaRixClientV3 = new InternalMeldaRixClient(urlv3, config);
            string oauthToken = null;
            // Token errors are only logged, so the zone request below is still made, with a null
            // or empty token when fetching failed.
            try
            {
                Program.Logger.LogInformation("Fetching OAuthToken");
                oauthToken = GetOAuthToken(meldaRixUrl, meldaRixUserName, meldaRixPassword);
                if (string.IsNullOrEmpty(oauthToken))
                {
                    Program.Logger.LogError("Failed to fetch OAuthToken");
                }
            }
            catch (Exception exc)
            {
                Program.Logger.LogError($"Failed to fetch OAuthToken {exc}");
            }

            // The token is attached for the v3 base address, which is the prefix of zoneUrl.
            meldaRixClientV3.AddOAuthCredentials(new Uri(urlv3), oauthToken);

            Program.Logger.LogInformation("Calling sf/v3 api to get zone details. MeldaRix v3 url: " + meldaRixUrl);
            // GetAwaiter().GetResult() blocks the caller and rethrows the task's exception
            // directly, not wrapped in an AggregateException.
            return meldaRixClientV3.Zones.Get(new Uri(zoneUrl), true).ExecuteAsync().ConfigureAwait(false).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Authenticates by password grant with the client id and secret from
        /// Program.SzcCliSettings, passes the subdomain and control plane split from meldaRixUrl's
        /// host, and returns only the access token from the response.
        /// </summary>
        private static string GetOAuthToken(string meldaRixUrl, string meldaRixUserName, string meldaRixPassword)
        {
            string clientId = Program.SzcCliSettings.SfClient.ClientId;
            string clientSecret = Program.SzcCliSettings.SfClient.ClientSecret;

            var meldaRixClient = new MeldaRix.Api.Client.MeldaRixClient(meldaRixUrl, null);
            var oauth = new OAuthService(meldaRixClient, clientId, clientSecret);
            string subdomain;
            string apiControlPlane;
            ParseApiUrl(meldaRixUrl, out subdomain, out apiControlPlane);
            var response = oauth.PasswordGrantAsync(meldaRixUserName, meldaRixPassword, subdomain, apiControlPlane).ConfigureAwait(false).GetAwaiter().GetResult();
            return response.AccessToken;
        }

        /// <summary>
        /// Splits the host at its first dot: host a.b.c gives subdomain a and apiControlPlane b.c.
        /// </summary>
        private static void ParseApiUrl(string url, out string subdomain, out string apiControlPlane)
        {
            var uri = new Uri(url);
            int firstDot = uri.Host.IndexOf('.');
            subdomain = uri.Host.Substring(0, firstDot);
            apiControlPlane = uri.Host.Substring(firstDot + 1);
        }
    }
}
