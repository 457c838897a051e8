/*
 * Wraps a hosted .NET object (or Windows Forms control) in a proxy that native code addresses by
 * an integer id, and forwards the object's events back through a callback. Creating a proxy
 * registers it in a global id table; SetTarget attaches the real object, and SetJadeOid then
 * records that object in the global object mapper. RegisterForEvent builds one EventHandler per
 * event name, which emits a dynamic method that packs the event's arguments into an object[] and
 * calls CommonEventHandler. DestroyObject undoes the table and mapper entries and disposes the
 * target. CDotNetControl overrides the id table and sends callbacks down the GUI path.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Reflection.Emit;
using System.Windows.Forms;


namespace JadeDotNet
{
    #region Root object

    public abstract class Root
    {
        /// <summary>
        /// Win32 id of the thread that ran the constructor, read from kernel32 rather than the
        /// managed thread id.
        /// </summary>
        UInt32 m_threadId;

        [DllImport("kernel32.dll")]
        protected static extern UInt32 GetCurrentThreadId();

        public Root()
        {
            m_threadId = GetCurrentThreadId();
        }
        public UInt32 GetCreatingThread()
        {
            return m_threadId;
        }

        /// <summary>
        /// Each proxy picks its own route to the native side: plain objects, controls and event
        /// handlers each override this.
        /// </summary>
        unsafe public abstract int CallBack(Int32 command, DskParam* pParam, DskParam* pRetn, string name, ShortDskObjectId* pOid);
    }

    #endregion // Root object

    /// <summary>
    /// DataConversionException is thrown by various conversion functions in class Convert
    /// </summary>
    public class DataConversionException : Exception
    {
        public DataConversionException(string message, Exception inner) : base(message, inner)
        {
        }

        public DataConversionException(string message) : base(message)
        {
        }
    }

    public partial class CDotNetObject : Root
    {
        #region Members
        private Int32 m_id;
        private object m_object;
        private CDotNetObject m_owner;
        /// <summary>
        /// One handler per event name; repeated registrations for the same name reuse the entry.
        /// </summary>
        Dictionary<String, EventHandler> m_eventHandlers = new Dictionary<string, EventHandler>();
        unsafe void* pProcessAgent;
        #endregion // Members

        #region Methods
        public CDotNetObject(Int32 id)
        {
            m_id = id;
            // A virtual call from the constructor, so a CDotNetControl lands in the control table
            // rather than g_Id2Proxy; m_id is already set by then, which the overrides rely on.
            AddToIdMap();
        }
        virtual public void AddToIdMap()
        {
            Global.GetGlobals().g_Id2Proxy.Add(m_id, this);
        }
        unsafe public override int CallBack(Int32 command, DskParam* pParam, DskParam* pRetn, string name, ShortDskObjectId* pOid)
        {            
            // Passes false for isGui through Global.CallBack; CDotNetControl overrides this to use
            // the GUI route.
            return Global.CallBack(GetId(), command, pParam, pRetn, name, pOid);
        }
        public virtual int DotNetType()
        {
            return (int)DotNetTypes.E_OBJECT;
        }
        virtual public int GetId()
        {
            return m_id;
        }
        virtual public void RemoveFromIdMap()
        {
            Global.GetGlobals().g_Id2Proxy.Remove(m_id);
        }
        public void DeleteJomObject()
        {
        }
        /// <summary>
        /// Order matters: the id and mapper entries go before the target is disposed, so nothing
        /// can look up a disposed object. Failures are logged and reported, not rethrown.
        /// </summary>
        public void DestroyObject()
        {
            try
            {
                this.RemoveFromIdMap();

                Global.GetGlobals().g_ObjectMapper.Remove(m_object);

                IDisposable disposableObj = m_object as IDisposable;
                if (disposableObj != null)
                    disposableObj.Dispose();
            }
            catch (System.Exception e)
            {
                Global.Log(String.Format("Failed to dispose .NET object. {0}", e.Message));
                ReportError(e, BaseLib.Symbol.DNE_DESTROY_FAILED, null, null);
            }

            // Runs outside the try, so the proxy itself is disposed even when disposing the target
            // failed.
            IDisposable disposableObjThis = this as IDisposable;
            if (disposableObjThis != null)
                disposableObjThis.Dispose();
        }

        /// <summary>
        /// Returns null when no handler has been registered for the key.
        /// </summary>
        public EventHandler FindEvent(String key)
        {
            EventHandler handler = null;
            m_eventHandlers.TryGetValue(key, out handler);
            return handler;
        }

        public Int32 GetDotNetId()
        {
            return m_id;
        }

        public Object GetTarget()
        {
            return m_object;
        }

        /// <summary>
        /// The void* overloads only cast to DskParam* and forward to the typed overloads.
        /// </summary>
        unsafe public Int32 ImplementedEvents(void* pParams, void* pRetn)
        {
            return this.ImplementedEvents((DskParam*)pParams, (DskParam*)pRetn);
        }

        unsafe public Int32 Invoke(void* pParams, void* pRetn)
        {
            return this.Invoke((DskParam*)pParams, (DskParam*)pRetn);
        }

        /// <summary>
        /// The first call for an event creates and hooks the handler; later calls only flip
        /// enabled, and keep the handler name from the first call.
        /// </summary>
        public Int32 RegisterForEvent(String eventName, String handlerName, [MarshalAs(UnmanagedType.U1)] bool enable)
        {
            EventHandler handler = null;
            if (false == m_eventHandlers.TryGetValue(eventName, out handler))
            {
                handler = new EventHandler(this, eventName);
                handler.jadeHandlerName = handlerName;
                handler.Initialize();
                m_eventHandlers.Add(eventName, handler);
            }
            handler.enabled = enable;
            return 0;
        }

        public Int32 ReportError(Int32 jadeError, String pItem)
        {
            return this.ReportError(null, jadeError, pItem, null);
        }

        virtual public void SetTarget(Object obj)
        {
            m_object = obj;
        }

        public void SetDotNetId(Int32 id)
        {
            m_id = id;
        }

        /// <summary>
        /// Uses m_object, so SetTarget must run first.
        /// </summary>
        public void SetJadeOid(ManagedShortOid pRuntimeOid)
        {
            Global.GetGlobals().g_ObjectMapper.Add(m_object, pRuntimeOid);
        }

        /// <summary>
        /// Packs the colour as R in the low byte, G next, B above that; e.g. R=0x12, G=0x34, B=0x56
        /// gives 0x00563412. A target that is not a Color (or is null) throws a SystemException on
        /// the unbox, which is reported and returned as rc.
        /// </summary>
        unsafe public Int32 GetColor(UInt32* color)
        {
            Int32 rc = 0;
            try
            {
                System.Drawing.Color myColor = (System.Drawing.Color)m_object;
                UInt32 G = (UInt32)myColor.G << 8;
                UInt32 BG = G | (UInt32)myColor.B << 16;
                *color = myColor.R | BG;
            }
            catch (System.SystemException e)
            {
                rc = ReportError(e, BaseLib.Symbol.DNE_CONVERT_FAILED, null, null);
            }
            return rc;
        }

        /// <summary>
        /// Same pattern as GetColor: a failed cast or null target is reported and its code
        /// returned, and the ref outputs are left as they were.
        /// </summary>
        public Int32 GetFont(ref string fontName, ref float pointSize, 
            ref bool bold, ref bool italic, 
            ref bool strikeout, ref bool underline)
        {       
            int rc = 0;
            try
            {
                System.Drawing.Font myFont = (System.Drawing.Font)m_object;
                fontName = myFont.Name;
                pointSize = myFont.SizeInPoints;

                bold = myFont.Bold;
                italic = myFont.Italic;
                strikeout = myFont.Strikeout;
                underline = myFont.Underline;
            }
            catch (System.SystemException e)
            {
                rc = ReportError(e, BaseLib.Symbol.DNE_CONVERT_FAILED, null, null);
            }
            return rc;
        }

        /// <summary>
        /// Only primitives, DateTime, String, Decimal and byte[] can be boxed into a DskParam; a
        /// null target throws inside the try and is reported.
        /// </summary>
        unsafe public Int32 GetBoxed(DskParam* dp)
        {
            Int32 rc = 0;
            try
            {
                Object obj = m_object;
                Type type = obj.GetType();

                if (type.IsPrimitive ||
                    type == typeof(DateTime) ||
                    type == typeof(String) ||
                    type == typeof(Decimal))
                {
                    Convert conv = new Convert(null);
                    conv.ToDskParam(obj, dp);
                }
                else if (type.IsArray && type.GetElementType() == typeof(byte))
                {
                    Convert conv = new Convert(null);
                    conv.ArrayToDskParam(obj, dp);
                }
                else
                {
                    // Unsupported types return the code without calling ReportError.
                    rc = BaseLib.Symbol.DNE_CONVERT_FAILED;
                }
            }
            catch (System.SystemException e)
            {
                rc = ReportError(e, BaseLib.Symbol.DNE_CONVERT_FAILED, null, null);
            }
            return rc;
        }
        public Int32 EndAllEvents()
        {          
            // Iterates a copy of the keys because UnRegisterForEvent removes entries, which would
            // break enumeration of the live key collection.
            foreach (String key in new List<String>(m_eventHandlers.Keys))
                UnRegisterForEvent(key);
            
            return 0;
        }

        /// <summary>
        /// Disables before unhooking; unknown names are ignored and still return 0.
        /// </summary>
        public Int32 UnRegisterForEvent(String eventName)
        {
            EventHandler handler = null;
            if (m_eventHandlers.TryGetValue(eventName, out handler))
            {
                handler.enabled = false;
                handler.RemoveDynamicEventHandler();
                m_eventHandlers.Remove(eventName);
            }
            return 0;
        }
        #endregion  // Methods
    };

    #region Event stuff

    /// <summary>
    /// Carries one event across threads: ThreadJump gets it back from a GCHandle, runs the handler,
    /// then signals autoResetEvent so the waiting thread resumes.
    /// </summary>
    public class EventData
    {    
        public CDotNetObject obj;        
        public EventHandler eventHandler;
        public String eventName;
        public Int32 id;
        public Boolean guiEvent;
        public System.Object[] args;
        public System.Threading.AutoResetEvent autoResetEvent;
    }

    public partial class EventHandler : Root
    {
        Boolean m_enabled;
        String m_eventName;
        String m_jadeEventMethodName;
        Delegate m_delegate;

        /// <summary>
        /// Marshalled as a single byte so native callers read and write a one-byte bool.
        /// </summary>
        public Boolean enabled
        {
            [return : MarshalAs(UnmanagedType.U1)]
            get 
            {
                return m_enabled;
            }
            [param : MarshalAs(UnmanagedType.U1)]
            set
            {
                m_enabled = value;
            }
        }

        public String jadeHandlerName
        {
            get 
            {
                return m_jadeEventMethodName;
            }
            set
            {
                m_jadeEventMethodName = value;
            }
        }

        public CDotNetObject m_eventSource;
        public String m_eventType;

        /// <summary>
        /// Does not hook the event; Initialize must be called once the source has a target.
        /// </summary>
        public EventHandler(CDotNetObject eventSource, String eventName)
        {
            m_eventSource = eventSource;
            m_eventName = eventName;
        }

        /// <summary>
        /// Forwards to the source proxy, so event callbacks take the same object or GUI route as
        /// their source.
        /// </summary>
        unsafe public override int CallBack(Int32 command, DskParam* pParam, DskParam* pRetn, String name, ShortDskObjectId* pOid)
        {
            return m_eventSource.CallBack(command, pParam, pRetn, name, pOid);
        }

        /// <summary>
        /// Builds a static void method whose parameters match the event's delegate, copies each
        /// argument into an object[], and calls CommonEventHandler(eventName, id, isControl, args);
        /// the delegate is kept in m_delegate so it can be removed later.
        /// </summary>
        public void CreateDynamicEventHandler()
        {
            EventInfo evInfo = m_eventSource.GetTarget().GetType().GetEvent(m_eventName);
            Type eventHandlerDelegateType = evInfo.EventHandlerType;
            Type[] delegateTypes = GetDelegateParameterTypes(eventHandlerDelegateType);
            Type[] methodArguments = new Type[4] { typeof(String), typeof(Int32), typeof(bool), typeof(object[]) };
            MethodInfo mi = typeof(EventHandler).GetMethod("CommonEventHandler", methodArguments);
            DynamicMethod staticDynamicMethod = new DynamicMethod("JadeDynamicMethodToCallCommonEventHandler", null, delegateTypes, typeof(EventHandler));

            ILGenerator staticIL = staticDynamicMethod.GetILGenerator();
            // Local 0 holds the argument array for the whole method.
            staticIL.DeclareLocal(typeof(object[]));

            Int32 argCount = delegateTypes.Length;
            staticIL.Emit(OpCodes.Ldc_I4, argCount);
            staticIL.Emit(OpCodes.Newarr, typeof(object));
            staticIL.Emit(OpCodes.Stloc_0);

            for (int i = 0; i < argCount; ++i)
            {
                // Ldarg_S takes a one-byte index, so System.Convert (not the namespace's own
                // Convert) throws OverflowException past 255 arguments.
                Byte index = System.Convert.ToByte(i);
                staticIL.Emit(OpCodes.Ldloc_0);
                staticIL.Emit(OpCodes.Ldc_I4, i);
                staticIL.Emit(OpCodes.Ldarg_S, index);
                // Value-type arguments must be boxed before Stelem_Ref can store them in an
                // object[].
                if (delegateTypes[i].IsValueType)
                    staticIL.Emit(OpCodes.Box, delegateTypes[i]);
                staticIL.Emit(OpCodes.Stelem_Ref);
            }


            // Push order matches CommonEventHandler's parameters: name, id, isControl, args.
            staticIL.Emit(OpCodes.Ldstr, m_eventName);

            // Exact type comparison, so only a CDotNetControl itself counts as a control here.
            bool isControl = m_eventSource.GetType() == typeof(CDotNetControl);
            staticIL.Emit(OpCodes.Ldc_I4, m_eventSource.GetDotNetId());

            staticIL.Emit(isControl ? OpCodes.Ldc_I4_1 : OpCodes.Ldc_I4_0);
            staticIL.Emit(OpCodes.Ldloc_0);
            staticIL.EmitCall(OpCodes.Call, mi, null);
            staticIL.Emit(OpCodes.Ret);

            m_delegate = staticDynamicMethod.CreateDelegate(eventHandlerDelegateType);

            evInfo.AddEventHandler(m_eventSource.GetTarget(), m_delegate);
        }

        public void Initialize()
        {
            CreateDynamicEventHandler();
        }

        /// <summary>
        /// Reads the delegate's Invoke signature; e.g. System.EventHandler yields [object,
        /// EventArgs].
        /// </summary>
        public Type[] GetDelegateParameterTypes(Type d)
        {
            if (d.BaseType != typeof(MulticastDelegate))
                Debug.Print("Not a delegate.");

            MethodInfo invoke = d.GetMethod("Invoke");
            if (invoke == null)
                Debug.Print("Not a delegate.");

            ParameterInfo[] parameters = invoke.GetParameters();
            Int32 nParams = parameters.Length;

            System.Type[] pts = new Type[nParams];
            for (int i = 0; i < nParams; ++i)
            {                 
                pts[i] = parameters[i].ParameterType;
            }
            return pts;
        }

        public Type GetDelegateReturnType(Type d)
        {
            if (d.BaseType != typeof(MulticastDelegate))
                Debug.Print("Not a delegate.");

            MethodInfo invoke = d.GetMethod("Invoke");
            if (invoke == null)
                Debug.Print("Not a delegate.");

            return invoke.ReturnType;
        }

        /// <summary>
        /// Needs the very delegate instance added in CreateDynamicEventHandler.
        /// </summary>
        public void RemoveDynamicEventHandler()
        {
            EventInfo evInfo = m_eventSource.GetTarget().GetType().GetEvent(m_eventName);
            evInfo.RemoveEventHandler(m_eventSource.GetTarget(), m_delegate);
        }

        /// <summary>
        /// pParam is a GCHandle turned into a pointer; its target must be an EventData. The handle
        /// is not freed here.
        /// </summary>
        unsafe public Int32 ThreadJump(DskHandle* hEvent, void* pParam)
        {
            IntPtr hParam = new IntPtr(pParam);
            GCHandle gch = GCHandle.FromIntPtr(hParam);
            EventData eventData = (EventData)gch.Target;
        
            /* call the actual managed event handler code - aka "do the work" */
            this.CommonEventHandlerPart2(eventData);
                                
            // Signalled after the work finishes, so the thread that queued the event can resume.
            eventData.autoResetEvent.Set();               
            
            return 0;
        }
    }
    #endregion // Event stuff

    #region CDotNetControl

    /// <summary>
    /// Proxy for a hosted System.Windows.Forms.Control.
    /// </summary>
    public class CDotNetControl : CDotNetObject
    {
        System.Windows.Forms.Control m_hostedWinFormsCtrl;

        public CDotNetControl(Int32 id) 
            : base(id)
        {
            // Sets the same id the base constructor already stored.
            SetDotNetId(id);
        }

        /// <summary>
        /// Registers under GetId(), which for controls is the stored id.
        /// </summary>
        override public void AddToIdMap()
        {
            Global.GetGlobals().g_ControlId2Proxy.Add(this.GetId(), this);
        }

        unsafe override public int CallBack(Int32 command, DskParam* pParam, DskParam* pRetn, string name, ShortDskObjectId* pOid)
        {            
            return Global.CallBackGui(GetId(), command, pParam, pRetn, name, pOid);
        }

        override public Int32 GetId()
        {
            return GetDotNetId();
        }

        public override int DotNetType()
        {
            return (Int32)DotNetTypes.E_CONTROL;
        }

        public override void RemoveFromIdMap()
        {
            Global.GetGlobals().g_ControlId2Proxy.Remove(GetId());
        }

        public override void SetTarget(Object obj)
        {
            base.SetTarget(obj);
            // Null when the target is not a Windows Forms control.
            m_hostedWinFormsCtrl = obj as System.Windows.Forms.Control;
        }

        public System.Windows.Forms.Control GetHostedControl()
        {
            return m_hostedWinFormsCtrl;
        }        
    };
    #endregion // CDotNetControl
}
