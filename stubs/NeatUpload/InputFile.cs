// Stand-in for Brettle.Web.NeatUpload (the NeatUpload upload controls), which no package
// registry serves: the file input control with the members that the SharePoint connector's pages call, reading the
// file that the request posted under the control's name.
using System;
using System.IO;
using System.Security.Cryptography;
using System.Web;
using System.Web.UI.WebControls;

namespace Brettle.Web.NeatUpload
{
    public enum MoveToOptions
    {
        Overwrite = 1
    }

    public class InputFile : WebControl
    {
        private FileInfo _tmpFile;
        private bool _moved;

        private HttpPostedFile PostedFile
        {
            get { return Context == null ? null : Context.Request.Files[UniqueID]; }
        }

        /// <summary>True when the request posted a file under this control's name, even an empty one.</summary>
        public bool HasFile
        {
            get { return PostedFile != null && !string.IsNullOrEmpty(PostedFile.FileName); }
        }

        public long ContentLength
        {
            get { return HasFile ? PostedFile.ContentLength : 0; }
        }

        public string FileName
        {
            get { return HasFile ? Path.GetFileName(PostedFile.FileName) : null; }
        }

        /// <summary>The posted file, saved to a temporary file on first use.</summary>
        public FileInfo TmpFile
        {
            get
            {
                if (_tmpFile == null && HasFile)
                {
                    var path = Path.Combine(Path.GetTempPath(), "neatupload-" + Guid.NewGuid().ToString("n"));
                    PostedFile.SaveAs(path);
                    _tmpFile = new FileInfo(path);
                }
                return _tmpFile;
            }
        }

        /// <summary>MD5 of the posted file, as lower-case hex.</summary>
        public string FinalHash
        {
            get
            {
                if (!HasFile)
                    return null;
                using (var md5 = MD5.Create())
                using (var stream = File.OpenRead(TmpFile.FullName))
                    return BitConverter.ToString(md5.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
            }
        }

        /// <summary>The temporary file, unless it was moved, goes with the request.</summary>
        protected override void OnUnload(EventArgs e)
        {
            if (_tmpFile != null && !_moved)
                File.Delete(_tmpFile.FullName);
            base.OnUnload(e);
        }

        public void MoveTo(string path, MoveToOptions options)
        {
            if (File.Exists(path))
            {
                if ((options & MoveToOptions.Overwrite) == 0)
                    throw new IOException("File already exists: " + path);
                File.Delete(path);
            }
            File.Move(TmpFile.FullName, path);
            _tmpFile = new FileInfo(path);
            _moved = true;
        }
    }
}
