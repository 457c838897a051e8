/*
 * Declares the proxy kinds, the callback commands, and a managed form of a short object id (class
 * number plus instance). Obj2Jom maps .NET objects to these ids in both directions, keyed by each
 * object's COM IUnknown pointer and guarded by one lock shared by all instances. The two proxy
 * tables are dictionaries whose Add and Remove are wrapped in a per-class lock.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace JadeDotNet
{
    public enum DotNetTypes
    {
        E_OBJECT,
        E_CONTROL
    }

    /// <summary>
    /// Commands that the bridge sends to JADE through Global.CallBack.
    /// </summary>
    public enum CallBackCommand
    {
        E_DELIVER_EVENT = 1,    // pParam: the event's arguments, name: JADE's handler method
        E_THREAD_JUMP,          // pParam: the EventData handle for ThreadJump, name: the event
        E_REPORT_ERROR          // pParam: error number and message, name: the item
    }

    /// <summary>
    /// Identity is class plus instance only; the recorded thread is ignored by Equals, GetHashCode
    /// and ToShortDskObjectId.
    /// </summary>
    public struct ManagedShortOid
    {
        private UInt32 m_class;
        private UInt64 m_inst;
        /// <summary>
        /// Managed id of the thread that built the value.
        /// </summary>
        private Int32 m_thread;
        static public ManagedShortOid NullOid()
        {
            return new ManagedShortOid(0, 0);
        }
        [return: MarshalAs(UnmanagedType.U1)]
        public bool IsNullOid()
        {
            // Class 0 and instance 0 together mark the null id; the thread field is not checked.
            if (m_class == 0 && m_inst == 0)
                return true;

            return false;
        }
        public ManagedShortOid(UInt32 classId, UInt64 instNo)
        {
            m_class = classId;
            m_inst = instNo;
            m_thread = System.Threading.Thread.CurrentThread.ManagedThreadId;
        }
        public ManagedShortOid(ShortDskObjectId oid)
            : this(oid.classNo, oid.instId)
        {
        }
        public ShortDskObjectId ToShortDskObjectId()
        {
            ShortDskObjectId oid;
            oid.classNo = m_class;
            oid.instId = m_inst;
            return oid;
        }
        /// <summary>
        /// Ids created on different threads still compare equal when class and instance match.
        /// </summary>
        public override bool Equals(Object obj)
        {
            if (!(obj is ManagedShortOid))
                return false;

            ManagedShortOid other = (ManagedShortOid)obj;
            return m_class == other.m_class && m_inst == other.m_inst;
        }
        public override Int32 GetHashCode()
        {
            return m_class.GetHashCode() ^ m_inst.GetHashCode();
        }
    }

    #region BiDirectional sync

    /// <summary>
    /// Both dictionaries must stay in step: each object pointer maps to one id and that id maps
    /// back to it.
    /// </summary>
    public class Obj2Jom
    {
        Dictionary<ManagedShortOid, IntPtr> OidColl = new Dictionary<ManagedShortOid, IntPtr>();
        Dictionary<IntPtr, ManagedShortOid> ObjColl = new Dictionary<IntPtr, ManagedShortOid>();
        /// <summary>
        /// Static, so every Obj2Jom instance shares one lock.
        /// </summary>
        static object syncObject = new object();

        public Obj2Jom()
        {
        }

        public void Add(Object obj, ManagedShortOid oid)
        {
            try
            {
                System.Threading.Monitor.Enter(syncObject);

                // GetIUnknownForObject adds a COM reference; the stored pointer holds it until
                // Remove(oid) releases it.
                IntPtr pUnk = Marshal.GetIUnknownForObject(obj);
                ObjColl.Add(pUnk, oid);
                try
                {
                    OidColl.Add(oid, pUnk);
                }
                catch (System.ArgumentException)
                {
                    // The lock is re-entrant, so Remove can run inside Add; it drops the id's old
                    // pointer and releases it before the new pointer is stored.
                    Remove(oid);
                    OidColl.Add(oid, pUnk);
                }
            }
            finally
            {
                System.Threading.Monitor.Exit(syncObject);
            }
        }

        public ManagedShortOid Get(Object obj)
        {
            ManagedShortOid oid = ManagedShortOid.NullOid();
            if (obj == null)
                return oid;

            // The pointer is used only as a lookup key, so its extra reference is released after
            // the lookup.
            IntPtr pUnk = Marshal.GetIUnknownForObject(obj);
            try
            {
                System.Threading.Monitor.Enter(syncObject);
                ObjColl.TryGetValue(pUnk, out oid);
            }
            finally
            {
                System.Threading.Monitor.Exit(syncObject);
            }
            Marshal.Release(pUnk);
            return oid;
        }

        public Object Get(ManagedShortOid oid)
        {
            if (oid.IsNullOid())
                return null;

            IntPtr pUnk = IntPtr.Zero;
            Object obj = null;
            try
            {
                System.Threading.Monitor.Enter(syncObject);
                OidColl.TryGetValue(oid, out pUnk);
            }
            finally
            {
                System.Threading.Monitor.Exit(syncObject);
            }

            // An unmapped id leaves pUnk at zero, giving null.
            if (pUnk != IntPtr.Zero)
                obj = Marshal.GetObjectForIUnknown(pUnk);

            return obj;
        }

        public void Remove(ManagedShortOid oid)
        {
            if (oid.IsNullOid())
                return;

            try
            {
                System.Threading.Monitor.Enter(syncObject);

                IntPtr pUnk = IntPtr.Zero;
                // Reads the pointer before removing the id, so the reverse entry can be found and
                // its stored reference released.
                OidColl.TryGetValue(oid, out pUnk);
                OidColl.Remove(oid);
                if (pUnk != IntPtr.Zero)
                {
                    ObjColl.Remove(pUnk);
                    Marshal.Release(pUnk);
                }
            }
            finally
            {
                System.Threading.Monitor.Exit(syncObject);
            }
        }

        public void Remove(Object obj)
        {
            if (obj == null)
                return;

            try
            {
                System.Threading.Monitor.Enter(syncObject);
                IntPtr pUnk = Marshal.GetIUnknownForObject(obj);
                ManagedShortOid oid = new ManagedShortOid();
                ObjColl.TryGetValue(pUnk, out oid);
                // The stored reference is released only when a mapping existed; the next line
                // releases the one GetIUnknownForObject just added.
                if (ObjColl.Remove(pUnk))
                    Marshal.Release(pUnk);
                Marshal.Release(pUnk);
                OidColl.Remove(oid);
            }
            finally
            {
                System.Threading.Monitor.Exit(syncObject);
            }
        }
    };

    #endregion // BiDirectional

    #region global collections - thread safe

    public class ObjectProxyTable : Dictionary<Int32, CDotNetObject>
    {
        static object syncObject = new object();
        /// <summary>
        /// new hides Dictionary's Add, so the lock applies only to calls made through an
        /// ObjectProxyTable reference.
        /// </summary>
        new public void Add(Int32 key, CDotNetObject value)
        {
            try
            {
                System.Threading.Monitor.Enter(syncObject);
                base.Add(key, value);
            }
            finally
            {
                System.Threading.Monitor.Exit(syncObject);
            }
        }
        [return: MarshalAs(UnmanagedType.U1)]
        new public bool Remove(Int32 key)
        {
            bool result = false;
            try
            {
                System.Threading.Monitor.Enter(syncObject);
                result = base.Remove(key);
            }
            finally
            {
                System.Threading.Monitor.Exit(syncObject);
            }
            return result;
        }
    };

    public class ControlProxyTable : Dictionary<Int32, CDotNetControl>
    {
        static object syncObject = new object();
        new public void Add(Int32 key, CDotNetControl value)
        {
            try
            {
                System.Threading.Monitor.Enter(syncObject);
                base.Add(key, value);
            }
            finally
            {
                System.Threading.Monitor.Exit(syncObject);
            }
        }
        [return: MarshalAs(UnmanagedType.U1)]
        new public bool Remove(Int32 key)
        {
            bool result = false;
            try
            {
                System.Threading.Monitor.Enter(syncObject);
                result = base.Remove(key);
            }
            finally
            {
                System.Threading.Monitor.Exit(syncObject);
            }
            return result;
        }
    };
    #endregion // global collections
}
