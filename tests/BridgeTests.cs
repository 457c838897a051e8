/*
 * Tests the bridge end to end, with the test class playing the host. The constructor installs
 * CallBack in Global, which decodes each callback's parameter and records it with the calling
 * thread's id, and also queues thread jumps so a test can wait for them. Proxy wraps a target with
 * a fresh id from a shared counter and an oid of class 7 whose instance is that id. Invoke packs a
 * member name and arguments the way the host would. The tests cover proxy registration and
 * destruction, error reporting, member calls and conversions, the colour, font and boxed readers,
 * and event delivery on one thread, across threads and for a hosted control.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using JadeDotNet;
using Xunit;

namespace JadeDotNet.Tests
{
    /// <summary>
    /// Plays JADE: hands Global its callback and records what reaches it.
    /// </summary>
    unsafe public class BridgeTests
    {
        /// <summary>
        /// One recorded callback; ThreadId lets tests check which thread made the call.
        /// </summary>
        public class Call
        {
            public Int32 Id;
            public CallBackCommand Command;
            public String Name;
            public Object Value;
            public bool IsGui;
            public Int32 ThreadId;
        }

        /// <summary>
        /// Raise invokes Fired directly, so it needs at least one subscriber at the moment it
        /// fires.
        /// </summary>
        public class Source
        {
            public event Action<Int32, String> Fired;
            public void Raise(Int32 n, String s)
            {
                Fired(n, s);
            }
        }

        /// <summary>
        /// Dispose throws, to drive DestroyObject's failure path.
        /// </summary>
        class FailingDisposable : IDisposable
        {
            public void Dispose()
            {
                throw new InvalidOperationException("cannot dispose");
            }
        }

        /// <summary>
        /// Static and advanced with Interlocked, so ids stay unique across test instances and never
        /// collide in Global's shared tables.
        /// </summary>
        static Int32 s_nextId = 1000;
        /// <summary>
        /// Locked when written, because event callbacks can arrive on another thread.
        /// </summary>
        readonly List<Call> m_calls = new List<Call>();
        /// <summary>
        /// Receives only E_THREAD_JUMP calls; Take blocks the test until the raising thread has
        /// asked for one.
        /// </summary>
        readonly BlockingCollection<Call> m_jumps = new BlockingCollection<Call>();
        readonly Convert m_conv = new Convert(null);

        public BridgeTests()
        {
            // xUnit builds a new instance for each test, so every test installs its own CallBack
            // and starts with empty records.
            Global.GetGlobals().g_JadeCallBack = CallBack;
        }

        Int32 CallBack(Int32 id, Int32 command, DskParam* pParam, DskParam* pRetn, String name, ShortDskObjectId* pOid, bool isGui)
        {
            // The thread id is recorded so the cross-thread test can compare the delivering thread
            // with its own.
            Call call = new Call { Id = id, Command = (CallBackCommand)command, Name = name, Value = m_conv.FromDskParam(pParam),
                IsGui = isGui, ThreadId = Thread.CurrentThread.ManagedThreadId };
            lock (m_calls)
                m_calls.Add(call);
            if (call.Command == CallBackCommand.E_THREAD_JUMP)
                m_jumps.Add(call);
            return 0;
        }

        static CDotNetObject Proxy(Object target)
        {
            // Interlocked.Increment returns the new value, so the first proxy gets id 1001.
            CDotNetObject proxy = new CDotNetObject(Interlocked.Increment(ref s_nextId));
            proxy.SetTarget(target);
            // Using the proxy id as the instance number keeps every oid distinct.
            proxy.SetJadeOid(new ManagedShortOid(7, (UInt64)proxy.GetId()));
            return proxy;
        }

        Object Invoke(CDotNetObject proxy, out Int32 rc, params Object[] nameAndArgs)
        {
            DskParam pParams, pRetn;
            m_conv.ArrayToDskParam(nameAndArgs, &pParams);
            rc = proxy.Invoke(&pParams, &pRetn);
            // pRetn is decoded only on success, since a failed Invoke leaves it unwritten.
            return rc == 0 ? m_conv.FromDskParam(&pRetn) : null;
        }

        #region Proxies and errors

        [Fact]
        public void DestroyObjectDisposesTargetAndForgetsIt()
        {
            MemoryStream target = new MemoryStream();
            CDotNetObject proxy = Proxy(target);
            // Read before DestroyObject, so the oid can be looked up again once the mapping is
            // gone.
            ManagedShortOid oid = Global.GetGlobals().g_ObjectMapper.Get(target);
            Assert.Same(proxy, Global.GetGlobals().g_Id2Proxy[proxy.GetId()]);
            Assert.Equal((Int32)DotNetTypes.E_OBJECT, proxy.DotNetType());
            ManagedShortOid otherThreadOid = default(ManagedShortOid);
            // The same oid built on another thread must still resolve to the target, showing the
            // mapping does not depend on the thread.
            Thread other = new Thread(() => otherThreadOid = new ManagedShortOid(7, (UInt64)proxy.GetId()));
            other.Start();
            other.Join();
            Assert.Same(target, Global.GetGlobals().g_ObjectMapper.Get(otherThreadOid));

            proxy.DestroyObject();

            Assert.False(Global.GetGlobals().g_Id2Proxy.ContainsKey(proxy.GetId()));
            Assert.Null(Global.GetGlobals().g_ObjectMapper.Get(oid));
            // A disposed MemoryStream reports CanRead false, which shows DestroyObject disposed
            // the target.
            Assert.False(target.CanRead);

            // A proxy never given an oid is still disposed on destroy, and no error is reported.
            MemoryStream withoutOid = new MemoryStream();
            CDotNetObject unmapped = new CDotNetObject(Interlocked.Increment(ref s_nextId));
            unmapped.SetTarget(withoutOid);
            unmapped.DestroyObject();
            Assert.False(withoutOid.CanRead);
            Assert.Empty(m_calls);
        }

        [Fact]
        public void DestroyObjectReportsFailedDispose()
        {
            Proxy(new FailingDisposable()).DestroyObject();

            Call call = Assert.Single(m_calls);
            Assert.Equal(CallBackCommand.E_REPORT_ERROR, call.Command);
            // The reported value is the error number followed by the exception's message.
            Assert.Equal(new Object[] { BaseLib.Symbol.DNE_DESTROY_FAILED, "cannot dispose" }, call.Value);
        }

        [Fact]
        public void ReportErrorReachesHostThroughOwnCallBack()
        {
            CDotNetObject obj = Proxy(new Object());
            CDotNetControl control = new CDotNetControl(Interlocked.Increment(ref s_nextId));

            // The two-argument ReportError returns its number; each call carries its own proxy id,
            // and the control's call carries the gui flag.
            Assert.Equal(42, obj.ReportError(42, "item"));
            Assert.Equal(43, control.ReportError(43, "control item"));

            Assert.Equal(new[] { obj.GetId(), control.GetId() }, m_calls.ConvertAll(c => c.Id));
            Assert.Equal(new[] { "item", "control item" }, m_calls.ConvertAll(c => c.Name));
            Assert.Equal(new[] { false, true }, m_calls.ConvertAll(c => c.IsGui));
            // With no exception, the message part is null.
            Assert.Equal(new Object[] { 42, null }, m_calls[0].Value);
        }

        #endregion

        #region Calls and values

        [Fact]
        public void InvokeConvertsArgumentsAndResults()
        {
            StringBuilder builder = new StringBuilder("ab");
            CDotNetObject proxy = Proxy(builder);
            Version version = new Version(1, 2);
            // Registers the version's oid so it can be passed as an argument below.
            Proxy(version);
            Int32 rc;

            // Append returns the builder itself, which crosses as its oid and decodes to the same
            // instance.
            Assert.Same(builder, Invoke(proxy, out rc, "Append", 'c'));
            Assert.Same(builder, Invoke(proxy, out rc, "Append", version));
            // "ab" plus 'c' plus "1.2" gives "abc1.2", and ToString(1, 3) is "bc1".
            Assert.Equal("bc1", Invoke(proxy, out rc, "ToString", 1, 3));
            // set_Length returns void and so decodes as null; it truncates the builder to "abc1".
            Assert.Null(Invoke(proxy, out rc, "set_Length", 4));
            Assert.Equal(4, Invoke(proxy, out rc, "get_Length"));
            Assert.Equal("abc1", builder.ToString());
            // Successful calls make no callbacks.
            Assert.Empty(m_calls);
        }

        [Fact]
        public void InvokeReportsFailures()
        {
            CDotNetObject proxy = Proxy(new StringBuilder());
            Int32 rc;

            Invoke(proxy, out rc, "NoSuchMember");
            Assert.Equal(BaseLib.Symbol.DNE_MEMBER_NOT_FOUND, rc);
            // The ArgumentOutOfRangeException from inside ToString arrives wrapped in
            // TargetInvocationException and maps to DNE_INVOKE_FAILED.
            Invoke(proxy, out rc, "ToString", -1, 1);
            Assert.Equal(BaseLib.Symbol.DNE_INVOKE_FAILED, rc);
            DskParam pParams, pRetn;
            // The second entry's oid is then rewritten to class 99, which no object maps to, so
            // decoding the arguments fails with DNE_CONVERT_FAILED.
            m_conv.ArrayToDskParam(new Object[] { "Append", new Object() }, &pParams);
            ((DskParam*)pParams.pValue)[1].oid.classNo = 99;
            Assert.Equal(BaseLib.Symbol.DNE_CONVERT_FAILED, proxy.Invoke(&pParams, &pRetn));

            // The conversion failure happens before the member name is read, so its report has a
            // null name.
            Assert.Equal(new[] { "NoSuchMember", "ToString", null }, m_calls.ConvertAll(c => c.Name));
            Assert.All(m_calls, c => Assert.Equal(CallBackCommand.E_REPORT_ERROR, c.Command));
        }

        [Fact]
        public void ImplementedEventsListsTargetEvents()
        {
            DskParam pRetn;
            Assert.Equal(0, Proxy(new System.ComponentModel.Component()).ImplementedEvents(null, &pRetn));
            // Component's only public event is Disposed.
            Assert.Equal(new Object[] { "Disposed" }, m_conv.FromDskParam(&pRetn));
        }

        [Fact]
        public void GetBoxedReturnsValues()
        {
            DateTime now = DateTime.Now;
            // Each of these crosses as a value rather than an oid, so equality holds: text, a
            // timestamp by its ticks, bytes copied back out, and a decimal.
            foreach (Object value in new Object[] { "text", now, new byte[] { 1, 2, 3 }, 2.5m })
            {
                DskParam dp;
                Assert.Equal(0, Proxy(value).GetBoxed(&dp));
                Assert.Equal(value, m_conv.FromDskParam(&dp));
            }
            DskParam notValue;
            // A plain object has no value form, so GetBoxed refuses it.
            Assert.Equal(BaseLib.Symbol.DNE_CONVERT_FAILED, Proxy(new Object()).GetBoxed(&notValue));
        }

        [Fact]
        public void GetColorAndFontReadTheirTarget()
        {
            UInt32 color;
            // The colour is packed as 0x00BBGGRR, so R 0x11, G 0x22, B 0x33 gives 0x00332211.
            Assert.Equal(0, Proxy(Color.FromArgb(0x11, 0x22, 0x33)).GetColor(&color));
            Assert.Equal(0x00332211u, color);

            Font font = new Font(FontFamily.GenericSansSerif, 12, FontStyle.Bold | FontStyle.Underline);
            String name = null;
            float size = 0;
            // italic and strikeout start as true, so the assertions show that GetFont overwrites
            // every flag.
            bool bold = false, italic = true, strikeout = true, underline = false;
            CDotNetObject fontProxy = Proxy(font);
            Assert.Equal(0, fontProxy.GetFont(ref name, ref size, ref bold, ref italic, ref strikeout, ref underline));
            Assert.Equal(font.Name, name);
            Assert.Equal(new[] { 12f }, new[] { size });
            Assert.Equal(new[] { true, false, false, true }, new[] { bold, italic, strikeout, underline });

            // Each reader rejects the other's target type with DNE_CONVERT_FAILED.
            Assert.Equal(BaseLib.Symbol.DNE_CONVERT_FAILED, fontProxy.GetColor(&color));
            Assert.Equal(BaseLib.Symbol.DNE_CONVERT_FAILED, Proxy(Color.Red).GetFont(ref name, ref size, ref bold, ref italic, ref strikeout, ref underline));
        }

        [Fact]
        public void StringConverterRoundTripsAnsiStrings()
        {
            // Round-trips through the ANSI char* form used for String params.
            using (StringConverter conv = new StringConverter("JADE text"))
                Assert.Equal("JADE text", StringConverter.CharacterToString(conv.AsCharacter()));
        }

        #endregion

        #region Events

        [Fact]
        public void EventsReachHandlerWhileRegisteredAndEnabled()
        {
            Source source = new Source();
            CDotNetObject proxy = Proxy(source);

            proxy.RegisterForEvent("Fired", "onFired", true);
            source.Raise(1, "one");
            // Registering again with false disables the handler, so event 2 is dropped.
            proxy.RegisterForEvent("Fired", "onFired", false);
            source.Raise(2, "disabled");
            proxy.RegisterForEvent("Fired", "onFired", true);
            source.Raise(3, "three");
            // After UnRegisterForEvent, and EndAllEvents on the fresh registration, no handler
            // remains, so event 4 is not delivered.
            proxy.UnRegisterForEvent("Fired");
            proxy.RegisterForEvent("Fired", "onFired", true);
            proxy.EndAllEvents();
            // An empty subscriber keeps Fired non-null, so Raise does not throw once the bridge
            // has unhooked.
            source.Fired += (n, s) => { };
            source.Raise(4, "unregistered");

            Assert.All(m_calls, c => Assert.Equal(CallBackCommand.E_DELIVER_EVENT, c.Command));
            Assert.All(m_calls, c => Assert.Equal("onFired", c.Name));
            // Only events 1 and 3 arrive, each as its argument list.
            Assert.Equal(new Object[] { new Object[] { 1, "one" }, new Object[] { 3, "three" } }, m_calls.ConvertAll(c => c.Value));
        }

        [Fact]
        public void EventFromOtherThreadArrivesThroughThreadJump()
        {
            Source source = new Source();
            CDotNetObject proxy = Proxy(source);
            proxy.RegisterForEvent("Fired", "onFired", true);
            // Raised on a new thread rather than the proxy's creating thread, so the handler asks
            // for a thread jump and blocks.
            Thread raiser = new Thread(() => source.Raise(5, "elsewhere"));
            raiser.Start();

            Call jump = m_jumps.Take();
            Assert.Equal("Fired", jump.Name);
            DskHandle hEvent = new DskHandle();
            // The jump's value is the GCHandle value as Int64. ThreadJump on the test thread
            // delivers the event and releases the raiser.
            proxy.FindEvent(jump.Name).ThreadJump(&hEvent, (void*)new IntPtr((Int64)jump.Value));

            // A bounded join makes a missed release fail instead of hang.
            Assert.True(raiser.Join(5000));
            // m_calls[0] is the thread jump and m_calls[1] the delivery.
            Call delivered = m_calls[1];
            Assert.Equal(CallBackCommand.E_DELIVER_EVENT, delivered.Command);
            Assert.Equal(new Object[] { 5, "elsewhere" }, delivered.Value);
            // Delivery ran on the test thread, the one that created the proxy.
            Assert.Equal(Thread.CurrentThread.ManagedThreadId, delivered.ThreadId);
        }

        [Fact]
        public void HostedButtonClickReachesHostThroughCallBackGui()
        {
            using (Form form = new Form())
            {
                Button button = new Button();
                form.Controls.Add(button);
                // Shown so that PerformClick actually raises Click.
                form.Show();
                CDotNetControl control = new CDotNetControl(Interlocked.Increment(ref s_nextId));
                control.SetTarget(button);
                control.SetJadeOid(new ManagedShortOid(8, (UInt64)control.GetId()));
                // A CDotNetControl is registered in the control table rather than in g_Id2Proxy.
                Assert.Same(control, Global.GetGlobals().g_ControlId2Proxy[control.GetId()]);
                Assert.Same(button, control.GetHostedControl());

                control.RegisterForEvent("Click", "onClick", true);
                button.PerformClick();

                Call call = Assert.Single(m_calls);
                Assert.True(call.IsGui);
                Assert.Equal("onClick", call.Name);
                // Click's first argument is the sender, which crosses as an oid and decodes back
                // to the button because SetJadeOid mapped it.
                Assert.Same(button, ((Object[])call.Value)[0]);
            }
        }

        #endregion
    }
}
