// Stand-in for Microsoft.SharePoint.Client (the SharePoint client object model), which no package
// registry serves, and for the SharePoint site behind it: the site is a local folder named by a
// file: URL, each document library a folder in it, and a server-relative URL is the path of the
// item on this machine. Only the members that the connector's SharePoint code calls. As in the
// client object model, loads and adds are queued and run by ExecuteQuery.
using System;
using System.Collections.Generic;
using System.IO;

namespace Microsoft.SharePoint.Client
{
    public class ServerException : Exception
    {
        public ServerException(string message) : base(message) { }
    }

    public class ClientContext : IDisposable
    {
        private readonly List<Action> _pending = new List<Action>();
        internal readonly string Root;

        public ClientContext(string webFullUrl)
        {
            var uri = new Uri(webFullUrl);
            if (!uri.IsFile)
                throw new ArgumentException("The SharePoint stand-in serves file: site URLs only.", nameof(webFullUrl));
            Root = Path.GetFullPath(uri.LocalPath).TrimEnd('/', '\\');
            Web = new Web(this, Root);
        }

        public Web Web { get; private set; }

        public void Load<T>(T clientObject) where T : ClientObject
        {
            _pending.Add(clientObject.Refresh);
        }

        public void ExecuteQuery()
        {
            var pending = _pending.ToArray();
            _pending.Clear();
            foreach (var action in pending)
                action();
        }

        internal void Enqueue(Action action)
        {
            _pending.Add(action);
        }

        /// <summary>The local path of a server-relative URL; URLs outside the site are refused.</summary>
        internal string MapPath(string serverRelativeUrl)
        {
            var path = Path.GetFullPath(serverRelativeUrl).TrimEnd('/', '\\');
            if (path != Root && !path.StartsWith(Root + Path.DirectorySeparatorChar))
                throw new ServerException("The URL is outside the site: " + serverRelativeUrl);
            return path;
        }

        public void Dispose() { }
    }

    public abstract class ClientObject
    {
        protected ClientObject(ClientContext context, string serverRelativeUrl)
        {
            Context = context;
            // The path is checked in the constructor, so a URL outside the site throws
            // ServerException already at GetFileByServerRelativeUrl or
            // GetFolderByServerRelativeUrl, whereas the SharePoint client object model only
            // reports such server errors when ExecuteQuery runs.
            ServerRelativeUrl = context.MapPath(serverRelativeUrl);
        }

        public ClientContext Context { get; private set; }
        public string ServerRelativeUrl { get; private set; }
        public string Name { get { return Path.GetFileName(ServerRelativeUrl); } }
        public DateTime TimeCreated { get; protected set; }

        internal abstract void Refresh();
    }

    public class Web : ClientObject
    {
        internal Web(ClientContext context, string root) : base(context, root) { }

        public File GetFileByServerRelativeUrl(string serverRelativeUrl)
        {
            return new File(Context, serverRelativeUrl);
        }

        public Folder GetFolderByServerRelativeUrl(string serverRelativeUrl)
        {
            return new Folder(Context, serverRelativeUrl);
        }

        internal override void Refresh() { }
    }

    public class Folder : ClientObject
    {
        internal Folder(ClientContext context, string serverRelativeUrl) : base(context, serverRelativeUrl)
        {
            Files = new FileCollection(this);
        }

        public FileCollection Files { get; private set; }

        internal override void Refresh()
        {
            var info = new DirectoryInfo(ServerRelativeUrl);
            if (!info.Exists)
                throw new ServerException("File Not Found.");
            TimeCreated = info.CreationTimeUtc;
        }
    }

    public class File : ClientObject
    {
        internal File(ClientContext context, string serverRelativeUrl) : base(context, serverRelativeUrl) { }

        public long Length { get; private set; }

        internal override void Refresh()
        {
            var info = new FileInfo(ServerRelativeUrl);
            if (!info.Exists)
                throw new ServerException("File Not Found.");
            Length = info.Length;
            TimeCreated = info.CreationTimeUtc;
        }
    }

    public class FileCreationInformation
    {
        /// <summary>The new file's name, or its server-relative URL.</summary>
        public string Url { get; set; }
        public Stream ContentStream { get; set; }
        public bool Overwrite { get; set; }
    }

    public class FileCollection
    {
        private readonly Folder _folder;

        internal FileCollection(Folder folder)
        {
            _folder = folder;
        }

        public File Add(FileCreationInformation parameters)
        {
            var file = new File(_folder.Context, Path.Combine(_folder.ServerRelativeUrl, parameters.Url));
            _folder.Context.Enqueue(() =>
            {
                _folder.Refresh();
                if (System.IO.File.Exists(file.ServerRelativeUrl) && !parameters.Overwrite)
                    throw new ServerException("A file with the name " + file.ServerRelativeUrl + " already exists.");
                using (var target = new FileStream(file.ServerRelativeUrl, FileMode.Create, FileAccess.Write))
                    parameters.ContentStream.CopyTo(target);
                file.Refresh();
            });
            return file;
        }
    }
}
