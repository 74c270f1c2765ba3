/*
 * Keeps a process-wide table of tracked remote objects keyed by a unique id, plus a reference
 * count for each lease URI, with both tables guarded by one lock. Before a RemoteObjectRef is
 * built, IsNew checks whether its id is already present; the RemoteObjectRef constructor then adds
 * the entry, and its Dispose removes it. Each successful sponsorship registration increments the
 * lease count. Each dispose decrements it, and the caller unregisters the sponsor only when the
 * count reaches zero.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Remoting.Lifetime;
using System.Runtime.Remoting.Proxies;
using System.Runtime.Remoting.Metadata;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Services;
using System.Reflection;

namespace Intel.DAL.MasterFrame
{
    public static class RemoteObjectInfoStorage
    {
        private static object _syncObject = new object();

        private static Dictionary<string, Object> _map = new Dictionary<string, object>();

        public static void AddRemoteObject(string id, RemoteObjectRef ror)
        {
            lock (_syncObject)
            {
                // The indexer overwrites any existing entry, so a later reference with the same id
                // replaces the earlier one instead of throwing.
                _map[id] = ror;
            }
        }

        public static void RemoveRemoteObject(RemoteObjectRef ror)
        {
            if (ror != null)
            {
                lock (_syncObject)
                {
                    _map.Remove(ror.RemoteObjectUniqueId);
                }
            }
        }

        /// <summary>
        /// Read without taking the lock, so the value may be momentarily stale.
        /// </summary>
        public static int Count { get { return _map.Count; } }

        public static bool IsNew(object remoteObject, ObjRef or)
        {
            bool isNew;
            string id = RemoteObjectRef.CreateUniqueId(remoteObject);
            lock (_syncObject)
            {
                // The lock covers only the lookup; logging runs after it is released.
                isNew = !_map.ContainsKey(id);
            }
            RemoteObjectsMonitor.Logger.InfoFormat("IsNew {2}:{0},[id={3}] {1}", or.TypeInfo.TypeName.Split(new char[] { ',' }).FirstOrDefault(), or.URI, isNew, id);
            return isNew;
        }

        static Dictionary<string, Int32> _mapLeases = new Dictionary<string, Int32>(); //!< Map from Lease URI to ref count

        public static Int32 RegisterLease(string leaseUri)
        {
            Int32 leaseRefCount = 0;

            lock (_syncObject)
            {
                // TryGetValue leaves 0 when the URI is absent, so the first registration stores 1
                // and a second stores 2.
                _mapLeases.TryGetValue(leaseUri, out leaseRefCount);

                leaseRefCount++;

                _mapLeases[leaseUri] = leaseRefCount;
            }

            return leaseRefCount;
        }

        public static Int32 UnregisterLease(string leaseUri)
        {
            Int32 leaseRefCount = 0;

            lock (_syncObject)
            {
                // An unknown URI leaves the table unchanged and returns 0.
                if (_mapLeases.TryGetValue(leaseUri, out leaseRefCount))
                {
                    leaseRefCount--;

                    // Example: a count of 1 becomes 0 and the entry is removed; a count of 2 is
                    // stored back as 1 and 1 is returned.
                    if (leaseRefCount <= 0)
                    {
                        _mapLeases.Remove(leaseUri);
                    }
                    else
                    {
                        _mapLeases[leaseUri] = leaseRefCount;
                    } 
                }
            }

            return leaseRefCount;
        }
    }
}
