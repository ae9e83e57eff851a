/*
 * Data models for the storage API. Item and its subclasses describe files and folders, ItemInfo
 * holds per-item permissions, FileLock and CloudFileMetaInfo describe a check-out, and the
 * specification classes carry download and upload URIs. Most values are nullable, so a value that
 * was never set stays null instead of becoming false or zero. The models derive from ODataObject
 * and forward their id and context constructors to it, and ODataFeed can filter them by property
 * name and by runtime type.
 */
using System;
using System.Collections.Generic;

namespace MeldaRix.Api.Models
{
    /// <summary>
    /// A file or folder; at run time an Item is a Folder or a File.
    /// </summary>
    public class Item : ODataObject
    {
        public Item()
        {
        }

        /// <summary>
        /// Only Item has an id-only constructor; Folder and File take an id only together with an
        /// ODataContext.
        /// </summary>
        public Item(string id) : base(id)
        {
        }

        public Item(string id, ODataContext context) : base(id, context)
        {
        }

        public string Name { get; set; }
        public string FileName { get; set; }
        public string StreamID { get; set; }
        public string Path { get; set; }
        public bool? IsHidden { get; set; }
        public long? FileSizeBytes { get; set; }
        public DateTime? CreationDate { get; set; }
        public DateTime? ProgenyEditDate { get; set; }
        public DateTime? ExpirationDate { get; set; }
        public int? ExpirationDays { get; set; }
        public Item Parent { get; set; }
        public Zone Zone { get; set; }
        public Favorite Favorite { get; set; }
    }

    public class Folder : Item
    {
        public Folder()
        {
        }

        public Folder(string id, ODataContext context) : base(id, context)
        {
        }

        /// <summary>
        /// Folder and File each declare their own Info, so code holding a plain Item must cast to
        /// reach it.
        /// </summary>
        public ItemInfo Info { get; set; }
        /// <summary>
        /// Children is typed as Item, so folders and files can sit side by side in it.
        /// </summary>
        public List<Item> Children { get; set; }
    }

    public class File : Item
    {
        public File()
        {
        }

        public File(string id, ODataContext context) : base(id, context)
        {
        }

        /// <summary>
        /// FileSizeInKB is an int, kept beside the inherited long FileSizeBytes.
        /// </summary>
        public int? FileSizeInKB { get; set; }
        public ItemInfo Info { get; set; }
        /// <summary>
        /// LockedBy names the user, while FileLockInfo also carries the lock type, the expiry and
        /// the cloud checksum and size.
        /// </summary>
        public User LockedBy { get; set; }
        public FileLock FileLockInfo { get; set; }
    }

    /// <summary>
    /// Note, Link and SymbolicLink add no members; they differ only by runtime type, which isof in
    /// ODataFeed compares by full name.
    /// </summary>
    public class Note : Item
    {
    }

    public class Link : Item
    {
    }

    public class SymbolicLink : Item
    {
    }

    /// <summary>
    /// What the caller may do with an item.
    /// </summary>
    public class ItemInfo : ODataObject
    {
        public ItemInfo()
        {
        }

        public ItemInfo(string id, ODataContext context) : base(id, context)
        {
        }

        public bool? CanAddFolder { get; set; }
        public bool? CanAddNode { get; set; }
        public bool? CanDeleteCurrentItem { get; set; }
        public bool? CanDeleteChildItems { get; set; }
        public bool? CanDownload { get; set; }
        public bool? CanUpload { get; set; }
        public bool? CanView { get; set; }
        public bool? CanSend { get; set; }
    }

    public enum ZoneType
    {
        Personal,
        Enterprise
    }

    public class Zone : ODataObject
    {
        public Zone()
        {
        }

        public Zone(string id, ODataContext context) : base(id, context)
        {
        }

        /// <summary>
        /// Not nullable, so a Zone that was never set reads as Personal, the first value.
        /// </summary>
        public ZoneType ZoneType { get; set; }

        /// <summary>
        /// Zone and User override EntitySet with their collection names; the other models keep
        /// whatever ODataObject gives.
        /// </summary>
        protected override string EntitySet
        {
            get { return "Zones"; }
        }
    }

    public class User : ODataObject
    {
        public string Username { get; set; }
        public string Email { get; set; }

        protected override string EntitySet
        {
            get { return "Users"; }
        }
    }

    public class Favorite : ODataObject
    {
        public Item Item { get; set; }
    }

    public enum LockType
    {
        SharedLock,
        ExclusiveLock
    }

    public class CloudFileMetaInfo
    {
        public string Checksum { get; set; }
        public long? Size { get; set; }
    }

    public class FileLock : ODataObject
    {
        /// <summary>
        /// Not nullable, so a lock whose type was never set reads as SharedLock.
        /// </summary>
        public LockType LockType { get; set; }
        public string LockId { get; set; }
        public string FileId { get; set; }
        public User Owner { get; set; }
        public DateTime? ExpirationDate { get; set; }
        public int? ExpirationTimeInMinutes { get; set; }
        public CloudFileMetaInfo CloudFileInfo { get; set; }
    }

    public enum VRootType
    {
        All,
        Root,
        Connector
    }

    public class DownloadSpecification : ODataObject
    {
        public Uri DownloadUrl { get; set; }
    }

    public enum UploadMethod
    {
        Standard,
        Streamed,
        Threaded
    }

    public class UploadSpecification : ODataObject
    {
        public ODataContext Context { get; set; }
        /// <summary>
        /// Method defaults to Standard, and a new specification has IsResume false with both resume
        /// numbers at 0.
        /// </summary>
        public UploadMethod Method { get; set; }
        public Uri PrepareUri { get; set; }
        public Uri ChunkUri { get; set; }
        public Uri FinishUri { get; set; }
        public bool IsResume { get; set; }
        public long ResumeIndex { get; set; }
        public long ResumeOffset { get; set; }
        public string ResumeFileHash { get; set; }
    }

    public class Share : ODataObject
    {
    }

    public class ShareSendParams
    {
    }
}
