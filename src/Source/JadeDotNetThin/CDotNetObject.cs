/*
 * Lets the host call members of a proxy's target, list the target's events and learn of failures.
 * Invoke decodes the ParamList, takes the first entry as the member name and the rest as
 * arguments, calls the target through reflection and encodes the result into pRetn. Each failure
 * goes through ReportError, which sends the error number and message to the host as E_REPORT_ERROR
 * via the proxy's own CallBack. Invoke then returns that number instead of 0.
 */
using System;
using System.Reflection;

namespace JadeDotNet
{
    public partial class CDotNetObject
    {
        #region Methods
        /// <summary>
        /// pParams: the member's name, then its arguments. Properties through their get_/set_ accessors.
        /// </summary>
        unsafe public Int32 Invoke(DskParam* pParams, DskParam* pRetn)
        {
            // Declared outside try so the handlers can report it. It stays null when decoding
            // fails before the name is read, which is why a conversion failure reports a null
            // item.
            String member = null;
            try
            {
                Convert conv = new Convert(pProcessAgent);
                Object[] args = (Object[])conv.FromDskParam(pParams);
                member = (String)args[0];
                // The name is dropped from the front, so a name-only list gives an empty argument
                // array.
                Object[] memberArgs = new Object[args.Length - 1];
                Array.Copy(args, 1, memberArgs, 0, memberArgs.Length);

                // InvokeMethod with Public and Instance binds only public instance methods, which
                // is why properties go through get_/set_. The overload is chosen from the runtime
                // argument types, so Append('c') binds to Append(Char).
                Object result = m_object.GetType().InvokeMember(member,
                    BindingFlags.InvokeMethod | BindingFlags.Public | BindingFlags.Instance, null, m_object, memberArgs);
                conv.ToDskParam(result, pRetn);
            }
            catch (MissingMemberException e)
            {
                // Also catches MissingMethodException, thrown when no public instance method by
                // that name accepts the arguments.
                return ReportError(e, BaseLib.Symbol.DNE_MEMBER_NOT_FOUND, member, null);
            }
            catch (DataConversionException e)
            {
                // Raised while decoding, for example by an argument oid that maps to no object.
                return ReportError(e, BaseLib.Symbol.DNE_CONVERT_FAILED, member, null);
            }
            catch (Exception e)
            {
                // Exceptions thrown inside the target arrive wrapped in TargetInvocationException,
                // so the inner one's message is reported; StringBuilder.ToString(-1, 1) ends here
                // as DNE_INVOKE_FAILED.
                return ReportError(e is TargetInvocationException ? e.InnerException : e, BaseLib.Symbol.DNE_INVOKE_FAILED, member, null);
            }
            return 0;
        }

        /// <summary>
        /// Returns the names of the target type's public events as a list of strings, for example
        /// ["Disposed"] for a Component; pParams is not read.
        /// </summary>
        unsafe public Int32 ImplementedEvents(DskParam* pParams, DskParam* pRetn)
        {
            EventInfo[] events = m_object.GetType().GetEvents();
            String[] names = new String[events.Length];
            for (Int32 i = 0; i < events.Length; ++i)
                names[i] = events[i].Name;

            new Convert(pProcessAgent).ArrayToDskParam(names, pRetn);
            return 0;
        }

        /// <summary>
        /// Tells JADE the error number, the item, and the exception's message (else pMessage); returns jadeError.
        /// </summary>
        unsafe public Int32 ReportError(Exception e, Int32 jadeError, String pItem, String pMessage)
        {
            DskParam param;
            new Convert(pProcessAgent).ArrayToDskParam(new Object[] { jadeError, e != null ? e.Message : pMessage }, &param);
            // pItem travels as the callback's name; no return parameter or oid is passed.
            CallBack((Int32)CallBackCommand.E_REPORT_ERROR, &param, null, pItem, null);
            return jadeError;
        }
        #endregion // Methods
    };
}
