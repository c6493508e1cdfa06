// Stand-in for the test executive's framework (not the maker's code): watches data folders for changed files.
using System;
using System.Collections.Generic;
using System.IO;

namespace Agilent.TMDeveloper.ComponentModel.Services.Utility
{
    /// <summary>A FileSystemWatcher per existing folder and filter, reporting created, changed, deleted and renamed files.</summary>
    public class DataFileSystemWatcher : IDisposable
    {
        private readonly List<FileSystemWatcher> watchers = new List<FileSystemWatcher>();

        /// <param name="directories">Folder names, which may hold {TmDeveloperData}.</param>
        public DataFileSystemWatcher(string[] directories, string[] filters, FileSystemEventHandler changed, RenamedEventHandler renamed)
        {
            foreach (string directory in directories)
            {
                string path = CommonDirectories.DecodeDirectoryName(directory);
                if (!Directory.Exists(path))
                    continue;

                foreach (string filter in filters)
                {
                    FileSystemWatcher watcher = new FileSystemWatcher(path, filter);
                    watcher.Created += changed;
                    watcher.Changed += changed;
                    watcher.Deleted += changed;
                    watcher.Renamed += renamed;
                    watcher.EnableRaisingEvents = true;
                    watchers.Add(watcher);
                }
            }
        }

        public void Dispose()
        {
            foreach (FileSystemWatcher watcher in watchers)
            {
                watcher.EnableRaisingEvents = false;
                watcher.Dispose();
            }

            watchers.Clear();
        }
    }
}
