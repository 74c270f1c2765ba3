using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace Intel.DAL.MasterFrame.Utils
{
    /// <summary>
    /// Base of the cross-process signals. The signal's state is its marker files in the public
    /// folder, one for each process that raised it, named after the signal and the process id.
    /// </summary>
    public class DALSignalBase : IDisposable
    {
        protected readonly object _syncLock = new object();
        private bool _closed = false;

        public DALSignalBase(bool owner, string signalName)
        {
            Owner = owner;
            SignalName = signalName;
        }

        public string SignalName { get; private set; }

        public bool Owner { get; private set; }

        /// <summary>
        /// The folder that holds the marker files.
        /// </summary>
        protected string SignalFilePath
        {
            get { return DALPathUtils.GetPublicFolderPath(); }
        }

        protected string SignalFileNameForCurrentProcess
        {
            get { return string.Format("{0}.{1}.signal", SignalName, Process.GetCurrentProcess().Id); }
        }

        /// <summary>
        /// Full paths of every marker of this signal, whatever process left it.
        /// </summary>
        protected string[] GetExistingSignalFileNames()
        {
            return Directory.GetFiles(SignalFilePath, SignalName + ".*.signal").Where(file => _GetProcessId(file) >= 0).ToArray();
        }

        protected bool SignalFileExists()
        {
            return GetExistingSignalFileNames().Length > 0;
        }

        /// <summary>
        /// Returns true when this call created the marker, false when it was there already.
        /// </summary>
        protected bool CreateSignalFileForCurrentProcess()
        {
            try
            {
                using (new FileStream(Path.Combine(SignalFilePath, SignalFileNameForCurrentProcess), FileMode.CreateNew)) { }
                return true;
            }
            catch (IOException)
            {
                return false;
            }
        }

        protected void DeleteSignalFileForCurrentProcess()
        {
            File.Delete(Path.Combine(SignalFilePath, SignalFileNameForCurrentProcess));
        }

        protected void DeleteSignalFilesForAnyProcess()
        {
            foreach (string file in GetExistingSignalFileNames())
            {
                File.Delete(file);
            }
        }

        /// <summary>
        /// Deletes the markers left by processes that no longer run on this machine.
        /// </summary>
        protected void PruneOrphanedSignalFiles()
        {
            foreach (string file in GetExistingSignalFileNames())
            {
                try
                {
                    Process.GetProcessById(_GetProcessId(file)).Dispose();
                }
                catch (ArgumentException)
                {
                    File.Delete(file);
                }
            }
        }

        // The process id in a marker's name, or -1 when the part between the signal name and the
        // extension is not a number (another signal whose name starts with this one's).
        private int _GetProcessId(string file)
        {
            int processId;
            return int.TryParse(Path.GetFileNameWithoutExtension(file).Substring(SignalName.Length + 1), out processId) ? processId : -1;
        }

        /// <summary>
        /// Derived signals release what they own here.
        /// </summary>
        public virtual void Close()
        {
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!_closed)
            {
                _closed = true;
                Close();
            }
        }
    }
}
