/*
 * Tests the utility classes against real files and named system objects. SharedInfo writes
 * registration values and reads them back through a subclass that redirects both its folders to a
 * per-run temp folder. Its lock is counted, and it recovers when a lock was abandoned. The public
 * and shared folder paths are checked, and MfConfigurationManager is shown reading the .config
 * beside the registered executable. DALNamedSignal is tested for raising, resetting and closing
 * across instances, and for pruning a marker whose process id matches no running process.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Intel.DAL.MasterFrame.Utils;
using Xunit;

namespace Intel.DAL.MasterFrame.Tests
{
    public class SharedInfoTests
    {
        // Keeps the registration files of these tests out of the shared folder.
        class TempSharedInfo : SharedInfo
        {
            /// <summary>
            /// It is static, so every TempSharedInfo in this run, across both tests, uses the same
            /// folder.
            /// </summary>
            internal static readonly string Folder = Path.Combine(Path.GetTempPath(), "MasterFrameTests." + Guid.NewGuid());

            protected override string SharedInfoFolder { get { return Folder; } }

            /// <summary>
            /// Both overrides point at the temp folder, which is why the two registration files are
            /// checked there after Remove.
            /// </summary>
            protected override string TempInfoFolder { get { return Folder; } }
        }

        [Fact]
        public void RegistrationIsWrittenReadBackAndCleaned()
        {
            using (var sharedInfo = new TempSharedInfo())
            {
                // Before anything is written, reading the executable throws rather than returning
                // an empty value.
                Assert.Throws<RegistrationException>(() => sharedInfo.MasterFrameExecutable);

                sharedInfo.MasterFrameExecutable = "/opt/host/MasterFrame.HostApplication.exe";
                sharedInfo.MasterFrameClientConnectionString = "ipc://local";
                sharedInfo.MasterFrameRemoteClientConnectionStringLine = "tcp://remote";
            }
            // A new instance must read the values back from the files, not from the first
            // instance.
            using (var sharedInfo = new TempSharedInfo())
            {
                Assert.Equal("/opt/host/MasterFrame.HostApplication.exe", sharedInfo.MasterFrameExecutable);
                Assert.Equal("ipc://local", sharedInfo.MasterFrameClientConnectionString);
                Assert.Equal("tcp://remote", sharedInfo.MasterFrameRemoteClientConnectionStringLine);

                sharedInfo.Clean();
                // After Clean, the executable read throws while the connection string reads as
                // empty, so the two properties treat a missing value differently.
                Assert.Throws<RegistrationException>(() => sharedInfo.MasterFrameExecutable);
                Assert.Equal(string.Empty, sharedInfo.MasterFrameClientConnectionString);

                Assert.True(sharedInfo.Remove());
                Assert.False(File.Exists(Path.Combine(TempSharedInfo.Folder, "sharedinfo.txt")));
                Assert.False(File.Exists(Path.Combine(TempSharedInfo.Folder, "daltempinfo.txt")));

                // A process that died holding the property lock: the next reader reports it and
                // must not keep the lock, or every other writer waits for ever.
                Thread dead = new Thread(() => new Mutex(false, "MasterFrameSharedPropertyLock").WaitOne());
                // Join makes sure the thread has ended while still holding the mutex, so the lock
                // is abandoned before the next read.
                dead.Start();
                dead.Join();
                Assert.Throws<RegistrationException>(() => sharedInfo.MasterFrameExecutable);
                // Clean has to get the lock. If the earlier read had kept it, this call would
                // block and the 5 s wait would fail.
                Assert.True(Task.Run(() => sharedInfo.Clean()).Wait(5000));
            }
        }

        [Fact]
        public void LockIsCountedAndUnlockNeedsLock()
        {
            using (var sharedInfo = new TempSharedInfo())
            {
                // Assert.Throws requires this exact type, so Unlock without a Lock throws
                // ApplicationException itself, not a subclass such as RegistrationException.
                Assert.Throws<ApplicationException>(() => sharedInfo.Unlock());
                Assert.True(sharedInfo.Lock());
                // A second Lock by the same instance succeeds within 100 ms. The lock is counted,
                // so it takes two Unlocks to release.
                Assert.True(sharedInfo.Lock(100));
                Assert.True(sharedInfo.IsLocked);
                sharedInfo.Unlock();
                Assert.True(sharedInfo.IsLocked);
                sharedInfo.Unlock();
                Assert.False(sharedInfo.IsLocked);
            }
        }
    }

    public class DALPathUtilsTests
    {
        [Fact]
        public void FoldersEndInMasterFrameAndExist()
        {
            foreach (string folder in new[] { DALPathUtils.GetPublicFolderPath(), DALPathUtils.GetSharedInfoFolderPath() })
            {
                // The assertions check that both folders exist after the calls return.
                Assert.EndsWith(Path.Combine("Intel", "DAL", "MasterFrame"), folder);
                Assert.True(Directory.Exists(folder));
            }
        }
    }

    public class MfConfigurationManagerTests
    {
        [Fact]
        public void LoadsTheConfigBesideTheRegisteredExecutable()
        {
            // A unique host folder whose config declares a modules section of the
            // ModulesConfigurationSection type and a LeaseTime setting of 42.
            string hostFolder = Path.Combine(Path.GetTempPath(), "MasterFrameHost." + Guid.NewGuid());
            Directory.CreateDirectory(hostFolder);
            File.WriteAllText(Path.Combine(hostFolder, "MasterFrame.HostApplication.exe.config"),
                "<?xml version=\"1.0\"?><configuration><configSections>" +
                "<section name=\"modules\" type=\"Intel.Composite.Modularity.ModulesConfigurationSection, Intel.Composite\" />" +
                "</configSections><appSettings><add key=\"LeaseTime\" value=\"42\" /></appSettings><modules /></configuration>");
            // The host registers itself before the class is first touched, which loads it once.
            using (var sharedInfo = new SharedInfo(true))
            {
                sharedInfo.MasterFrameExecutable = Path.Combine(hostFolder, "MasterFrame.HostApplication.exe");
            }

            // The registered location is the executable's folder, not the executable's full path.
            Assert.Equal(hostFolder, MfConfigurationManager.MasterFrameRegisteredLocation);
            Assert.Equal("42", MfConfigurationManager.AppSettings["LeaseTime"]);
            Assert.IsType<Intel.Composite.Modularity.ModulesConfigurationSection>(MfConfigurationManager.GetSection("modules"));
            // A section the config does not declare yields null instead of an exception.
            Assert.Null(MfConfigurationManager.GetSection("unknown"));
        }
    }

    public class DALNamedSignalTests
    {
        [Fact]
        public void OwnerRaisesSignalThatOthersSeeUntilResetOrClosed()
        {
            // A unique name, so no other signal's markers match this one's file pattern.
            string name = "MasterFrameTest" + Guid.NewGuid().ToString("N");
            bool createdNew;
            using (var owner = new DALNamedSignal(true, name, out createdNew))
            {
                Assert.True(createdNew);
                using (var second = new DALNamedSignal(true, name, out createdNew))
                {
                    // Markers are kept per process id, so a second owner in the same process finds
                    // the marker already there.
                    Assert.False(createdNew);
                }
            }
            using (var owner = new DALNamedSignal(true, name, out createdNew))
            using (var waiter = new DALNamedSignal(false, name, out createdNew))
            {
                Assert.False(createdNew);
                Assert.True(waiter.WaitOne(0));
                waiter.Reset();
                // Reset through the waiter lowers the signal for everyone, so a 300 ms wait times
                // out.
                Assert.False(waiter.WaitOne(300));
                waiter.Set();
                Assert.True(waiter.WaitOne(0));
                waiter.Reset();

                // Set on the instance that another thread is waiting on raises the signal.
                Task<bool> wait = Task.Run(() => waiter.WaitOne(3000));
                Thread.Sleep(300);
                waiter.Set();
                Assert.True(wait.Result);
                waiter.Reset();

                owner.Set();
                owner.Close();
                // Closing the owner lowers the signal even though it was just set.
                Assert.False(waiter.WaitOne(0));
            }
        }

        [Fact]
        public void MarkerOfAProcessThatNoLongerRunsIsPruned()
        {
            string name = "MasterFrameTest" + Guid.NewGuid().ToString("N");
            // Uses int.MaxValue as the process id, which the test expects no running process to
            // have, so the marker counts as orphaned.
            string orphan = Path.Combine(DALPathUtils.GetPublicFolderPath(), name + "." + int.MaxValue + ".signal");
            File.WriteAllText(orphan, string.Empty);
            bool createdNew;
            using (var signal = new DALNamedSignal(false, name, out createdNew))
            {
                // Opening the signal as a non-owner already removes the orphaned marker, and
                // without it the signal is not raised.
                Assert.False(File.Exists(orphan));
                Assert.False(signal.WaitOne(0));
            }
        }
    }
}
