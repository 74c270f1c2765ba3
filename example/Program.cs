using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.Remoting.Lifetime;
using System.Runtime.Remoting.Services;
using System.Threading;
using Intel.DAL.MasterFrame;
using Intel.DAL.MasterFrame.Utils;
using log4net;
using log4net.Config;
using log4net.Core;
using log4net.Repository.Hierarchy;

namespace Intel.DAL.MasterFrame.Example
{
    /// <summary>
    /// A remote object of the host, with the lease time that the host's configuration gives.
    /// </summary>
    public class HostService : MarshalByRefObject
    {
        const string ReadySignalName = "MasterFrameExampleHostReady";
        static DALNamedSignal _ready;

        // Runs in the host's AppDomain: polls leases often and tells clients that it is ready.
        public static void Start()
        {
            LifetimeServices.LeaseManagerPollTime = TimeSpan.FromMilliseconds(500);
            bool createdNew;
            _ready = new DALNamedSignal(true, ReadySignalName, out createdNew);
        }

        public static void Stop()
        {
            _ready.Close();
        }

        public static DALNamedSignal OpenReadySignal()
        {
            bool createdNew;
            return new DALNamedSignal(false, ReadySignalName, out createdNew);
        }

        public string Hello()
        {
            return "hello from " + AppDomain.CurrentDomain.FriendlyName;
        }

        public override object InitializeLifetimeService()
        {
            ILease lease = (ILease)base.InitializeLifetimeService();
            lease.InitialLeaseTime = Program.LeaseTime;
            lease.RenewOnCallTime = TimeSpan.FromMilliseconds(100);
            return lease;
        }
    }

    class Program
    {
        internal static TimeSpan LeaseTime
        {
            get { return TimeSpan.FromSeconds(int.Parse(MfConfigurationManager.AppSettings["RemoteObjectsLeaseTimeSeconds"])); }
        }

        static void Main()
        {
            BasicConfigurator.Configure();
            ((Hierarchy)LogManager.GetRepository()).Root.Level = Level.Warn;

            // 1. The host's part: register its executable and connection string.
            using (SharedInfo sharedInfo = new SharedInfo(true))
            {
                sharedInfo.MasterFrameExecutable = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MasterFrame.HostApplication.exe");
                sharedInfo.MasterFrameClientConnectionString = "ipc://MasterFrame/HostApplication";
            }

            // 2. The client's part: read the registration and the host's configuration.
            using (SharedInfo sharedInfo = new SharedInfo())
            {
                Console.WriteLine("Connection string: {0}", sharedInfo.MasterFrameClientConnectionString);
            }
            Console.WriteLine("Host registered in: {0}", MfConfigurationManager.MasterFrameRegisteredLocation);
            int postponeBy = int.Parse(MfConfigurationManager.AppSettings["PostponeRemotingSponsorRegistrationBy"]);
            Console.WriteLine("Lease time: {0}, postpone by: {1}", LeaseTime, postponeBy);

            // 3. Track every proxy and sponsor its lease.
            RemoteObjectsMonitor.SetParameters(postponeBy, LeaseTime, LogManager.GetLogger(typeof(Program)));
            TrackingServices.RegisterTrackingHandler(TrackingHandler.CreateTrackingHandler());

            // 4. A second AppDomain stands in for the host, and raises its ready signal.
            AppDomain host = AppDomain.CreateDomain("MasterFrame host");
            host.DoCallBack(HostService.Start);
            using (DALNamedSignal ready = HostService.OpenReadySignal())
            {
                Console.WriteLine("Host ready: {0}", ready.WaitOne(5000));
            }

            // 5. Proxies are tracked, kept alive past their lease time, and dropped once collected.
            _UseServices(host);
            for (int i = 0; i < 5; i++)
            {
                GC.Collect();
                GC.WaitForPendingFinalizers();
                Thread.Sleep(RemoteObjectsMonitor.MonitorPeriod);
            }
            Console.WriteLine("Dropped, ObjectCount: {0}, DistinctObjectCount: {1}", RemoteObjectsMonitor.ObjectCount, RemoteObjectsMonitor.DistinctObjectCount);

            host.DoCallBack(HostService.Stop);
        }

        // The proxies live only in this call, so they can be collected once it returns.
        [MethodImpl(MethodImplOptions.NoInlining)]
        static void _UseServices(AppDomain host)
        {
            HostService[] services = new HostService[3];
            for (int i = 0; i < services.Length; i++)
            {
                services[i] = (HostService)host.CreateInstanceAndUnwrap(typeof(HostService).Assembly.FullName, typeof(HostService).FullName);
            }
            Console.WriteLine("ObjectCount: {0}, DistinctObjectCount: {1}", RemoteObjectsMonitor.ObjectCount, RemoteObjectsMonitor.DistinctObjectCount);
            Thread.Sleep(RemoteObjectsMonitor.MonitorPeriod + RemoteObjectsMonitor.MonitorPeriod);
            Console.Write(RemoteObjectsMonitor.DumpAllRemoteObject());

            Thread.Sleep(LeaseTime + LeaseTime);
            foreach (HostService service in services)
            {
                Console.WriteLine("After {0}: {1}", LeaseTime + LeaseTime, service.Hello());
            }
        }
    }
}
