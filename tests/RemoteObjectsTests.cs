/*
 * Checks the process-wide remote objects monitor through a second AppDomain that hands out proxies
 * of an object with a two-second lease. The main test registers the tracking handler and then
 * watches the monitor's count and dump. Proxies are counted, kept alive through the monitor's
 * sponsorship past two lease times, and removed once the garbage collector reclaims them. Helpers
 * are kept out of line so that no proxy reference lingers in the test's frame, and a polling
 * helper forces collections while it waits. The remaining tests check per-URI lease counting, the
 * monitor period derived from the lease time, and that a local object is not registered.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Lifetime;
using System.Runtime.Remoting.Services;
using System.Threading;
using log4net;
using Xunit;

namespace Intel.DAL.MasterFrame.Tests
{
    // A remote object with a lease of two seconds, made in another AppDomain.
    public class ShortLeaseObject : MarshalByRefObject
    {
        public static void ShortenLeasePolling()
        {
            // Runs inside the server domain through DoCallBack, so the lease manager there checks
            // leases every 200 ms and an expired two-second lease is noticed soon after it runs
            // out.
            LifetimeServices.LeaseManagerPollTime = TimeSpan.FromMilliseconds(200);
        }

        public int Ping() { return 1; }

        public override object InitializeLifetimeService()
        {
            ILease lease = (ILease)base.InitializeLifetimeService();
            // Must match the test class's LeaseTime, so that sleeping twice that long would expire
            // any proxy that nothing sponsors.
            lease.InitialLeaseTime = TimeSpan.FromSeconds(2);
            lease.RenewOnCallTime = TimeSpan.FromMilliseconds(100);
            return lease;
        }
    }

    // One class, so that these tests of the process-wide monitor never run in parallel.
    public class RemoteObjectsMonitorTests
    {
        /// <summary>
        /// Passed to SetParameters, so it must stay equal to ShortLeaseObject's InitialLeaseTime.
        /// </summary>
        static readonly TimeSpan LeaseTime = TimeSpan.FromSeconds(2);

        [MethodImpl(MethodImplOptions.NoInlining)]
        static ShortLeaseObject[] _CreateProxies(AppDomain server)
        {
            var proxies = new ShortLeaseObject[3];
            for (int i = 0; i < proxies.Length; i++)
                proxies[i] = (ShortLeaseObject)server.CreateInstanceAndUnwrap(typeof(ShortLeaseObject).Assembly.FullName, typeof(ShortLeaseObject).FullName);
            return proxies;
        }

        // No reference to the dropped proxy stays behind in the caller's frame.
        [MethodImpl(MethodImplOptions.NoInlining)]
        static void _PingAllThenDrop(ShortLeaseObject[] proxies, int index)
        {
            foreach (var proxy in proxies)
                Assert.Equal(1, proxy.Ping());
            // After this, the array is the only path to the other two proxies, and the cleared one
            // can be collected. That collection is what the drop assertion waits for.
            proxies[index] = null;
        }

        static bool _WaitFor(Func<bool> condition, TimeSpan timeout)
        {
            // Each round forces a full collection and runs finalizers, so dropped proxies are
            // reclaimed within the timeout. The final re-check lets a condition that turns true at
            // the deadline still pass.
            DateTime end = DateTime.Now + timeout;
            while (!condition() && DateTime.Now < end)
            {
                GC.Collect();
                GC.WaitForPendingFinalizers();
                Thread.Sleep(100);
            }
            return condition();
        }

        [Fact]
        public void ProxiesAreTrackedSponsoredAndDroppedOnceCollected()
        {
            // A lease of 2 s gives a monitor period of 2 / 5 = 400 ms, as the period test's rule
            // shows.
            RemoteObjectsMonitor.SetParameters(1, LeaseTime, LogManager.GetLogger(typeof(RemoteObjectsMonitorTests)));
            TrackingServices.RegisterTrackingHandler(TrackingHandler.CreateTrackingHandler());
            AppDomain server = AppDomain.CreateDomain("server", null, AppDomain.CurrentDomain.SetupInformation);
            try
            {
                server.DoCallBack(ShortLeaseObject.ShortenLeasePolling);
                ShortLeaseObject[] proxies = _CreateProxies(server);
                // The check is at least three, not exactly three, because the count may include
                // extra proxies at first. Exactly three is awaited next.
                Assert.True(RemoteObjectsMonitor.ObjectCount >= 3);

                // Proxies unmarshaled while the domain was made leave the list within a period.
                string leaseUri = RemotingServices.GetObjectUri((MarshalByRefObject)RemotingServices.GetLifetimeService(proxies[2]));
                // Waits at most one lease time for the count to settle at three and for the dump
                // to show the third proxy's lease URI.
                Assert.True(_WaitFor(() => RemoteObjectsMonitor.ObjectCount == 3
                    && RemoteObjectsMonitor.DumpAllRemoteObject().Contains("ILeaseURI," + leaseUri), LeaseTime), "sponsored");

                // Two lease times pass, so the pings that follow succeed only if the leases were
                // renewed on the proxies' behalf.
                Thread.Sleep(LeaseTime + LeaseTime);
                _PingAllThenDrop(proxies, 1);
                // The count should fall from 3 to 2 once the cleared proxy is collected.
                Assert.True(_WaitFor(() => RemoteObjectsMonitor.ObjectCount == 2, TimeSpan.FromSeconds(5)), "dropped " + RemoteObjectsMonitor.ObjectCount);
                // Keeps the array, and the two proxies still in it, reachable until after the
                // assertion, so only the cleared one can be dropped.
                GC.KeepAlive(proxies);
            }
            finally
            {
                // Runs in finally, so a failed assertion still removes the handler and unloads the
                // server domain.
                TrackingServices.UnregisterTrackingHandler(TrackingHandler.CreateTrackingHandler());
                AppDomain.Unload(server);
            }
        }

        [Fact]
        public void LeaseCountsStartAgainOnceAllHoldersAreGone()
        {
            // A fresh URI keeps these counts apart from leases registered elsewhere in the
            // process.
            string uri = "/lease/" + Guid.NewGuid();
            // Unregistering an unknown URI returns 0 and does not go negative. The last step shows
            // that after the count falls to 0, counting restarts at 1.
            Assert.Equal(0, RemoteObjectInfoStorage.UnregisterLease(uri));
            Assert.Equal(1, RemoteObjectInfoStorage.RegisterLease(uri));
            Assert.Equal(2, RemoteObjectInfoStorage.RegisterLease(uri));
            Assert.Equal(1, RemoteObjectInfoStorage.UnregisterLease(uri));
            Assert.Equal(0, RemoteObjectInfoStorage.UnregisterLease(uri));
            Assert.Equal(1, RemoteObjectInfoStorage.RegisterLease(uri));
        }

        [Fact]
        public void MonitorPeriodIsAFifthOfTheLeaseCappedAt29Seconds()
        {
            ILog logger = RemoteObjectsMonitor.Logger;
            TimeSpan leaseTime = RemoteObjectsMonitor.LeaseInitialTime;
            try
            {
                RemoteObjectsMonitor.SetParameters(1, TimeSpan.FromSeconds(10), logger);
                // The period is a fifth of the lease: 10 s / 5 = 2 s.
                Assert.Equal(TimeSpan.FromSeconds(2), RemoteObjectsMonitor.MonitorPeriod);
                RemoteObjectsMonitor.SetParameters(1, TimeSpan.FromMinutes(10), logger);
                // 10 min / 5 = 120 s, which is capped at 29 s.
                Assert.Equal(TimeSpan.FromSeconds(29), RemoteObjectsMonitor.MonitorPeriod);
                RemoteObjectsMonitor.SetParameters(1, TimeSpan.Zero, logger);
                // A zero lease also gives 29 s, not a zero period.
                Assert.Equal(TimeSpan.FromSeconds(29), RemoteObjectsMonitor.MonitorPeriod);
            }
            finally
            {
                // The monitor is process-wide, so its earlier lease time and logger are put back.
                RemoteObjectsMonitor.SetParameters(1, leaseTime, logger);
            }
        }

        [Fact]
        public void RegisterIgnoresAnObjectThatIsNotAProxy()
        {
            var local = new ShortLeaseObject();
            // Marshaling a local object gives it a URI, but Register receives the real object, not
            // a proxy, so its URI must not appear in the dump.
            ObjRef objRef = RemotingServices.Marshal(local);
            RemoteObjectsMonitor.Register(local, objRef);
            Assert.DoesNotContain(objRef.URI, RemoteObjectsMonitor.DumpAllRemoteObject());
        }
    }
}
