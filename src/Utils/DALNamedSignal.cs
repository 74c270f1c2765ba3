using System;
using System.IO;
using System.Threading;
using log4net;

namespace Intel.DAL.MasterFrame.Utils
{
    /// <summary>
    /// Cross-process signal whose raised state is the presence of any marker file for SignalName.
    /// </summary>
    public class DALNamedSignal : DALSignalBase, IDisposable
    {
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="bOwner">Sets the value indicating whether this instance should own the named system event
        /// (i.e. the underlying signal file).</param>
        /// <param name="strSignalName">Name of the (operating system-dependent) signal file.</param>
        public DALNamedSignal(bool bOwner, string strSignalName , out bool bCreatedNew) 
            :   base(bOwner, strSignalName)
        {
            _logger.DebugFormat("DALNamedSignal(bOwner={0}, strSignalName='{1}') in", bOwner, strSignalName);

            Initialize(out bCreatedNew);

            _logger.DebugFormat("DALNamedSignal() out, signal = '{0}', bCreatedNew = {1}", this.SignalName, bCreatedNew); 
        }

        private static readonly ILog _logger = LogManager.GetLogger(typeof (DALNamedSignal));

        #region Initialization

        // Performs initialization
        private void Initialize(out bool bCreatedNew)
        {
            bCreatedNew = false;

            // Pruning runs before the owner creates its marker, so the files it removes are never
            // counted as rivals below.
            PruneOrphanedSignalFiles();

            if (Owner)
            {
                // Non-owners never create a marker, so bCreatedNew stays false for them.
                bCreatedNew = CreateSignalFileChecked();
            }

        }

        // Creates the signal file in a thread-safe way
        // (attempting to handle the case in which several instances of this class are trying to create the
        // same signal file - which happens in cluster scenario)
        private bool CreateSignalFileChecked()
        {
            _logger.DebugFormat("CreateSignalFileChecked() in (signal: {0})", this.SignalName);
            
            bool bFileCreated = false;

            Random rndGenerator;
            int nSleepDuration;
            // The seed keeps only the low 16 bits of the clock ticks, and Next(2, 100) yields
            // 2..99, so the pause is 20 to 990 ms in steps of 10. This makes racing creators wake
            // at different times.
            rndGenerator = new Random (((int) DateTime.Now.Ticks) & 0x0000FFFF);
            nSleepDuration = rndGenerator.Next(2, 100);
            nSleepDuration *= 10;

            // _syncLock only orders callers inside this process. Other processes are kept apart
            // only by the marker files and the random pause.
            lock (_syncLock)
            {
                // If any marker already exists, nothing is created and the result is false.
                if (!SignalFileExists())
                {
                    bFileCreated = CreateSignalFileForCurrentProcess();
                    if (bFileCreated)
                    {
                        // Let the newly-created signal file get under the collective eyeballs
                        Thread.Sleep(nSleepDuration);

                        // Check all other signal file exist
                        string[] astrExistingSignals;
                        astrExistingSignals = GetExistingSignalFileNames();

                        // If there are more than the one (this process'), race conditions is probable; clean up and
                        // announce that the file already exists
                        if (astrExistingSignals.Length > 1)
                        {


                            DateTime dtNewFile, dtOtherFile;
                            string strCurrentFile = Path.Combine(SignalFilePath, SignalFileNameForCurrentProcess);
                            dtNewFile = File.GetCreationTime(strCurrentFile);

                            foreach (string strFile in astrExistingSignals)
                            {
                                if (strFile != strCurrentFile)
                                {
                                    dtOtherFile = File.GetCreationTime(strFile);
                                    // The earliest marker wins. A file newer than any rival
                                    // deletes itself and reports false. With equal creation times,
                                    // no file is deleted and both remain.
                                    if (dtNewFile > dtOtherFile)
                                    {
                                        DeleteSignalFileForCurrentProcess();
                                        bFileCreated = false;
                                        break;
                                    }
                                }
                            }
                        }

                    }
                }
            }

            _logger.DebugFormat("CreateSignalFileChecked() out, file created: {0}", bFileCreated);
            return bFileCreated;
        }
        #endregion

        #region Members

        /// <summary>
        /// Blocks.
        /// </summary>
        /// <returns>true if the signal is received by the end of the wait period, false otherwise</returns>
        public bool WaitOne()
        {
            return WaitOne(Timeout.Infinite);
        }
        /// <summary>
        /// Blocks the calling thread until this instance receives a signal, using a 32-bit signed 
        /// integer to measure the time interval.
        /// </summary>
        /// <param name="millisecondsTimeout">The number of milliseconds to wait, or System.Threading.Timeout.Infinite
        /// (-1) to wait indefinitely.</param>
        /// <returns>true if the signal is received within the specified amount of time; otherwise, false</returns>
        public bool WaitOne(int millisecondsTimeout)
        {
            _logger.DebugFormat("WaitOne(millisecondsTimeout={0}) in (signal: {1})", millisecondsTimeout, this.SignalName);

            int nTotalElapsedTime = 0;
            DateTime dtStart = DateTime.Now;
            bool bSignalReceived = false;


            // Polls every 200 ms, holding _syncLock only for each check, so Set, Reset and Close
            // on this instance can run while it waits. A timeout of 0 still checks once. Any
            // negative value other than -1 returns false without checking.
            while ((millisecondsTimeout == -1) || (nTotalElapsedTime <= millisecondsTimeout))
            {
                lock (_syncLock)
                {
                    if (SignalFileExists())
                    {
                        bSignalReceived = true;
                        break;
                    }
                }

                Thread.Sleep(200);
                nTotalElapsedTime = (int)(DateTime.Now - dtStart).TotalMilliseconds;
            }

            _logger.DebugFormat("WaitOne() out, signal received: {0}", bSignalReceived);
            return bSignalReceived;
        }

        /// <summary>
        /// Sends a signal
        /// </summary>
        public void Set()
        {
            _logger.DebugFormat("Set() in (signal: {0})", this.SignalName);
            lock (_syncLock)
            {
                if (!SignalFileExists())
                {
                    // The result is ignored. If this process loses the race, the winner's marker
                    // still keeps the signal raised.
                    CreateSignalFileChecked();
                }
            }

            _logger.Debug("Set() out");
        }

        /// <summary>
        /// Resets the signal (global, not excluding other processes).
        /// </summary>
        public void Reset()
        {
            _logger.DebugFormat("Reset() in (signal: {0})", this.SignalName);
            lock (_syncLock)
            {
                // Removes every process's marker, including an owner's, so all waiters see the
                // signal as cleared.
                DeleteSignalFilesForAnyProcess();
            }

            _logger.Debug("Reset() out");
        }

        #endregion

        #region Cleanup
        /// <summary>
        /// Releases the resources used by this instance.
        /// </summary>
        public override void Close()
        {
            _logger.DebugFormat("Close() in (signal: {0})", this.SignalName);
            lock (_syncLock)
            {
                // Only this process's own marker is removed. Markers of other owners stay.
                if (Owner)
                {
                    DeleteSignalFileForCurrentProcess();
                }
            }
            _logger.Debug("Close() out");
        }
        /// <summary>
        /// Finalizer
        /// </summary>
        ~DALNamedSignal()
        {
            Dispose(false);
        }
        #endregion
    }
}
