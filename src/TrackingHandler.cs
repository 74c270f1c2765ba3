using System;
using System.Linq;
using System.Runtime.Remoting.Lifetime;
using System.Runtime.Remoting.Proxies;
using System.Runtime.Remoting.Metadata;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Services;

namespace Intel.DAL.MasterFrame
{
    /// <summary>
    /// The TrackingHandler class is responsible for tracking outgoing references.
    /// Only single instance of this class should exist in current AppDomain
    /// </summary>
    public class TrackingHandler : ITrackingHandler
    {
        #region internal members

        static TrackingHandler _this = null;
        static object _syncObject = new object();
        #endregion

        #region ITrackingHandler implementation

        public void MarshaledObject(Object obj, System.Runtime.Remoting.ObjRef objref)
        {
        }

        public void UnmarshaledObject(Object obj, System.Runtime.Remoting.ObjRef objref)
        {
            // Every unmarshaled proxy is sent to the monitor. Register ignores anything that is
            // not a transparent proxy.
            RemoteObjectsMonitor.Register(obj, objref);
        }

        public void DisconnectedObject(Object obj)
        {

        }
        #endregion

        #region Constructor, singleton's custom construction

        private TrackingHandler() { }     // This prevents constructor from being newly created.
        #endregion

        /// <summary>
        /// Returns the single shared instance, so that only one handler is registered with tracking
        /// services.
        /// </summary>
        public static TrackingHandler CreateTrackingHandler()
        {
            lock (_syncObject)
            {
                if (_this == null)
                {
                    _this = new TrackingHandler();
                }

                return _this;
            }
        }
    }
}
