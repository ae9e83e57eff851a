namespace MeldaRix.Libraries.RemoteStorage
{
    /// <summary>A file that an upload has stored: its name, size, MD5 and the id of the stored item.</summary>
    public class ItemUpload
    {
        public ItemUpload(string filename, long filesize, string local, string hash, string id, string path)
        {
            Filename = filename;
            Size = filesize;
            Hash = hash;
            FileID = id;
        }

        public ItemUpload(string filename, long filesize, string local, string hash, string mFileId)
            : this(filename, filesize, local, hash, mFileId, string.Empty)
        {
        }

        public string Filename { get; private set; }
        public long Size { get; private set; }
        public string Hash { get; private set; }
        public string FileID { get; private set; }
    }
}
