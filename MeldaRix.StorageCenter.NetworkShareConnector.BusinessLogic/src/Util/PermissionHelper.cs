namespace MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Util
{
    using Microsoft.Extensions.Logging;
    using MeldaRix.Libraries.Logging;
    using System;
    using System.IO;
    using System.Security.AccessControl;
    using System.Security.Principal;

    public class PermissionHelper : IPermissionHelper
    {
        private readonly ILogger<PermissionHelper> _logger = new SzcLogger<PermissionHelper>();

        /// <summary>
        /// Determine if the current user has the specific rights, subject
        /// to group membership rules.
        /// </summary>
        /// <param name="dirInfo">Directory to check for permissions.</param>
        /// <param name="fileSystemRights">
        /// A bitwise combination of values to be checked. Note that FileSystemRights.Synchronize
        /// is required.
        /// </param>
        /// <returns>
        /// True if the user has the specified permissions on that directory.
        /// </returns>
        public bool CheckPermissionsOnDirectory(DirectoryInfo dirInfo, FileSystemRights fileSystemRights)
        {
            if (dirInfo == null)
            {
                _logger.LogWarning("DirectoryHasPermission - Null DirectoryInfo passed.");
                return false;
            }

            try
            {
                AuthorizationRuleCollection acl = dirInfo.GetAccessControl()
                    .GetAccessRules(true, true, typeof(SecurityIdentifier));
                using WindowsIdentity currentUser = WindowsIdentity.GetCurrent();
                WindowsPrincipal principal = new(currentUser);
                // The first rule of one of the user's roles that denies any requested bit (false) or
                // allows every requested bit (true) decides the result; later rules are not examined.
                foreach (FileSystemAccessRule rule in acl)
                {
                    // Rules whose identity cannot be translated to a SID are skipped.
                    if (rule?.IdentityReference?.Translate(typeof(SecurityIdentifier))
                        is SecurityIdentifier sid)
                    {
                        if (principal.IsInRole(sid))
                        {
                            // An Allow must include all requested bits, so a request containing
                            // Synchronize never matches an Allow that lacks it.
                            if (rule.AccessControlType == AccessControlType.Deny ? (fileSystemRights & rule.FileSystemRights) != 0
                                : (fileSystemRights & rule.FileSystemRights) == fileSystemRights)
                            {
                                return rule.AccessControlType == AccessControlType.Allow;
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Errors such as denied ACL reads or failed translations are logged and treated as
                // having no permission.
                _logger.LogWarning(e, $"DirectoryHasPermission - Could not verify directory has {fileSystemRights} permission.");
            }

            return false;
        }
    }
}
