/*
 * Routes a raised .NET event to the host. CommonEventHandler looks up the proxy by id in the
 * control or object table, then its handler for the event name, and drops the event when either is
 * missing or the handler is disabled. On the thread that created the proxy,
 * CommonEventHandlerPart2 delivers at once, sending the arguments as a ParamList with
 * E_DELIVER_EVENT under the JADE handler name. From any other thread, the event data is pinned in
 * a GCHandle, the handle's value is sent with E_THREAD_JUMP, and the raising thread blocks until
 * the AutoResetEvent is set.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace JadeDotNet
{
    public partial class EventHandler
    {
        /// <summary>
        /// Called by the dynamic method hooked to the .NET event.
        /// Off the proxy's creating thread, JADE is asked to come back on its own thread through ThreadJump.
        /// </summary>
        unsafe public static void CommonEventHandler(String eventName, Int32 id, bool isControl, object[] args)
        {
            CDotNetObject proxy = null;
            // Controls and plain objects live in separate tables, so isControl decides which table
            // the id is looked up in.
            if (isControl)
            {
                CDotNetControl control = null;
                Global.GetGlobals().g_ControlId2Proxy.TryGetValue(id, out control);
                proxy = control;
            }
            else
                Global.GetGlobals().g_Id2Proxy.TryGetValue(id, out proxy);

            EventHandler handler = (proxy == null) ? null : proxy.FindEvent(eventName);
            if (handler == null || !handler.enabled)
                return;

            EventData eventData = new EventData();
            eventData.obj = proxy;
            eventData.eventHandler = handler;
            eventData.eventName = eventName;
            eventData.id = id;
            eventData.guiEvent = isControl;
            eventData.args = args;

            // Same thread as the proxy's creator, so the event is delivered synchronously with no
            // jump and no wait.
            if (proxy.GetCreatingThread() == GetCurrentThreadId())
            {
                handler.CommonEventHandlerPart2(eventData);
                return;
            }

            eventData.autoResetEvent = new AutoResetEvent(false);
            // Pins eventData so its handle value can cross to the host as a plain Int64 and later
            // be turned back into this object.
            GCHandle gch = GCHandle.Alloc(eventData);
            try
            {
                DskParam param;
                new Convert(null).ToDskParam(GCHandle.ToIntPtr(gch).ToInt64(), &param);
                handler.CallBack((Int32)CallBackCommand.E_THREAD_JUMP, &param, null, eventName, null);
                // Waits with no timeout; the raising thread resumes only after the event is set.
                eventData.autoResetEvent.WaitOne();
            }
            finally
            {
                // Freed only after the wait, since the handle value must stay valid until the host
                // has used it.
                gch.Free();
            }
        }

        unsafe public void CommonEventHandlerPart2(EventData eventData)
        {
            DskParam param;
            new Convert(null).ArrayToDskParam(eventData.args, &param);
            // Uses this handler's CallBack and jadeHandlerName, so the host sees the JADE method
            // name, such as onFired, rather than the .NET event name.
            CallBack((Int32)CallBackCommand.E_DELIVER_EVENT, &param, null, jadeHandlerName, null);
        }
    }
}
