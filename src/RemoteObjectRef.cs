/*
 * Wraps a remote proxy in a weak reference, so tracking it does not keep it alive, and registers
 * itself in RemoteObjectInfoStorage under an id derived from the object's URI. The monitor sets
 * Lease when sponsorship succeeds and polls InUse to see whether the proxy has been collected.
 * Dispose removes the storage entry and decrements the lease count. The sponsor is unregistered
 * only when no other reference still counts that lease.
 */
using System;
using System.Linq;
using System.Runtime.Remoting.Lifetime;
using System.Runtime.Remoting.Proxies;
using System.Threading;
using System.Runtime.Remoting.Metadata;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Services;
using System.Reflection;

namespace Intel.DAL.MasterFrame
{
    /// <summary>
    /// Class to store remote objects references. Holds information about remote object itself 
    /// and its lifetime ILease.
    /// </summary>
    public class RemoteObjectRef : IDisposable
    {
        static long _autonumber = 0;
        long _id;

        System.WeakReference _remoteObject;

        public bool WasAddedUnregistered { get; set; }

        internal string ObjectTypeNameAndUri { get; set; }

        public ILease Lease { get; set; }

        public string RemoteObjectUniqueId { get; set; }

        public RemoteObjectRef(object remoteObject, System.Runtime.Remoting.ObjRef or)
        {
            _remoteObject = new WeakReference(remoteObject);
            // Interlocked gives each instance a distinct sequence number even when several threads
            // construct at once; it appears only in ToString.
            _id = Interlocked.Add(ref _autonumber, 1);
            ObjectTypeNameAndUri = string.Format("{0},{1}", or.TypeInfo.TypeName.Split(new char[] { ',' }).FirstOrDefault(), or.URI);

            RemoteObjectUniqueId = RemoteObjectRef.CreateUniqueId(remoteObject);

            // Once this runs, IsNew returns false for the same object until Dispose removes the
            // entry.
            RemoteObjectInfoStorage.AddRemoteObject(RemoteObjectUniqueId, this);
        }

        public static string CreateUniqueId(object remoteObject)
        {
            string uri = RemotingServices.GetObjectUri(remoteObject as MarshalByRefObject);
            string trimmedUri = string.Empty;
            if (false == string.IsNullOrEmpty(uri))
            {
                // Keeps only the text after the last slash, so "a/b" gives "b"; with no slash,
                // LastIndexOf returns -1, the increment makes it 0, and the whole URI is kept.
                int lastIndex = uri.LastIndexOf('/');
                lastIndex++;
                trimmedUri = uri.Substring(lastIndex); // remove dynamic IPC/TCP URI
                return trimmedUri;
            }
            else
            {
                // Used when the object has no remoting URI.
                return remoteObject.GetHashCode().ToString();
            }
        }

        public override string ToString()
        {
            return string.Format("{0},{1},{2}",
                this._id, this.ObjectTypeNameAndUri,
                (Lease != null ? ("ILeaseURI," + RemotingServices.GetObjectUri(Lease as MarshalByRefObject)) : ""));
        }

        public MarshalByRefObject MBR
        {
            get
            {
                // Target becomes null after the proxy is collected, so MBR then returns null.
                return (MarshalByRefObject)this._remoteObject.Target;
            }
        }

        public bool InUse
        {
            get
            {
                return _remoteObject.IsAlive;
            }
        }

        public bool IsLeaseRegistered
        {
            get
            {
                return (null != Lease);
            }
        }

        public void Dispose()
        {
            RemoteObjectInfoStorage.RemoveRemoteObject(this);

            if (this.IsLeaseRegistered)
            {
                var sourceObj = (System.MarshalByRefObject)this.Lease;
                var uri = System.Runtime.Remoting.RemotingServices.GetObjectUri(sourceObj);

                var leaseRegisteredCount = RemoteObjectInfoStorage.UnregisterLease(uri);

                // Zero is also returned when the URI was never counted, which still triggers
                // unregistration.
                if (leaseRegisteredCount <= 0)
                {
                    RemoteObjectsMonitor._UnregisterFromSponsorship(this);
                }
            }
        }
    }
}
