/*
 * Fixed English message texts, each a property returning a literal. LockedByDifferentUser is the
 * message CicoApiClient raises when the lock service answers with a conflict.
 */
namespace MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Resources;

/// <summary>
/// User-facing texts of the business logic.
/// </summary>
public static class AppResources
{
    /// <summary>
    /// A composite format string that needs two arguments: {0} for the version that was read and
    /// {1} for the current one.
    /// </summary>
    public static string ErrFileUploadConflict => "The file was changed since version {0} was read; the current version is {1}.";
    public static string ErrFileEditNotAllowedDuringLock => "The file is checked out by another user and cannot be edited.";
    public static string ErrFileDeleteNotAllowedDuringLock => "The file is checked out by another user and cannot be deleted.";
    public static string LockedByDifferentUser => "The file is checked out by a different user.";
    public static string ErrCannotRenameFolderWhileFileCheckedOut => "The folder cannot be renamed while a file in it is checked out by another user.";
    public static string ErrCannotMoveFolderWhileFileCheckedOut => "The folder cannot be moved while a file in it is checked out by another user.";
    public static string ErrCannotDeleteFolderWhileFileCheckedOut => "The folder cannot be deleted while a file in it is checked out by another user.";
    public static string ErrUserDoesNotHaveReadAccess => "You do not have read access to this folder.";
}
