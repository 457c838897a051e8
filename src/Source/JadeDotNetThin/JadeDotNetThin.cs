using System;
using System.Runtime.InteropServices;


namespace JadeDotNet
{    
    /// <summary>
    /// The host's entry into JADE, handed to Global when JADE loads the library.
    /// </summary>
    unsafe public delegate Int32 JadeCallBack(Int32 id, Int32 command, DskParam* pParam, DskParam* pRetn, String name, ShortDskObjectId* pOid, bool isGui);

    /// <summary>
    /// Singleton holding the global proxy tables and the object mapper.
    /// </summary>
    public class Global
    {
        #region Members
        public readonly ObjectProxyTable g_Id2Proxy = new ObjectProxyTable();
        public readonly ControlProxyTable g_ControlId2Proxy = new ControlProxyTable();

        // bi-directional Synchronization - original object id token returned to Jade is managed by this collection
        public readonly Obj2Jom g_ObjectMapper;

        // the only joint to JADE, set by the host
        public JadeCallBack g_JadeCallBack;

        //Singleton Static Data
        private static Global m_oneAndOnly = new Global();
        public static Object syncObject = new System.Object();
        #endregion // Members

        #region Methods
        /// <summary>
        /// Private constructor. The single instance is created by the static field initialiser.
        /// </summary>
        private Global()
        {
            g_ObjectMapper = new Obj2Jom();
        }
        public static Global GetGlobals()
        {
            return m_oneAndOnly;
        }
        unsafe public static Int32 CallBack(Int32 id, Int32 command, DskParam* pParam, DskParam* pRetn, String name, ShortDskObjectId* pOid)
        {
            // g_JadeCallBack must be set by the host before the first callback. A null delegate
            // throws NullReferenceException. Non-GUI callbacks pass isGui false.
            return m_oneAndOnly.g_JadeCallBack(id, command, pParam, pRetn, name, pOid, false);
        }
        unsafe public static Int32 CallBackGui(Int32 id, Int32 command, DskParam* pParam, DskParam* pRetn, String name, ShortDskObjectId* pOid)
        {
            return m_oneAndOnly.g_JadeCallBack(id, command, pParam, pRetn, name, pOid, true);
        }
        public static void Log(String line)
        {
            System.Diagnostics.Trace.WriteLine(line);
        }
        #endregion // Methods
    };

    /// <summary>
    /// This is a marshaling class that translates between .NET flavor of String and pointer to null terminated ANSI string.
    /// </summary>
    public class StringConverter : IDisposable
    {
        IntPtr globalHeap;
        IntPtr ptrStr;
        String sysStr;

        /// <summary>
        /// Char* converted to System.String
        /// </summary>
        /// <param name="pStr">Character*</param>
        public unsafe StringConverter(sbyte* pStr)
        {
            // Wraps a caller-owned pointer. globalHeap stays zero, so Dispose frees nothing, and
            // FreeCoTaskMem ignores IntPtr.Zero.
            ptrStr = (IntPtr)pStr;
            // A null pointer yields a null string.
            sysStr = Marshal.PtrToStringAnsi(ptrStr);
        }

        /// <summary>
        /// System.String converted to Character*
        /// </summary>
        /// <param name="str">System.String</param>
        public StringConverter(String str)
        {
            sysStr = str;
            // Allocates unmanaged memory that this instance owns until Dispose. A null string
            // gives IntPtr.Zero.
            globalHeap = Marshal.StringToCoTaskMemAnsi(str);
            ptrStr = globalHeap;
        }

        /// <summary>
        /// converts a Character* into System.String
        /// this is a static member/function
        /// </summary>
        /// <param name="pInStr"></param>
        /// <returns></returns>
        public static unsafe String CharacterToString(sbyte* pInStr)
        {
            return Marshal.PtrToStringAnsi((IntPtr)pInStr);
        }

        // return the pointer to the ANSI character array
        public unsafe sbyte* AsCharacter()
        {
            // For the String constructor, the pointer is valid only until Dispose. ptrStr is not
            // cleared when it is freed.
            return (sbyte*)ptrStr;
        }

        public String AsString()
        {
            return sysStr;
        }

        /// <summary>
        /// There is no finalizer, so the allocation is freed only if Dispose is called.
        /// </summary>
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                Marshal.FreeCoTaskMem(globalHeap);
                // Zeroing makes a second Dispose harmless.
                globalHeap = IntPtr.Zero;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    };
}
