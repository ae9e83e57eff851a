using System.Collections.Concurrent;
using System.IO;
using System.Security.Cryptography;
using SharePointConnector.Uploaders;

namespace MeldaRix.Libraries.StorageCenter
{
    /// <summary>
    /// The file that an upload's chunks are written into (TempDir + NewFileName), with the MD5 of
    /// its contents kept running while the chunks arrive in order.
    /// </summary>
    public class UploadFileWrapper
    {
        private class RunningHash
        {
            public readonly IncrementalHash Md5 = IncrementalHash.CreateHash(HashAlgorithmName.MD5);
            public long Length;
            public bool InOrder = true;
        }

        private static readonly ConcurrentDictionary<string, RunningHash> RunningHashes = new ConcurrentDictionary<string, RunningHash>();

        private readonly ResumableUploadBase _job;

        public UploadFileWrapper(ResumableUploadBase job)
        {
            _job = job;
        }

        private string FilePath
        {
            get { return _job.TempDir + _job.NewFileName; }
        }

        /// <summary>
        /// Adds the chunk to the running hash when it follows the bytes hashed so far (an offset
        /// below 0 means "at the end"); a chunk out of order leaves the final hash to be read from
        /// the file.
        /// </summary>
        public void UpdateRunningHash(byte[] data, long offset, int index, int threads = 1)
        {
            var running = RunningHashes.GetOrAdd(_job.UploadId, id => new RunningHash());
            lock (running)
            {
                if (offset >= 0 && offset != running.Length)
                {
                    running.InOrder = false;
                }
                running.Md5.AppendData(data);
                running.Length += data.Length;
            }
        }

        /// <summary>Writes the chunk at the offset, or at the end of the file when the offset is below 0.</summary>
        public void WriteBytes(byte[] data, long offset, int index)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            using (var file = new FileStream(FilePath, FileMode.OpenOrCreate, FileAccess.Write, FileShare.ReadWrite))
            {
                file.Seek(offset < 0 ? file.Length : offset, SeekOrigin.Begin);
                file.Write(data, 0, data.Length);
            }
        }

        /// <summary>The lower-case hex MD5 of the whole file.</summary>
        public string ComputeFinalHash()
        {
            RunningHash running;
            if (RunningHashes.TryRemove(_job.UploadId, out running) && running.InOrder && File.Exists(FilePath) && running.Length == new FileInfo(FilePath).Length)
            {
                return global::StorageCenter.EncryptionLibrary.Utils.BytesToHex(running.Md5.GetHashAndReset());
            }
            using (var md5 = MD5.Create())
            {
                if (!File.Exists(FilePath))
                {
                    return global::StorageCenter.EncryptionLibrary.Utils.BytesToHex(md5.ComputeHash(new byte[0]));
                }
                using (var file = File.OpenRead(FilePath))
                {
                    return global::StorageCenter.EncryptionLibrary.Utils.BytesToHex(md5.ComputeHash(file));
                }
            }
        }
    }
}
