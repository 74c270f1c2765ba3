using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Runtime.Remoting.Lifetime;
using System.Runtime.Remoting.Proxies;
using System.Threading;
using System.Runtime.Remoting.Metadata;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Services;
using System.Reflection;
using log4net;

namespace Intel.DAL.MasterFrame
{
    /// <summary>
    /// A singleton lease sponsor. Remote proxies are added as weak references, and a background
    /// thread drops entries that have been collected and registers sponsorship for the ones still
    /// in use.
    /// </summary>
    public class RemoteObjectsMonitor : MarshalByRefObject, ISponsor
    {
        /// <summary>
        /// Example: a lease time of 55 s with ratio 5 gives a 11 s period. The result is capped at
        /// _monitorReasonablePeriodSec.
        /// </summary>
        const int _monitorRunToLeaseTimeRatio = 5; //!< MonitorPeriod (monitorRunToLeaseTimeRatio) to LeaseTime, 
        // for example: remote object lease time = 55 second, monitorRunToLeaseTimeRatio = 5, Monitor period will be set by 11 second(55/5)

        const int _monitorReasonablePeriodSec = 29;

        #region Internal members.
        static RemoteObjectsMonitor _this = null;
        static object _syncObject = new object();

        LinkedList<RemoteObjectRef> _leaseList; //!< List of all MBR. We use the type LinkedList rather than List because we'll be removing lots of items during iteration. Access should use _syncObject.
        Thread _monitorThread;

        DateTime _fastMonitorLoopWasRun = DateTime.Now;
        DateTime _slowMonitorLoopWasRun = DateTime.Now;
        /// <summary>
        /// This is lowered to MonitorPeriod when it is longer, or when postponing is off, so the
        /// fast pass never runs less often than the slow one.
        /// </summary>
        TimeSpan _fastMonitorLoopFrequencyPeriod = TimeSpan.FromSeconds(50);

        static int _newUnregisteredObjects = 0;

        /// <summary>
        /// SetParameters overwrites this. Once more than this many objects are waiting for
        /// sponsorship, new objects are registered at once, and the fast loop runs past its finish
        /// node.
        /// </summary>
        static int _maxUnregisteredObjectsPermitted = 200;
        static bool _postponeRemotingSponsorRegistration = true;
        #endregion

        #region Constructor, destructor, initializer.
        RemoteObjectsMonitor()
        {
            _leaseList = new LinkedList<RemoteObjectRef>();
            _monitorThread = new Thread(RemoteObjectsMonitorThread);
            _monitorThread.Name = "RemoteObjectsMonitorThread";
            // A background thread does not keep the process alive at exit.
            _monitorThread.IsBackground = true; //!< This option prevents this thread from keeping our system alive unnecessarily. This thread doesn't have any volatile work to do like flushing files or whatever.
            _monitorThread.Start();
        }
        #endregion

        #region Statics.
        public static int ObjectCount
        {
            get
            {
                return (_this != null && _this._leaseList != null) ? _this._leaseList.Count : 0;
            }
        }

        public static int DistinctObjectCount
        {
            get
            {
                return RemoteObjectInfoStorage.Count;
            }
        }

        public static TimeSpan LeaseInitialTime
        {
            get;
            set;
        }

        public static ILog Logger
        {
            get;
            set;
        }

        #endregion

        private static bool _RegisterForSponsorship(RemoteObjectRef ror)
        {
            bool succeeded = false;

            // Cleared first so that IsLeaseRegistered stays false whenever registration fails.
            ror.Lease = null;

            string moreInfoResult = string.Empty;
            // A collected proxy returns false straight away, with nothing logged.
            if (null != ror.MBR)
            {
                try
                {
                    ror.Lease = (ILease)RemotingServices.GetLifetimeService(ror.MBR);

                    LeaseState leaseCurrentState = LeaseState.Null;
                    if (null != ror.Lease)
                    {
                        leaseCurrentState = ror.Lease.CurrentState;

                        // Registering a sponsor works only on an Active lease. Any other state
                        // counts as failure, and the caller drops the entry.
                        if (LeaseState.Active == leaseCurrentState) //!< Lease must be Active in order to successfully register for sponsorship.
                        {
                            ror.Lease.Register(_this);

                            succeeded = true;

                            var sourceObj = (System.MarshalByRefObject)ror.Lease;
                            var uri = System.Runtime.Remoting.RemotingServices.GetObjectUri(sourceObj);

                            // Counts this proxy against the shared lease URI. Dispose unregisters
                            // the sponsor only when the last holder goes.
                            RemoteObjectInfoStorage.RegisterLease(uri);

                        }
                        else
                        {
                            moreInfoResult = string.Format("failed since Lease.CurrentState was {0}(Active is expected.)", leaseCurrentState);
                        }
                    }
                    else //!< Else This object has an infinite lease time. No need to monitor it. It will simply stay in memory forever.
                    {
                        moreInfoResult = "has infinite lease time, no need to monitor.";
                    }
                }
                catch (Exception ex)
                {
                    moreInfoResult = string.Format("RemoteObjectsMonitor.RegisterForSponsorship: throw exception: {0}", ex);
                }

                if (!succeeded)
                {
                    Logger.DebugFormat("RemoteObjectsMonitor.RegisterForSponsorship: for {0} {1}", ror, moreInfoResult);
                }
                else
                {
                    Logger.InfoFormat("RemoteObjectsMonitor.RegisterForSponsorship: Successfully for {0}", ror);
                }
            }
            return succeeded;
        }

        public static void _UnregisterFromSponsorship(RemoteObjectRef ror)
        {
            bool succeeded = false;
            LeaseState leaseCurrentState = LeaseState.Null;
            string moreInfoResult = string.Empty;
            if (null != ror.Lease)
            {
                try
                {
                    leaseCurrentState = ror.Lease.CurrentState;
                    if (LeaseState.Active == leaseCurrentState) //!< Lease must be Active in order to successfully unregister for sponsorship.
                    {
                        ror.Lease.Unregister(_this);
                    }
                    else
                    {
                        moreInfoResult = string.Format("RemoteObjectsMonitor.UnregisterFromSponsorship:Lease.CurrentState was {0} (Active is expected.)", leaseCurrentState);
                    }
                    // Reached for non-Active leases too. Only an exception counts as failure.
                    succeeded = true;
                }
                catch (Exception ex)
                {
                    moreInfoResult = string.Format("RemoteObjectsMonitor.UnregisterFromSponsorship:ILease.Register throw exception:{0}", ex.ToString());
                }
            }

            if (!succeeded)
            {
                Logger.DebugFormat("RemoteObjectsMonitor.UnregisterFromSponsorship: Failed for {0} {1}", ror, moreInfoResult);
            }
            else
            {
                Logger.InfoFormat("RemoteObjectsMonitor.UnregisterFromSponsorship: Successfully for {0}", ror);
            }
        }

        #region ISponsor Members
        TimeSpan ISponsor.Renewal(ILease lease)
        {
            Logger.InfoFormat("ISponsor.Renewal called with Lease ({0})", System.Runtime.Remoting.RemotingServices.GetObjectUri(lease as System.MarshalByRefObject));

            // Renews for the configured lease time. If that was never set, this returns
            // TimeSpan.Zero.
            TimeSpan timeToRenew = LeaseInitialTime;

            if (System.Diagnostics.Debugger.IsAttached)
            {
                // Keep objects alive during deep debugging
                timeToRenew = TimeSpan.FromMinutes(20);
            }

            return timeToRenew;
        }
        #endregion

        #region Register interface implementation (register MBR to sponsoring)
        /// <summary>
        /// Register object remoteObject.
        /// !!!Requires remoteObject to be remote object.!!!
        /// </summary>
        public static void Register(object remoteObject, System.Runtime.Remoting.ObjRef or)
        {
            if (RemotingServices.IsTransparentProxy(remoteObject))
            {
                // Lease objects and this monitor are skipped, so sponsoring them does not recurse.
                if (or.TypeInfo.TypeName.Contains("System.Runtime.Remoting.Lifetime.Lease") || //!< Do not register Lease objects themselves.
                    or.TypeInfo.TypeName.Contains("RemoteObjectsMonitor")) //!< Do not register "this" object
                {
                    return;
                }

                _AddNewRemoteObjectRef(remoteObject, or);

                if (System.Diagnostics.Debugger.IsAttached)
                {
                    // Immediately extend lease to keep things alive while debugging.
                    TimeSpan leaseTime = TimeSpan.FromMinutes(20);
                    // A lease that cannot be found returns null, which the next check handles. In
                    // that case no renewal is made.
                    ILease lease = (ILease)RemotingServices.GetLifetimeService(remoteObject as MarshalByRefObject);
                    if (lease != null)
                    {
                        lease.Renew(leaseTime);
                    }
                }
            }
        }

        public override object InitializeLifetimeService()
        {
            // Override the lifetime service so that MBR.GetLifetimeService() returns
            // null for this object. This eliminates this object being added to the list twice.
            return null;
        }

        /// <summary>
        /// Method adds new remote object or its lifetime to the lists.
        /// </summary>
        /// <param name="remoteObject">
        /// Remote object
        /// </param>
        private static void _AddNewRemoteObjectRef(object remoteObject, System.Runtime.Remoting.ObjRef or)
        {
            // This lock is taken again further down. That works because C# monitors are reentrant.
            lock (_syncObject)
            {
                bool shouldBeAdding = true;

                // Created lazily on the first tracked proxy, so the monitor thread starts only
                // when remoting is actually used.
                if (_this == null)
                {
                    // Ensure only one instance running of this singleton type
                    _this = new RemoteObjectsMonitor();
                }

                // Check objects in the list of remote objects.
                if (RemoteObjectInfoStorage.IsNew(remoteObject, or))
                {
                    RemoteObjectRef ror = new RemoteObjectRef(remoteObject, or);

                    if (true == _postponeRemotingSponsorRegistration)
                    {
                        if (!ror.IsLeaseRegistered)
                        {
                            // Above the limit, the object is registered at once. If that
                            // registration fails, the object is not tracked at all.
                            if (_newUnregisteredObjects > _maxUnregisteredObjectsPermitted)
                            {
                                // Need to register an object for sponsorship now to workaround ERROR_TOO_MANY_OPEN_FILES issue.
                                shouldBeAdding = _RegisterForSponsorship(ror);
                            }
                            else
                            {
                                // Don't subscribe actual remote object (to perform tracking) before it is really used.
                                // This allows to reduce number of saved pipes at remote host and avoids possibility to run host out of the free pipes slots.
                                Interlocked.Increment(ref _newUnregisteredObjects);
                                // Marks that this object was counted in _newUnregisteredObjects.
                                // _InspectNode decrements the counter exactly once for it.
                                ror.WasAddedUnregistered = true;
                            }
                        }
                    }
                    else //!< Else register as many objects as we can -- until we run out of HANDLEs and Windows throws a fatal exception.
                    {
                        if (!ror.IsLeaseRegistered)
                        {
                            shouldBeAdding = _RegisterForSponsorship(ror);
                        }
                    }

                    if (shouldBeAdding)
                    {
                        lock (_syncObject)
                        {
                            _this._leaseList.AddLast(ror);
                        }
                    }
                }
            }
        }

        public static string DumpAllRemoteObject()
        {
            // The initial capacity is only a hint; the builder grows as needed.
            StringBuilder dumpInfo = new StringBuilder(65535);
            if (null != _this && null != _this._leaseList)
            {
                lock (_syncObject)
                {
                    foreach (var ror in _this._leaseList)
                    {
                        dumpInfo.AppendLine(ror.ToString());
                    }
                }
            }

            return dumpInfo.ToString();
        }
        #endregion

        public static TimeSpan MonitorPeriod
        {
            get;
            set;
        }

        public static void CalculateAndSetMonitorPeriod()
        {
            long maxMonitorPeriodTicks = TimeSpan.FromSeconds(_monitorReasonablePeriodSec).Ticks; //!< Just under half a minute is a reasonable period to wait for the leftover objects that weren't registered for sponsorship
            long tempMonitorPeriodTicks = maxMonitorPeriodTicks; //!< Initialize as default, in case REGKEY_REMOTE_OBJECTS_LEASETIME is not present.
            // A zero lease time keeps the 29 s default. Example: a 60 s lease gives min(12 s, 29
            // s) = 12 s.
            if (LeaseInitialTime.Ticks != 0)
            {
                tempMonitorPeriodTicks = Math.Min(LeaseInitialTime.Ticks / _monitorRunToLeaseTimeRatio, tempMonitorPeriodTicks);
            }
            MonitorPeriod = TimeSpan.FromTicks(tempMonitorPeriodTicks);
        }

        #region RemoteObjectsMonitorThread.
        void RemoteObjectsMonitorThread()
        {
            // Both are null while the list is empty. _FastMonitorLoop falls back to the list ends
            // on every call.
            LinkedListNode<RemoteObjectRef> startNode = _leaseList.First;
            LinkedListNode<RemoteObjectRef> finishNode = _leaseList.First;

            // Copy the value because if (_fastMonitorLoopFrequencyPeriod > MonitorPeriod)
            // changes _fastMonitorLoopFrequencyPeriod we can end with lack of any fast monitoring.
            TimeSpan monitorPeriodCopyFromStatic = MonitorPeriod;

            // MonitorPeriod is read before SetParameters may have run. A zero period makes the
            // fast sleep zero as well.
            if (_fastMonitorLoopFrequencyPeriod > MonitorPeriod
                || !_postponeRemotingSponsorRegistration)
            {
                _fastMonitorLoopFrequencyPeriod = MonitorPeriod;
            }

            while (true)
            {
                try
                {
                    finishNode = _leaseList.Last;

                    // Sleep less than actual period to prevent active waiting in next monitor loop
                    Thread.Sleep(_fastMonitorLoopFrequencyPeriod);

                    // Fast monitor loop from the point saved after previous iteration
                    startNode = _FastMonitorLoop(startNode, finishNode);

                    // The slow pass covers the list from the start up to where the fast pass
                    // stopped, so together they reach every node.
                    if ((DateTime.Now - _slowMonitorLoopWasRun) > monitorPeriodCopyFromStatic)
                    {
                        LinkedListNode<RemoteObjectRef> slowMonitorStartFrom = _leaseList.First;
                        LinkedListNode<RemoteObjectRef> slowMonitorFinishAt = startNode;

                        _SlowMonitorLoop(slowMonitorStartFrom, slowMonitorFinishAt, ref _slowMonitorLoopWasRun);
                    }
                }
                catch (Exception ex)
                {
                    Logger.ErrorFormat("RemoteObjectsMonitor.RemoteObjectsMonitorThread exception: {0}", ex);
                }
            }
        }

        /// <summary>
        /// Monitor loop inspects lease list from _startNode using _fastMonitorLoopFrequencyPeriod.
        /// </summary>        
        LinkedListNode<RemoteObjectRef> _FastMonitorLoop(LinkedListNode<RemoteObjectRef> startNode, LinkedListNode<RemoteObjectRef> finishNode)
        {
            Logger.InfoFormat("ExhaustedLogging: _FastMonitorLoop start.Number in list {0},_newUnregisteredObjects {1}",
                _leaseList.Count, _newUnregisteredObjects);

            if (null == startNode)
            {
                startNode = _leaseList.First;
            }

            if (null == finishNode)
            {
                finishNode = _leaseList.Last;
            }

            LinkedListNode<RemoteObjectRef> newStart = null;
            if (null != startNode && null != finishNode)
            {
                LinkedListNode<RemoteObjectRef> next = null;
                // While the backlog is over the limit, the loop ignores finishNode and runs to the
                // end of the list.
                for (LinkedListNode<RemoteObjectRef> current = startNode;
                    null != current &&
                    (current != finishNode.Next || _newUnregisteredObjects > _maxUnregisteredObjectsPermitted);
                    current = next)
                {
                    next = current.Next;

                    // The returned node is the last node that survived. The next call resumes from
                    // there.
                    newStart = current.Previous;
                    bool wasRemovedFromList = false;
                    try
                    {
                        // Check if remote object still in use, perform unregistering or removing it from list
                        wasRemovedFromList = _InspectNode(current);
                    }
                    catch
                    {
                        // If inspecting a node fails, the pass stops and the next call restarts
                        // from the head of the list.
                        newStart = null;
                        break;
                    }

                    if (false == wasRemovedFromList)
                    {
                        newStart = current;
                    }
                }

                _fastMonitorLoopWasRun = DateTime.Now;
            }

            Logger.InfoFormat("ExhaustedLogging: _FastMonitorLoop finish. Number in list {0},_newUnregisteredObjects {1}",
                _leaseList.Count, _newUnregisteredObjects);

            return newStart;
        }

        /// <summary>
        /// Monitor loop inspects lease list from _startNode until _lastCheckedNode using _monitorPeriod.
        /// </summary>
        void _SlowMonitorLoop(LinkedListNode<RemoteObjectRef> startNode, LinkedListNode<RemoteObjectRef> finishNode,
            ref DateTime slowMonitorLoopWasRun)
        {
            Logger.InfoFormat("ExhaustedLogging: _SlowMonitorLoop start. Number in list {0},_newUnregisteredObjects {1}",
                _leaseList.Count, _newUnregisteredObjects);

            LinkedListNode<RemoteObjectRef> newStart = null;
            // While a long slow pass runs, it interleaves fast passes so that new objects are not
            // starved.
            LinkedListNode<RemoteObjectRef> finishNodeForFastMonitorLoop = finishNode;
            if (_leaseList.Count > 0)
            {
                if (null == finishNode)
                {
                    finishNode = _leaseList.Last;
                }

                if (null == startNode)
                {
                    startNode = _leaseList.First;
                }

                // The loop stops at finishNode, which the fast pass inspects next, so every node
                // before it is inspected in this pass.
                for (LinkedListNode<RemoteObjectRef> current = startNode;
                    null != current && null != finishNode && current != finishNode;
                    current = newStart)
                {
                    // Have to safe next node in case if current will be removed.
                    newStart = current.Next;

                    try
                    {
                        _InspectNode(current);
                    }
                    catch
                    {
                        break;
                    }

                    if ((DateTime.Now - _fastMonitorLoopWasRun) > _fastMonitorLoopFrequencyPeriod)
                    {
                        finishNodeForFastMonitorLoop = _FastMonitorLoop(finishNodeForFastMonitorLoop, null);
                    }
                }
            }

            if (null != Logger && null != _leaseList)
            {
                Logger.Debug(
                    string.Format("RemoteObjectsMonitor: object count is {0}", _leaseList.Count)
                    );
            }

            slowMonitorLoopWasRun = DateTime.Now;

            Logger.InfoFormat("ExhaustedLogging: _SlowMonitorLoop finish. Number in list {0},_newUnregisteredObjects {1}",
                _leaseList.Count, _newUnregisteredObjects);
        }
        #endregion

        private bool _InspectNode(LinkedListNode<RemoteObjectRef> current)
        {
            bool wasRemovedFromList = false;
            RemoteObjectRef ror = current.Value;
            bool wasAddedUnregistered = ror.WasAddedUnregistered;

            // Collected proxies are removed first. Live ones that are still unregistered get
            // registered now, and they are removed if that fails.
            if (!ror.InUse) // Check the server-side usage.
            {
                _RemoveCurrentNode(current);
                wasRemovedFromList = true;
            }
            else if (!ror.IsLeaseRegistered)
            {
                if (!_RegisterForSponsorship(ror))
                {
                    _RemoveCurrentNode(current);
                    wasRemovedFromList = true;
                }
            }

            // Decrements whatever happened to the node, so the backlog counter reflects each
            // postponed object exactly once.
            if (wasAddedUnregistered)
            {
                Interlocked.Decrement(ref _newUnregisteredObjects);
                ror.WasAddedUnregistered = false;
            }
            return wasRemovedFromList;
        }

        private void _RemoveCurrentNode(LinkedListNode<RemoteObjectRef> current)
        {
            lock (_syncObject)
            {
                try
                {
                    _leaseList.Remove(current);
                }
                catch (Exception ex)
                {
                    Logger.ErrorFormat("ExhaustedLogging: _RemoveCurentNode {0} was called on already removed node.",
                        current.Value);
                    // `throw ex` resets the stack trace. Both loop callers catch this and end
                    // their pass.
                    throw ex;
                }

                // Dispose removes the entry from storage and may unregister the shared lease
                // sponsor.
                current.Value.Dispose();
            }
            Logger.InfoFormat("ExhaustedLogging: _RemoveCurentNode {0}", current.Value);
        }

        public static void SetParameters(int postponeRemotingSponsorRegistrationBy, TimeSpan leaseTimeAtServer, ILog logger)
        {
            // Zero or a negative value turns postponement off, so every new proxy is registered
            // for sponsorship at once.
            _postponeRemotingSponsorRegistration = postponeRemotingSponsorRegistrationBy > 0;

            _maxUnregisteredObjectsPermitted = postponeRemotingSponsorRegistrationBy;

            RemoteObjectsMonitor.LeaseInitialTime = leaseTimeAtServer;

            RemoteObjectsMonitor.Logger = logger;

            // Must run after LeaseInitialTime is set, because the period is derived from it.
            RemoteObjectsMonitor.CalculateAndSetMonitorPeriod();
        }
    }
}
