using System;
using System.Data;
using System.IO;
using Agilent.TMDeveloper.ComponentModel.Services.Data;
using Agilent.TMDeveloper.ComponentModel.Services.Utility;

namespace Agilent.TMAdapters.Services.Data
{
    /// <summary>
    /// A <see cref="ResourceNameAdapter"/> keeping the resource name redirection table in a file,
    /// reloaded when that file changes.
    /// </summary>
    public abstract class ResourceNameFileAdapter : ResourceNameAdapter
    {
        #region Fields

        private string m_nameRedirectionFile;
        private FileSystemWatcher m_fileSystemWatcher;

        #endregion Fields

        #region Properties

        /// <summary>
        /// Gets or sets the resource name redirection file; empty means the default file.
        /// </summary>
        public virtual string NameRedirectionFile
        {
            get { return m_nameRedirectionFile; }
            // Every assignment raises OnRedirectionChanged, even when the value is the same.
            set { m_nameRedirectionFile = value; OnRedirectionChanged(); }
        }

        /// <summary>
        /// Gets the file name used under {TmDeveloperData}\ResourceName when no file is set.
        /// </summary>
        protected abstract string DefaultNameRedirectionDataFile { get; }

        #endregion Properties

        #region Methods

        /// <summary>
        /// Returns the decoded redirection file, the default one where none is set.
        /// </summary>
        protected string GetFilename()
        {
            // Null and empty both select the default file, {TmDeveloperData}\ResourceName\
            // followed by DefaultNameRedirectionDataFile.
            if (string.IsNullOrEmpty(NameRedirectionFile))
                return Path.Combine(Path.Combine(CommonDirectories.DecodeDirectoryName(
                    CommonDirectories.TmDeveloperDataToken), "ResourceName"), DefaultNameRedirectionDataFile);
            return CommonDirectories.DecodeDirectoryName(NameRedirectionFile);
        }

        /// <summary>
        /// Creates the directory of the given file if it does not exist.
        /// </summary>
        protected void CreateDirectory(string filePath)
        {
            // GetFullPath resolves a relative name against the process's current directory before
            // the folder is taken.
            string directory = Path.GetDirectoryName(Path.GetFullPath(filePath));
            if (!Directory.Exists(directory))
                Directory.CreateDirectory(directory);
        }

        /// <summary>
        /// Watches the redirection file; a change makes the table reload.
        /// </summary>
        protected void SubscribeFileChangeEvents()
        {
            // Any earlier watcher is dropped first, so at most one is alive and handlers never
            // fire twice for one change.
            UnsubscribeFileChangeEvents();
            string fileName = Path.GetFullPath(GetFilename());
            string directory = Path.GetDirectoryName(fileName);
            // With no folder there is nothing to watch. The file stays unwatched until this is
            // called again after the folder exists.
            if (!Directory.Exists(directory)) return;

            // The filter is the bare file name, so only that file in that folder raises events.
            m_fileSystemWatcher = new FileSystemWatcher(directory, Path.GetFileName(fileName));
            m_fileSystemWatcher.Changed += HandleFileChanged;
            m_fileSystemWatcher.Created += HandleFileChanged;
            m_fileSystemWatcher.Deleted += HandleFileChanged;
            m_fileSystemWatcher.Renamed += HandleFileChanged;
            m_fileSystemWatcher.EnableRaisingEvents = true;
        }

        /// <summary>
        /// Stops watching the redirection file.
        /// </summary>
        protected void UnsubscribeFileChangeEvents()
        {
            if (m_fileSystemWatcher == null) return;
            m_fileSystemWatcher.EnableRaisingEvents = false;
            m_fileSystemWatcher.Dispose();
            m_fileSystemWatcher = null;
        }

        /// <summary>
        /// FileSystemWatcher raises events on a thread-pool thread. The reload therefore starts off
        /// the caller's thread, and one save can raise several events.
        /// </summary>
        private void HandleFileChanged(object source, FileSystemEventArgs e)
        {
            OnRedirectionChanged();
        }

        protected override void Dispose(bool disposing)
        {
            // The watcher is released only on explicit disposal, not on the finalizer path.
            if (disposing)
                UnsubscribeFileChangeEvents();
            base.Dispose(disposing);
        }

        #endregion Methods
    }
}
