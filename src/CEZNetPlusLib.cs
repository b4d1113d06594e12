/*
 * Wraps a native CEZNetPlus object, held in unmanaged memory the constructor allocates, behind a
 * managed class whose properties and methods forward to it. Most methods copy the native pointer
 * and return -311 if it is null, or -220 if a managed exception is caught; otherwise they return
 * the native result unchanged. Start turns two private callbacks into function pointers, keeps the
 * delegates alive with GCHandles and hands the pointers to the native Start. The native side then
 * calls OnFireEvent and OnFireMsg, which raise the public OnEZNetEvent and OnEZNetMsg handlers.
 * Stop and Dispose both call into native code first and free the handles afterwards.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

namespace EZNetPlusCS
{
    /// <summary>
    /// Signature of the public event handlers. When OnFireEvent raises them, pMyClass receives
    /// m_ipEvent, the bridge function pointer, not a pointer to this object.
    /// </summary>
    public delegate void ON_EZNET_EVENT(IntPtr pMyClass, short nEventId, Int32 lParam);

    /// <summary>
    /// Signature of the public message handlers. When OnFireMsg raises them, pMyClass receives
    /// m_ipMsg.
    /// </summary>
    public delegate void ON_EZNET_MSG(IntPtr pMyClass, Int32 lMsgId);

    /// <summary>
    /// Owns one natively constructed CEZNetPlus for its whole life. The pointer stays non-null from
    /// construction until ReleaseNative, and every wrapper method checks for null before using it.
    /// </summary>
    public class CEZNetPlusLib : IDisposable
    {
        // Bridge delegate types handed to the native Start as function pointers
        private delegate void ON_FIRE_EVENT(short nEventId, int lParam);

        /// <summary>
        /// Native code calls this when it delivers a message id; it maps onto OnFireMsg.
        /// </summary>
        private delegate void ON_FIRE_MSG(int lMsgId);

        // Internal Class Instance
        private unsafe CEZNetPlus* m_pNet = null;

        // Internal Bridge Function Class Types
        private ON_EZNET_EVENT m_onEvent = null;

        /// <summary>
        /// Combined multicast list for OnEZNetMsg. It is changed only under the synchronized
        /// add/remove accessors and read through a local copy.
        /// </summary>
        private ON_EZNET_MSG m_onMsg = null;

        // Internal Bridge Function Pointer Variables
        private IntPtr m_ipEvent = IntPtr.Zero;

        /// <summary>
        /// Set in Start and passed on as the pMyClass argument of every OnEZNetMsg call. It holds a
        /// value only while the matching GCHandle keeps the delegate alive.
        /// </summary>
        private IntPtr m_ipMsg = IntPtr.Zero;

        // Internal Bridge Function Delegates
        private GCHandle m_hDelHandleForEvent;

        /// <summary>
        /// Both handles are allocated together in Start and freed together in Stop or
        /// ReleaseNative.
        /// </summary>
        private GCHandle m_hDelHandleForMsg;

        /// <summary>
        /// Started flag, 0 or 1. Start sets it to 1 and Stop clears it; both return -311 when it
        /// already holds the state they would set, so Start cannot run twice and Stop cannot run
        /// before Start.
        /// </summary>
        private int m_bStarted = 0;

        /// <summary>
        /// Builds the native object in place: raw unmanaged memory the size of CEZNetPlus is
        /// allocated, then its Ctor runs on that memory. AllocHGlobal does not zero the block, so
        /// Ctor is the only initialisation it gets.
        /// </summary>
        unsafe public CEZNetPlusLib()
        {
            CEZNetPlus* created = (CEZNetPlus*)Marshal.AllocHGlobal(sizeof(CEZNetPlus));
            bool constructed = false;
            try
            {
                // If Ctor throws, constructed stays false, the finally block frees the block, and
                // the exception leaves the constructor, so no instance ever holds a half-built
                // pointer.
                created->Ctor();
                constructed = true;
            }
            finally
            {
                if (!constructed)
                {
                    Marshal.FreeHGlobal((IntPtr)created);
                }
            }
            // The pointer is published only after Ctor succeeds. set_Mode(1) is the first native
            // call made on the finished object.
            m_pNet = created;
            m_pNet->set_Mode(1);
            m_bStarted = 0;
            return;
        }

        /// <summary>
        /// Only the disposing path releases anything; a call with false does nothing, so the native
        /// object and handles are released only through Dispose().
        /// </summary>
        unsafe protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                ReleaseNative();
            }
        }
 
        /// <summary>
        /// Order matters: Dtor runs on the memory before FreeHGlobal returns it. m_pNet is then set
        /// to null, so a second Dispose skips the native part and later wrapper calls return -311.
        /// </summary>
        unsafe private void ReleaseNative()
        {
            CEZNetPlus* pUse = m_pNet;
            if (pUse != null)
            {
                pUse->Dtor();
                Marshal.FreeHGlobal((IntPtr)pUse);
                m_pNet = null;
            }
            // The handles are freed only after Dtor, which stops a started instance, so no
            // callback can reach a collected delegate. IsAllocated is checked because the handles
            // may never have been allocated, or may already have been freed by Stop. Freeing an
            // unallocated GCHandle throws.
            if (m_hDelHandleForEvent.IsAllocated)
            {
                m_hDelHandleForEvent.Free();
            }
            if (m_hDelHandleForMsg.IsAllocated)
            {
                m_hDelHandleForMsg.Free();
            }
        }

        /// <summary>
        /// The properties dereference m_pNet directly with no null check and no try/catch, so they
        /// may be used only while the native object exists, that is before Dispose.
        /// </summary>
        unsafe public short DeviceID
        {
            get
            {
                return m_pNet->get_DeviceID();
            }
            set
            {
                m_pNet->put_DeviceID(value);
                return;
            }
        }

        unsafe public short Port
        {
            get
            {
                return m_pNet->get_Port();
            }
            set
            {
                m_pNet->put_Port(value);
                return;
            }
        }
        unsafe public short PassiveMode
        {
            get
            {
                return m_pNet->get_PassiveMode();
            }
            set
            {
                m_pNet->put_PassiveMode(value);
                return;
            }
        }
        unsafe public short RetryCount
        {
            get
            {
                return m_pNet->get_RetryCount();
            }
            set
            {
                m_pNet->put_RetryCount(value);
                return;
            }
        }
        unsafe public short LinkTestInterval
        {
            get
            {
                return m_pNet->get_LinkTestInterval();
            }
            set
            {
                m_pNet->put_LinkTestInterval(value);
                return;
            }
        }
        /// <summary>
        /// ReplyTimeout, ConnectSeparationTimeout, ControlTimeout, ConnectTimeout and
        /// IntercharTimeout read and write the native T3, T5, T6, T7 and T8 values in that order.
        /// The names differ only on the managed side.
        /// </summary>
        unsafe public short ReplyTimeout
        {
            get
            {
                return m_pNet->get_T3();
            }
            set
            {
                m_pNet->put_T3(value);
                return;
            }
        }
        unsafe public short ConnectSeparationTimeout
        {
            get
            {
                return m_pNet->get_T5();
            }
            set
            {
                m_pNet->put_T5(value);
                return;
            }
        }
        unsafe public short ControlTimeout
        {
            get
            {
                return m_pNet->get_T6();
            }
            set
            {
                m_pNet->put_T6(value);
                return;
            }
        }
        unsafe public short ConnectTimeout
        {
            get
            {
                return m_pNet->get_T7();
            }
            set
            {
                m_pNet->put_T7(value);
                return;
            }
        }
        unsafe public short IntercharTimeout
        {
            get
            {
                return m_pNet->get_T8();
            }
            set
            {
                m_pNet->put_T8(value);
                return;
            }
        }
        /// <summary>
        /// Returns "" both when the object is disposed and when a managed exception occurs, so a
        /// caller cannot tell those cases apart from an empty address.
        /// </summary>
        unsafe public string GetIP()
        {
            try
            {
                CEZNetPlus* pUse = m_pNet;
                if (pUse == null)
                {
                    return "";
                }
                // The native GetIP returns a buffer that this wrapper releases as a BSTR. The text
                // is copied into a managed string first, because the buffer is not valid after
                // FreeBSTR.
                char* pi = pUse->GetIP();
                string str = new string(pi);
                Marshal.FreeBSTR((IntPtr)pi);
                return str;
            }
            catch (Exception expt)
            {
                System.Console.WriteLine("GetIP() : Exception=" + expt.Message);
                return "";
            }
        }

        /// <summary>
        /// Void wrapper like SetFormatCheck. The string is pinned only for the call, so the native
        /// SetIP copies it.
        /// </summary>
        unsafe public void SetIP(string strIP)
        {
            try
            {
                CEZNetPlus* pUse = m_pNet;
                if (pUse == null)
                {
                    return;
                }
                // fixed pins the string only for the duration of the native call. A null strIP
                // gives a null pointer, which is passed to the native SetIP as is.
                fixed (char* pi = strIP)
                {
                    pUse->SetIP(pi);
                }
            }
            catch (Exception expt)
            {
                System.Console.WriteLine("SetIP() : Exception=" + expt.Message);
            }
        }
        

        public event ON_EZNET_EVENT OnEZNetEvent
        {
            // Synchronized on an instance accessor locks this object, so concurrent add and remove
            // calls cannot lose one another's Combine or Remove.
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                m_onEvent = (ON_EZNET_EVENT)Delegate.Combine(m_onEvent, value);

            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                m_onEvent = (ON_EZNET_EVENT)Delegate.Remove(m_onEvent, value);
            }
        }

        protected void raise_OnEZNetEvent(IntPtr pMyClass, short nEventId, Int32 lParam)
        {
            // Copying the field to a local means a concurrent remove that sets m_onEvent to null
            // cannot cause a null call between the check and the invoke.
            ON_EZNET_EVENT onEzNetEvent = this.m_onEvent;
            if (onEzNetEvent != null)
            {
                onEzNetEvent(pMyClass, nEventId, lParam);
            }
        }

        public event ON_EZNET_MSG OnEZNetMsg
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                m_onMsg = (ON_EZNET_MSG)Delegate.Combine(m_onMsg, value);
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                m_onMsg = (ON_EZNET_MSG)Delegate.Remove(m_onMsg, value);
            }
        }

        /// <summary>
        /// Same snapshot-then-invoke pattern as raise_OnEZNetEvent, for the message handlers.
        /// </summary>
        protected void raise_OnEZNetMsg(IntPtr pMyClass, Int32 lMsgId)
        {
            ON_EZNET_MSG onEzNetMsg = this.m_onMsg;
            if (onEzNetMsg != null)
            {
                onEzNetMsg(pMyClass, lMsgId);
            }
        }

        /// <summary>
        /// Returns -311 when the native object is gone or when the instance is already started.
        /// Otherwise it keeps the bridge delegates alive and returns the native Start result.
        /// </summary>
        unsafe public int Start()
        {
            try
            {
                CEZNetPlus* pUse = m_pNet;
                if (pUse == null)
                {
                    return -311;
                }
                if (m_bStarted != 0)
                {
                    return -311;
                }
                // The delegates are newly created on every Start. The local variables alone would
                // not keep them alive once Start returns, and native code keeps calling through
                // the function pointers, so GCHandle.Alloc roots them until Stop or ReleaseNative
                // frees the handles.
                ON_FIRE_EVENT onFireEvent = new ON_FIRE_EVENT(OnFireEvent);
                ON_FIRE_MSG onFireMsg = new ON_FIRE_MSG(OnFireMsg);
                m_hDelHandleForEvent = GCHandle.Alloc(onFireEvent);
                m_hDelHandleForMsg = GCHandle.Alloc(onFireMsg);
                m_ipEvent = Marshal.GetFunctionPointerForDelegate(onFireEvent);
                m_ipMsg = Marshal.GetFunctionPointerForDelegate(onFireMsg);
                // The flag is set whatever value the native Start returns, so even a failed native
                // start counts as started: Stop must be called before Start can run again.
                int result = pUse->Start(m_ipEvent, m_ipMsg);
                m_bStarted = 1;
                return result;
            }
            catch (Exception expt)
            {
                // An exception thrown before the flag is set returns -220 with m_bStarted still 0.
                System.Console.WriteLine("Start() : Exception=" + expt.Message);
                return -220;
            }
        }

        /// <summary>
        /// Unlike most wrappers, Stop has no try/catch, so an exception from the native Stop or
        /// from GCHandle.Free reaches the caller. In that case the flag stays 1.
        /// </summary>
        unsafe public int Stop()
        {
            CEZNetPlus* pUse = m_pNet;
            if (pUse == null)
            {
                return -311;
            }
            if (m_bStarted == 0)
            {
                return -311;
            }
            // The native Stop runs before the handles are freed: once it returns, no callback is
            // running or to come, so none can reach a collected delegate.
            int result = pUse->Stop();
            m_hDelHandleForEvent.Free();
            m_hDelHandleForMsg.Free();
            // The handles are released first, and only then is a full collection forced.
            GC.Collect();
            // Clearing the flag lets a later Start create fresh delegates and handles.
            m_bStarted = 0;
            return result;
        }

        /// <summary>
        /// Template for the int wrappers that follow: -311 means the native object is gone, -220
        /// means a managed exception was caught and logged to the console, and any other value is
        /// the native result. A native result that is itself -311 or -220 cannot be told apart from
        /// these.
        /// </summary>
        unsafe public int CreateMsg(short nStream, short nFunction, short nWbit)
        {
            try
            {
                CEZNetPlus* pUse = m_pNet;
                if (pUse == null)
                {
                    return -311;
                }
                return pUse->CreateMsg(nStream, nFunction, nWbit);
            }
            catch (Exception expt)
            {
                System.Console.WriteLine("CreateMsg() : Exception=" + expt.Message);
                return -220;
            }
        }

        /// <summary>
        /// Same pattern as CreateMsg, forwarding a message id to the native CreateReplyMsg.
        /// </summary>
        unsafe public int CreateReplyMsg(Int32 lMsgId)
        {
            try
            {
                CEZNetPlus* pUse = m_pNet;
                if (pUse == null)
                {
                    return -311;
                }
                return pUse->CreateReplyMsg(lMsgId);
            }
            catch (Exception expt)
            {
                System.Console.WriteLine("CreateReplyMsg() : Exception=" + expt.Message);
                return -220;
            }
        }

        /// <summary>
        /// OpenListItem and CloseListItem each forward the id to the native call of the same name.
        /// The wrapper tracks no list state between them.
        /// </summary>
        unsafe public int OpenListItem(Int32 lMsgId)
        {
            try
            {
                CEZNetPlus* pUse = m_pNet;
                if (pUse == null)
                {
                    return -311;
                }
                return pUse->OpenListItem(lMsgId);
            }
            catch (Exception expt)
            {
                System.Console.WriteLine("OpenListItem() : Exception=" + expt.Message);
                return -220;
            }
        }

        unsafe public int CloseListItem(Int32 lMsgId)
        {
            try
            {
                CEZNetPlus* pUse = m_pNet;
                if (pUse == null)
                {
                    return -311;
                }
                return pUse->CloseListItem(lMsgId);
            }
            catch (Exception expt)
            {
                System.Console.WriteLine("CloseListItem() : Exception=" + expt.Message);
                return -220;
            }
        }

        /// <summary>
        /// The result of the native SendMsg is returned unchanged. The wrapper itself adds only the
        /// -311 and -220 codes.
        /// </summary>
        unsafe public int SendMsg(Int32 lMsgId)
        {
            try
            {
                CEZNetPlus* pUse = m_pNet;
                if (pUse == null)
                {
                    return -311;
                }
                return pUse->SendMsg(lMsgId);
            }
            catch (Exception expt)
            {
                System.Console.WriteLine("SendMsg() : Exception=" + expt.Message);
                return -220;
            }
        }

        /// <summary>
        /// Like SendMsg, but it also passes a caller-chosen transaction id. GetSysByteEx takes a
        /// transaction id of the same type.
        /// </summary>
        unsafe public int SendMsgEx(Int32 lMsgId, Int32 nTransactionID)
        {
            try
            {
                CEZNetPlus* pUse = m_pNet;
                if (pUse == null)
                {
                    return -311;
                }
                return pUse->SendMsgEx(lMsgId, nTransactionID);
            }
            catch (Exception expt)
            {
                System.Console.WriteLine("SendMsgEx() : Exception=" + expt.Message);
                return -220;
            }
        }

        unsafe public int CloseMsg(Int32 lMsgId)
        {
            try
            {
                CEZNetPlus* pUse = m_pNet;
                if (pUse == null)
                {
                    return -311;
                }
                return pUse->CloseMsg(lMsgId);
            }
            catch (Exception expt)
            {
                System.Console.WriteLine("CloseMsg() : Exception=" + expt.Message);
                return -220;
            }
        }

        /// <summary>
        /// Same pattern as CloseMsg, with the id forwarded to the native AbortMsg.
        /// </summary>
        unsafe public int AbortMsg(Int32 lMsgId)
        {
            try
            {
                CEZNetPlus* pUse = m_pNet;
                if (pUse == null)
                {
                    return -311;
                }
                return pUse->AbortMsg(lMsgId);
            }
            catch (Exception expt)
            {
                System.Console.WriteLine("AbortMsg() : Exception=" + expt.Message);
                return -220;
            }
        }

        /// <summary>
        /// Void wrappers such as this one return silently when the object is disposed, and on a
        /// managed exception they only log it. The caller gets no error code.
        /// </summary>
        unsafe public void SetFormatCheck(short bEnabled)
        {
            try
            {
                CEZNetPlus* pUse = m_pNet;
                if (pUse == null)
                {
                    return;
                }
                pUse->SetFormatCheck(bEnabled);
            }
            catch (Exception expt)
            {
                System.Console.WriteLine("SetFormatCheck() : Exception=" + expt.Message);
            }
        }

        /// <summary>
        /// Converts the bool to the short form the native call takes: true becomes 1 and false
        /// becomes 0. So SetFormatCheck(true) has the same effect as SetFormatCheck((short)1).
        /// </summary>
        unsafe public void SetFormatCheck(bool bFormatCheck)
        {
            try
            {
                CEZNetPlus* pUse = m_pNet;
                if (pUse == null)
                {
                    return;
                }
                pUse->SetFormatCheck((short)(bFormatCheck ? 1 : 0));
            }
            catch (Exception expt)
            {
                System.Console.WriteLine("SetFormatCheck() : Exception=" + expt.Message);
            }
        }

        /// <summary>
        /// Forwards the id and the sub-item count unchanged. No range check is done on the managed
        /// side.
        /// </summary>
        unsafe public int AddListItem(Int32 lMsgId, Int32 lSubItemCount)
        {
            try
            {
                CEZNetPlus* pUse = m_pNet;
                if (pUse == null)
                {
                    return -311;
                }
                return pUse->AddListItem(lMsgId, lSubItemCount);
            }
            catch (Exception expt)
            {
                System.Console.WriteLine("AddListItem() : Exception=" + expt.Message);
                return -220;
            }
        }

        /// <summary>
        /// EnableLog, DisableLog, EnableErrorMessage and DisableErrorMessage each make a single
        /// native call with no arguments, under the void-wrapper pattern.
        /// </summary>
        unsafe public void EnableLog()
        {
            try
            {
                CEZNetPlus* pUse = m_pNet;
                if (pUse == null)
                {
                    return;
                }
                pUse->EnableLog();
            }
            catch (Exception expt)
            {
                System.Console.WriteLine("EnableLog() : Exception=" + expt.Message);
            }
        }

        unsafe public void DisableLog()
        {
            try
            {
                CEZNetPlus* pUse = m_pNet;
                if (pUse == null)
                {
                    return;
                }
                pUse->DisableLog();
            }
            catch (Exception expt)
            {
                System.Console.WriteLine("DisableLog() : Exception=" + expt.Message);
            }
        }

        unsafe public void EnableErrorMessage()
        {
            try
            {
                CEZNetPlus* pUse = m_pNet;
                if (pUse == null)
                {
                    return;
                }
                pUse->EnableErrorMessage();
            }
            catch (Exception expt)
            {
                System.Console.WriteLine("EnableErrorMessage() : Exception=" + expt.Message);
            }
        }

        unsafe public void DisableErrorMessage()
        {
            try
            {
                CEZNetPlus* pUse = m_pNet;
                if (pUse == null)
                {
                    return;
                }
                pUse->DisableErrorMessage();
            }
            catch (Exception expt)
            {
                System.Console.WriteLine("DisableErrorMessage() : Exception=" + expt.Message);
            }
        }

        /// <summary>
        /// The SendS9F3, SendS9F5, SendS9F7 and SendS9F11 wrappers differ only in which native
        /// sender they call, and all use the int-wrapper codes.
        /// </summary>
        unsafe public int SendS9F3(Int32 lMsgId)
        {
            try
            {
                CEZNetPlus* pUse = m_pNet;
                if (pUse == null)
                {
                    return -311;
                }
                return pUse->SendS9F3(lMsgId);
            }
            catch (Exception expt)
            {
                System.Console.WriteLine("SendS9F3() : Exception=" + expt.Message);
                return -220;
            }
        }

        unsafe public int SendS9F5(Int32 lMsgId)
        {
            try
            {
                CEZNetPlus* pUse = m_pNet;
                if (pUse == null)
                {
                    return -311;
                }
                return pUse->SendS9F5(lMsgId);
            }
            catch (Exception expt)
            {
                System.Console.WriteLine("SendS9F5() : Exception=" + expt.Message);
                return -220;
            }
        }

        unsafe public int SendS9F7(Int32 lMsgId)
        {
            try
            {
                CEZNetPlus* pUse = m_pNet;
                if (pUse == null)
                {
                    return -311;
                }
                return pUse->SendS9F7(lMsgId);
            }
            catch (Exception expt)
            {
                System.Console.WriteLine("SendS9F7() : Exception=" + expt.Message);
                return -220;
            }
        }

        unsafe public int SendS9F11(Int32 lMsgId)
        {
            try
            {
                CEZNetPlus* pUse = m_pNet;
                if (pUse == null)
                {
                    return -311;
                }
                return pUse->SendS9F11(lMsgId);
            }
            catch (Exception expt)
            {
                System.Console.WriteLine("SendS9F11() : Exception=" + expt.Message);
                return -220;
            }
        }

        /// <summary>
        /// SkipLog and SkipLogReset forward a stream and function pair unchanged. The wrapper keeps
        /// no set of skipped pairs.
        /// </summary>
        unsafe public void SkipLog(short nStream, short nFunction)
        {
            try
            {
                CEZNetPlus* pUse = m_pNet;
                if (pUse == null)
                {
                    return;
                }
                pUse->SkipLog(nStream, nFunction);
            }
            catch (Exception expt)
            {
                System.Console.WriteLine("SkipLog() : Exception=" + expt.Message);
            }
        }

        unsafe public void SkipLogReset(short nStream, short nFunction)
        {
            try
            {
                CEZNetPlus* pUse = m_pNet;
                if (pUse == null)
                {
                    return;
                }
                pUse->SkipLogReset(nStream, nFunction);
            }
            catch (Exception expt)
            {
                System.Console.WriteLine("SkipLogReset() : Exception=" + expt.Message);
            }
        }

        /// <summary>
        /// The native state value is returned as is; only -311 and -220 come from the wrapper.
        /// </summary>
        unsafe public int GetRuntimeState()
        {
            try
            {
                CEZNetPlus* pUse = m_pNet;
                if (pUse == null)
                {
                    return -311;
                }
                return pUse->GetRuntimeState();
            }
            catch (Exception expt)
            {
                System.Console.WriteLine("GetRuntimeState() : Exception=" + expt.Message);
                return -220;
            }
        }

        /// <summary>
        /// The base is passed through as a double. GetSysByte and GetSysByteEx also return doubles.
        /// </summary>
        unsafe public void SetSystemByteBase(double nSystemByteBase)
        {
            try
            {
                CEZNetPlus* pUse = m_pNet;
                if (pUse == null)
                {
                    return;
                }
                pUse->SetSystemByteBase(nSystemByteBase);
            }
            catch (Exception expt)
            {
                System.Console.WriteLine("SetSystemByteBase() : Exception=" + expt.Message);
            }
        }

        unsafe public int GetListItemOpen(Int32 lMsgId)
        {
            try
            {
                CEZNetPlus* pUse = m_pNet;
                if (pUse == null)
                {
                    return -311;
                }
                return pUse->GetListItemOpen(lMsgId);
            }
            catch (Exception expt)
            {
                System.Console.WriteLine("GetListItemOpen() : Exception=" + expt.Message);
                return -220;
            }
        }

        unsafe public int GetListItemClose(Int32 lMsgId)
        {
            try
            {
                CEZNetPlus* pUse = m_pNet;
                if (pUse == null)
                {
                    return -311;
                }
                return pUse->GetListItemClose(lMsgId);
            }
            catch (Exception expt)
            {
                System.Console.WriteLine("GetListItemClose() : Exception=" + expt.Message);
                return -220;
            }
        }

        /// <summary>
        /// Unlike its neighbours, this wrapper narrows the native result to short before returning
        /// it as int. The low 16 bits are kept and sign-extended, so a native 40000 comes back as
        /// -25536 and 65541 comes back as 5.
        /// </summary>
        unsafe public int GetListItem(Int32 lMsgId)
        {
            try
            {
                CEZNetPlus* pUse = m_pNet;
                if (pUse == null)
                {
                    return -311;
                }
                return (short)pUse->GetListItem(lMsgId);
            }
            catch (Exception expt)
            {
                System.Console.WriteLine("GetListItem() : Exception=" + expt.Message);
                return -220;
            }
        }

        /// <summary>
        /// GetNextItemFormat, GetNextItemCount, GetSubItemFormat and GetSubItemCount all take only
        /// the message id and return the native value unchanged under the int-wrapper codes.
        /// </summary>
        unsafe public int GetNextItemFormat(Int32 lMsgId)
        {
            try
            {
                CEZNetPlus* pUse = m_pNet;
                if (pUse == null)
                {
                    return -311;
                }
                return pUse->GetNextItemFormat(lMsgId);
            }
            catch (Exception expt)
            {
                System.Console.WriteLine("GetNextItemFormat() : Exception=" + expt.Message);
                return -220;
            }
        }

        unsafe public int GetNextItemCount(Int32 lMsgId)
        {
            try
            {
                CEZNetPlus* pUse = m_pNet;
                if (pUse == null)
                {
                    return -311;
                }
                return pUse->GetNextItemCount(lMsgId);
            }
            catch (Exception expt)
            {
                System.Console.WriteLine("GetNextItemCount() : Exception=" + expt.Message);
                return -220;
            }
        }

        unsafe public int GetSubItemFormat(Int32 lMsgId)
        {
            try
            {
                CEZNetPlus* pUse = m_pNet;
                if (pUse == null)
                {
                    return -311;
                }
                return pUse->GetSubItemFormat(lMsgId);
            }
            catch (Exception expt)
            {
                System.Console.WriteLine("GetSubItemFormat() : Exception=" + expt.Message);
                return -220;
            }
        }

        unsafe public int GetSubItemCount(Int32 lMsgId)
        {
            try
            {
                CEZNetPlus* pUse = m_pNet;
                if (pUse == null)
                {
                    return -311;
                }
                return pUse->GetSubItemCount(lMsgId);
            }
            catch (Exception expt)
            {
                System.Console.WriteLine("GetSubItemCount() : Exception=" + expt.Message);
                return -220;
            }
        }

        unsafe public void SetLogRetention(short nDays)
        {
            try
            {
                CEZNetPlus* pUse = m_pNet;
                if (pUse == null)
                {
                    return;
                }
                pUse->SetLogRetention(nDays);
            }
            catch (Exception expt)
            {
                System.Console.WriteLine("SetLogRetention() : Exception=" + expt.Message);
            }
        }

        /// <summary>
        /// Reads the value through the native get_LogRetention property getter, which pairs with
        /// SetLogRetention above.
        /// </summary>
        unsafe public int GetLogRetention()
        {
            try
            {
                CEZNetPlus* pUse = m_pNet;
                if (pUse == null)
                {
                    return -311;
                }
                return pUse->get_LogRetention();
            }
            catch (Exception expt)
            {
                System.Console.WriteLine("GetLogRetention() : Exception=" + expt.Message);
                return -220;
            }
        }

        /// <summary>
        /// The int counterpart of the SetFormatCheck overloads: the native flag is returned as int,
        /// or -311 or -220.
        /// </summary>
        unsafe public int GetFormatCheck()
        {
            try
            {
                CEZNetPlus* pUse = m_pNet;
                if (pUse == null)
                {
                    return -311;
                }
                return pUse->GetFormatCheck();
            }
            catch (Exception expt)
            {
                System.Console.WriteLine("GetFormatCheck() : Exception=" + expt.Message);
                return -220;
            }
        }

        /// <summary>
        /// The error codes are returned as doubles here, -311.0 when disposed and -220.0 on an
        /// exception, so callers compare against those exact values.
        /// </summary>
        unsafe public double GetSysByte(Int32 lMsgId)
        {
            try
            {
                CEZNetPlus* pUse = m_pNet;
                if (pUse == null)
                {
                    return -311.0;
                }
                return pUse->GetSysByte(lMsgId);
            }
            catch (Exception expt)
            {
                System.Console.WriteLine("GetSysByte() : Exception=" + expt.Message);
                return -220.0;
            }
        }

        unsafe public double GetSysByteEx(Int32 nTransactionID)
        {
            try
            {
                CEZNetPlus* pUse = m_pNet;
                if (pUse == null)
                {
                    return -311.0;
                }
                return pUse->GetSysByteEx(nTransactionID);
            }
            catch (Exception expt)
            {
                System.Console.WriteLine("GetSysByteEx() : Exception=" + expt.Message);
                return -220.0;
            }
        }

        unsafe public void SetMaxLogFileSize(short nMegaByte)
        {
            try
            {
                CEZNetPlus* pUse = m_pNet;
                if (pUse == null)
                {
                    return;
                }
                pUse->SetMaxLogFileSize(nMegaByte);
            }
            catch (Exception expt)
            {
                System.Console.WriteLine("SetMaxLogFileSize() : Exception=" + expt.Message);
            }
        }

        /// <summary>
        /// The only setter-style wrapper that returns an int: the native result, or -311 or -220.
        /// </summary>
        unsafe public int SetLogDelTime(Int32 nDelTime)
        {
            try
            {
                CEZNetPlus* pUse = m_pNet;
                if (pUse == null)
                {
                    return -311;
                }
                return pUse->SetLogDelTime(nDelTime);
            }
            catch (Exception expt)
            {
                System.Console.WriteLine("SetLogDelTime() : Exception=" + expt.Message);
                return -220;
            }
        }

        unsafe public int GetMsgQueSize()
        {
            try
            {
                CEZNetPlus* pUse = m_pNet;
                if (pUse == null)
                {
                    return -311;
                }
                return pUse->GetMsgQueSize();
            }
            catch (Exception expt)
            {
                System.Console.WriteLine("GetMsgQueSize() : Exception=" + expt.Message);
                return -220;
            }
        }

        /// <summary>
        /// Called from native code through the function pointer Start handed over. It reads
        /// m_onEvent without taking the event lock, using a local snapshot instead, and passes
        /// m_ipEvent as pMyClass to every handler.
        /// </summary>
        private void OnFireEvent(short nEventId, int lParam)
        {
            ON_EZNET_EVENT onEzNetEvent = m_onEvent;
            if (onEzNetEvent != null)
            {
                onEzNetEvent(m_ipEvent, nEventId, lParam);
            }
        }

        /// <summary>
        /// Bridge target for messages. It follows the same snapshot pattern as OnFireEvent and
        /// passes m_ipMsg as pMyClass.
        /// </summary>
        private void OnFireMsg(int lMsgId)
        {
            ON_EZNET_MSG onEzNetMsg = m_onMsg;
            if (onEzNetMsg != null)
            {
                onEzNetMsg(m_ipMsg, lMsgId);
            }
        }
         
        /// <summary>
        /// Runs the disposing path, then SuppressFinalize tells the runtime not to finalize this
        /// object.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
