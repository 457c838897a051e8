/*
 * Drives the bridge from the host's side. It installs CallBack as Global's callback, wraps several
 * .NET objects in proxies, calls their members through DskParam lists, and exercises events, a
 * hosted WinForms button, and the colour, font and boxed-value readers. CallBack decodes and
 * prints every command. For E_THREAD_JUMP it also queues the id, name and value, so Main, acting
 * as JADE's thread, can take them and call ThreadJump. The order in Main matters: the callback is
 * set before any proxy can report, and the timer starts only after RegisterForEvent so Elapsed is
 * caught. All proxies are destroyed at the end, and the count still held in Global's tables is
 * printed.
 */
using System;
using System.Collections.Concurrent;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using JadeDotNet;

namespace JadeHost
{
    /// <summary>
    /// Plays the JADE runtime's part: hands Global its callback, creates proxies, calls them,
    /// and runs ThreadJump on its own thread when an event comes from another one.
    /// </summary>
    unsafe class Program
    {
        /// <summary>
        /// Shared converter, used both to build argument lists and to decode whatever comes back or
        /// reaches the callback.
        /// </summary>
        static readonly JadeDotNet.Convert s_conv = new JadeDotNet.Convert(null);
        /// <summary>
        /// Hands E_THREAD_JUMP data from CallBack, which can run on the timer's thread, to Main;
        /// Take blocks until one arrives.
        /// </summary>
        static readonly BlockingCollection<Object[]> s_jumps = new BlockingCollection<Object[]>();

        static Int32 CallBack(Int32 id, Int32 command, DskParam* pParam, DskParam* pRetn, String name, ShortDskObjectId* pOid, bool isGui)
        {
            // Decoded for every command. For E_THREAD_JUMP it is an Integer64 holding the event
            // data's GCHandle value, so it decodes as Int64, which is the cast Main relies on.
            Object value = s_conv.FromDskParam(pParam);
            Console.WriteLine("  JADE <- {0} proxy {1}{2} '{3}' {4}", (CallBackCommand)command, id, isGui ? " (gui)" : "", name, Describe(value));
            if (command == (Int32)CallBackCommand.E_THREAD_JUMP)
                s_jumps.Add(new Object[] { id, name, value });
            // Every command is answered with 0.
            return 0;
        }

        /// <summary>
        /// Recursive pretty-printer: Object[] prints in brackets, strings in quotes and null as the
        /// word null, so {"Append", "JADE "} prints as ["Append", "JADE "].
        /// </summary>
        static String Describe(Object value)
        {
            Object[] list = value as Object[];
            if (list != null)
                return "[" + String.Join(", ", Array.ConvertAll(list, Describe)) + "]";
            return value == null ? "null" : value is String ? "\"" + value + "\"" : value.ToString();
        }

        /// <summary>
        /// Binds a proxy to its target and gives it an oid of class 1 with the given instance
        /// number, which lets the object mapper resolve the target when it is passed as an
        /// argument.
        /// </summary>
        static CDotNetObject Create(CDotNetObject proxy, Object target, UInt64 instance)
        {
            proxy.SetTarget(target);
            proxy.SetJadeOid(new ManagedShortOid(1, instance));
            return proxy;
        }

        /// <summary>
        /// Packs the member name and arguments as one ParamList. The result is decoded only when rc
        /// is 0, because on failure Invoke returns before writing pRetn.
        /// </summary>
        static void Invoke(CDotNetObject proxy, params Object[] nameAndArgs)
        {
            DskParam pParams, pRetn;
            s_conv.ArrayToDskParam(nameAndArgs, &pParams);
            Int32 rc = proxy.Invoke(&pParams, &pRetn);
            Console.WriteLine("Invoke {0} -> rc {1}{2}", Describe(nameAndArgs), rc, rc == 0 ? ", " + Describe(s_conv.FromDskParam(&pRetn)) : "");
        }

        static void Main()
        {
            // Set before any proxy exists, so every error and event reaches CallBack.
            Global.GetGlobals().g_JadeCallBack = CallBack;

            CDotNetObject builder = Create(new CDotNetObject(1), new StringBuilder(), 1);
            CDotNetObject version = Create(new CDotNetObject(2), new Version(18, 0), 2);
            Invoke(builder, "Append", "JADE ");
            // The Version is not a value type the converter knows, so it crosses as its oid; this
            // resolves back to the same object only because Create gave the version proxy an oid.
            Invoke(builder, "Append", version.GetTarget());
            // Properties are reached through their accessor names; set_Capacity returns void,
            // which encodes as Null and prints as null.
            Invoke(builder, "set_Capacity", 64);
            Invoke(builder, "get_Length");
            // The builder now holds "JADE 18.0", so ToString(0, 4) gives "JADE" and get_Length
            // just above gives 9.
            Invoke(builder, "ToString", 0, 4);
            // No public instance method has this name, so Invoke reports DNE_MEMBER_NOT_FOUND
            // through E_REPORT_ERROR and rc is 3.
            Invoke(builder, "NoSuchMember");

            System.Timers.Timer timer = new System.Timers.Timer(50);
            // Fires once, so exactly one Elapsed event and one jump are expected.
            timer.AutoReset = false;
            CDotNetObject timerProxy = Create(new CDotNetObject(3), timer, 3);
            DskParam events;
            // Fills events with the names of the timer's public events; the first argument is not
            // read.
            timerProxy.ImplementedEvents(null, &events);
            Console.WriteLine("ImplementedEvents -> {0}", Describe(s_conv.FromDskParam(&events)));
            // Elapsed is raised on a thread-pool thread rather than this one, so the handler asks
            // for a thread jump instead of delivering directly.
            timerProxy.RegisterForEvent("Elapsed", "timerElapsed", true);
            timer.Start();
            // Blocks until CallBack queues the jump; meanwhile the timer thread waits on the event
            // data's AutoResetEvent.
            Object[] jump = s_jumps.Take();
            DskHandle hEvent = new DskHandle();
            Console.WriteLine("ThreadJump on JADE's thread");
            // jump[2] is the GCHandle value of the event data. ThreadJump runs here, on the thread
            // that created the proxy, which delivers the event and lets the waiting timer thread
            // go on.
            timerProxy.FindEvent((String)jump[1]).ThreadJump(&hEvent, (void*)new IntPtr((Int64)jump[2]));
            timerProxy.UnRegisterForEvent("Elapsed");

            Form form = new Form();
            Button button = new Button();
            button.Text = "Click";
            form.Controls.Add(button);
            form.Show();
            // Create returns CDotNetObject, so the cast back is needed. As a control, the proxy
            // sits in g_ControlId2Proxy and its callbacks carry the gui flag.
            CDotNetControl control = (CDotNetControl)Create(new CDotNetControl(4), button, 4);
            Console.WriteLine("GetHostedControl -> {0}", control.GetHostedControl());
            control.RegisterForEvent("Click", "buttonClicked", true);
            // PerformClick raises Click on this thread, which created the proxy, so the event is
            // delivered at once with no jump.
            button.PerformClick();
            control.EndAllEvents();

            UInt32 color;
            CDotNetObject orange = Create(new CDotNetObject(5), Color.Orange, 5);
            // The colour comes back as 0x00BBGGRR, so Orange (R 0xFF, G 0xA5, B 0x00) prints as
            // 0x0000A5FF.
            orange.GetColor(&color);
            Console.WriteLine("GetColor(Orange) -> 0x{0:X8}", color);
            String fontName = null;
            float size = 0;
            bool bold = false, italic = false, strikeout = false, underline = false;
            CDotNetObject font = Create(new CDotNetObject(6), new Font(FontFamily.GenericSerif, 10, FontStyle.Italic), 6);
            font.GetFont(ref fontName, ref size, ref bold, ref italic, ref strikeout, ref underline);
            Console.WriteLine("GetFont -> {0} {1}pt bold {2} italic {3}", fontName, size, bold, italic);
            DskParam boxed;
            CDotNetObject boxedProxy = Create(new CDotNetObject(7), 12.5m, 7);
            // A decimal target crosses as a Decimal value, not as an oid.
            boxedProxy.GetBoxed(&boxed);
            Console.WriteLine("GetBoxed(12.5m) -> {0}", Describe(s_conv.FromDskParam(&boxed)));

            foreach (CDotNetObject proxy in new CDotNetObject[] { builder, version, timerProxy, control, orange, font, boxedProxy })
                proxy.DestroyObject();
            form.Dispose();
            // Sums both proxy tables after every proxy has been destroyed.
            Console.WriteLine("Proxies left: {0}", Global.GetGlobals().g_Id2Proxy.Count + Global.GetGlobals().g_ControlId2Proxy.Count);
        }
    }
}
