// Stand-in for the native HSMS engine CEZNetPlus, which can't be had. It is a small managed
// replacement written from the wrapper's calls and ../shared/NATIVE.md, not the original: two
// library instances on one machine talk HSMS (SEMI E37) with SECS-II bodies over TCP.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;

namespace EZNetPlusCS
{
    // The native object as the wrapper allocates it: one GCHandle to the engine that holds the state.
    internal unsafe struct CEZNetPlus
    {
        private IntPtr m_hEngine;

        private CEZNetPlusEngine E => (CEZNetPlusEngine)GCHandle.FromIntPtr(m_hEngine).Target;

        public void Ctor() => m_hEngine = GCHandle.ToIntPtr(GCHandle.Alloc(new CEZNetPlusEngine()));
        public void Dtor() { E.Dispose(); GCHandle.FromIntPtr(m_hEngine).Free(); m_hEngine = IntPtr.Zero; }
        public void set_Mode(short nMode) { }
        public short get_DeviceID() => E.DeviceID;
        public void put_DeviceID(short n) => E.DeviceID = n;
        public short get_Port() => E.Port;
        public void put_Port(short n) => E.Port = n;
        public short get_PassiveMode() => E.PassiveMode;
        public void put_PassiveMode(short n) => E.PassiveMode = n;
        public short get_RetryCount() => E.RetryCount;
        public void put_RetryCount(short n) => E.RetryCount = n;
        public short get_LinkTestInterval() => E.LinkTestInterval;
        public void put_LinkTestInterval(short n) => E.LinkTestInterval = n;
        public short get_T3() => E.T3;
        public void put_T3(short n) => E.T3 = n;
        public short get_T5() => E.T5;
        public void put_T5(short n) => E.T5 = n;
        public short get_T6() => E.T6;
        public void put_T6(short n) => E.T6 = n;
        public short get_T7() => E.T7;
        public void put_T7(short n) => E.T7 = n;
        public short get_T8() => E.T8;
        public void put_T8(short n) => E.T8 = n;
        public void SetIP(char* pIP) => E.IP = new string(pIP);
        public char* GetIP() => (char*)Marshal.StringToBSTR(E.IP);
        public int Start(IntPtr pfnEvent, IntPtr pfnMsg) => E.Start(pfnEvent, pfnMsg);
        public int Stop() => E.Stop();
        public int GetRuntimeState() => E.State;
        public int CreateMsg(short nStream, short nFunction, short nWbit) => E.CreateMsg(nStream, nFunction, nWbit);
        public int CreateReplyMsg(int lMsgId) => E.CreateReplyMsg(lMsgId);
        public int AddListItem(int lMsgId, int lSubItemCount) => E.AddListItem(lMsgId, lSubItemCount);
        public int OpenListItem(int lMsgId) => E.AddListItem(lMsgId, -1);
        public int CloseListItem(int lMsgId) => E.CloseListItem(lMsgId);
        public int SendMsg(int lMsgId) => E.SendMsg(lMsgId, null);
        public int SendMsgEx(int lMsgId, int nTransactionID) => E.SendMsg(lMsgId, nTransactionID);
        public int CloseMsg(int lMsgId) => E.CloseMsg(lMsgId);
        public int AbortMsg(int lMsgId) => E.SendAbout(lMsgId, 0);
        public int SendS9F3(int lMsgId) => E.SendAbout(lMsgId, 3);
        public int SendS9F5(int lMsgId) => E.SendAbout(lMsgId, 5);
        public int SendS9F7(int lMsgId) => E.SendAbout(lMsgId, 7);
        public int SendS9F11(int lMsgId) => E.SendAbout(lMsgId, 11);
        public void SetSystemByteBase(double nSystemByteBase) => E.SystemByte = (uint)nSystemByteBase;
        public double GetSysByte(int lMsgId) => E.GetSysByte(lMsgId);
        public double GetSysByteEx(int nTransactionID) => E.GetSysByteEx(nTransactionID);
        public int GetMsgQueSize() => E.GetMsgQueSize();
        public int GetListItem(int lMsgId) => E.GetListItem(lMsgId, false);
        public int GetListItemOpen(int lMsgId) => E.GetListItem(lMsgId, true);
        public int GetListItemClose(int lMsgId) => E.GetListItemClose(lMsgId);
        public int GetNextItemFormat(int lMsgId) => E.GetItem(lMsgId, false, true);
        public int GetNextItemCount(int lMsgId) => E.GetItem(lMsgId, false, false);
        public int GetSubItemFormat(int lMsgId) => E.GetItem(lMsgId, true, true);
        public int GetSubItemCount(int lMsgId) => E.GetItem(lMsgId, true, false);
        public void SetFormatCheck(short bEnabled) => E.FormatCheck = bEnabled;
        public int GetFormatCheck() => E.FormatCheck;
        public void EnableLog() => E.Log = true;
        public void DisableLog() => E.Log = false;
        public void SkipLog(short nStream, short nFunction) => E.SkipLog(nStream, nFunction, true);
        public void SkipLogReset(short nStream, short nFunction) => E.SkipLog(nStream, nFunction, false);
        public void SetMaxLogFileSize(short nMegaByte) => E.MaxLogFileSize = nMegaByte;
        public void SetLogRetention(short nDays) => E.LogRetention = nDays;
        public short get_LogRetention() => E.LogRetention;
        public int SetLogDelTime(int nDelTime) => E.SetLogDelTime(nDelTime);
        public void EnableErrorMessage() => E.ErrorMessage = true;
        public void DisableErrorMessage() => E.ErrorMessage = false;
    }

    // The engine: settings, the message table, one link thread that is also the connection's
    // reader, and one housekeeping timer for T3, T6, T7, the link test and the log clean-up.
    internal sealed unsafe class CEZNetPlusEngine : IDisposable
    {
        private sealed class Msg
        {
            public int Id;
            public byte S, F;
            public bool W, Received;
            public uint Sys;
            public ushort Session;
            public List<byte> Body = new List<byte>();
            // Building: {position, items so far} for an open list, {-1, items still due} for an added one.
            public Stack<int[]> Lists = new Stack<int[]>();
            // Reading: the position, and the ends of the lists opened with GetListItemOpen.
            public int Pos;
            public Stack<int> Ends = new Stack<int>();
        }

        private static readonly int[] Formats = { 0, 8, 9, 16, 17, 24, 25, 26, 28, 32, 36, 40, 41, 42, 44 };

        // Engines of one process share the log files, so they write them one at a time.
        private static readonly object LogSync = new object();

        public short DeviceID = 0, Port = 5000, PassiveMode = 1, RetryCount = 3, LinkTestInterval = 0;
        public short T3 = 45, T5 = 10, T6 = 5, T7 = 10, T8 = 5;
        public short FormatCheck = 0, MaxLogFileSize = 10, LogRetention = 30;
        public string IP = "";
        public bool Log, ErrorMessage;
        public uint SystemByte = 1;
        public volatile int State;

        private readonly object Sync = new object();
        // Held while a callback runs, so that Stop returns with none running.
        private readonly object m_callbackSync = new object();
        private readonly Dictionary<int, Msg> m_msgs = new Dictionary<int, Msg>();
        private readonly Dictionary<int, uint> m_transactions = new Dictionary<int, uint>();
        private readonly Dictionary<uint, (int Id, DateTime Due)> m_replies = new Dictionary<uint, (int, DateTime)>();
        private readonly HashSet<int> m_skipLog = new HashSet<int>();
        private readonly Timer m_timer;
        private int m_nextId, m_logDelTime;
        private IntPtr m_pfnEvent, m_pfnMsg;
        private CancellationTokenSource m_run;
        private Thread m_worker;
        private TcpListener m_listener;
        private Socket m_sock;
        private DateTime m_connected, m_controlDue = DateTime.MaxValue, m_linkTest, m_logCleaned;

        public CEZNetPlusEngine() => m_timer = new Timer(Tick, null, 100, 100);

        public void Dispose()
        {
            Stop();
            m_timer.Dispose();
        }

        private void Error(string text)
        {
            if (ErrorMessage)
            {
                Console.WriteLine("CEZNetPlus " + text);
            }
        }

        private int Fail(int code, string what)
        {
            Error(what + " failed: " + code);
            return code;
        }

        private void Fire(short nEventId, int lParam)
        {
            if (nEventId > 100)
            {
                Error("T" + (nEventId - 100) + " timeout: " + nEventId);
            }
            lock (m_callbackSync)
            {
                IntPtr pfn = m_pfnEvent;
                if (pfn != IntPtr.Zero)
                {
                    ((delegate* unmanaged<short, int, void>)pfn)(nEventId, lParam);
                }
            }
        }

        public int Start(IntPtr pfnEvent, IntPtr pfnMsg)
        {
            lock (Sync)
            {
                IPAddress ip = IPAddress.Any;
                if (m_run != null || (IP != "" || PassiveMode == 0) && !IPAddress.TryParse(IP, out ip))
                {
                    return Fail(-4, "Start");
                }
                TcpListener listener = null;
                try
                {
                    if (PassiveMode != 0)
                    {
                        listener = new TcpListener(ip, Port);
                        listener.Start();
                    }
                }
                catch (Exception)
                {
                    return Fail(-4, "Start");
                }
                m_pfnEvent = pfnEvent;
                m_pfnMsg = pfnMsg;
                m_listener = listener;
                CancellationToken stop = (m_run = new CancellationTokenSource()).Token;
                m_worker = new Thread(() => Run(stop, ip, listener)) { IsBackground = true };
                m_worker.Start();
                return 0;
            }
        }

        public int Stop()
        {
            Thread worker;
            lock (m_callbackSync)
            {
                // No callback may run once the wrapper has freed its delegates.
                m_pfnEvent = m_pfnMsg = IntPtr.Zero;
            }
            lock (Sync)
            {
                if (m_run == null)
                {
                    return 0;
                }
                if (State == 2)
                {
                    Write(0xFFFF, 0, 0, 9, SystemByte++, null);
                }
                m_run.Cancel();
                m_run = null;
                m_listener?.Stop();
                Drop();
                worker = m_worker;
            }
            // Called from a callback, Stop leaves the worker to end by itself.
            if (!Monitor.IsEntered(m_callbackSync))
            {
                worker.Join();
            }
            return 0;
        }

        // Passive accepts one connection at a time; active connects, waits T5 after a failed try
        // and gives up after RetryCount retries. The connection is read on this same thread.
        private void Run(CancellationToken stop, IPAddress ip, TcpListener listener)
        {
            for (int failed = 0; !stop.IsCancellationRequested;)
            {
                Socket sock = null;
                try
                {
                    if (listener != null)
                    {
                        sock = listener.AcceptSocket();
                    }
                    else
                    {
                        lock (Sync)
                        {
                            m_sock = sock = new Socket(SocketType.Stream, ProtocolType.Tcp);
                        }
                        sock.Connect(ip, Port);
                    }
                }
                catch (Exception e)
                {
                    sock?.Close();
                    if (stop.IsCancellationRequested)
                    {
                        break;
                    }
                    Error("connect: " + e.Message);
                    if (listener == null && (failed++ >= RetryCount || stop.WaitHandle.WaitOne(T5 * 1000)))
                    {
                        break;
                    }
                    continue;
                }
                failed = 0;
                Serve(sock, stop);
                if (listener == null && stop.WaitHandle.WaitOne(T5 * 1000))
                {
                    break;
                }
            }
        }

        private void Serve(Socket sock, CancellationToken stop)
        {
            lock (Sync)
            {
                if (stop.IsCancellationRequested)
                {
                    sock.Close();
                    return;
                }
                m_sock = sock;
                m_connected = DateTime.Now;
                State = 1;
            }
            Fire(1, 0);
            if (PassiveMode == 0)
            {
                Request(1);
            }
            try
            {
                byte[] length = new byte[4], frame;
                do
                {
                    sock.ReceiveTimeout = 0;
                    if (!Read(sock, length, 0, 1))
                    {
                        break;
                    }
                    sock.ReceiveTimeout = T8 * 1000;
                    if (!Read(sock, length, 1, 3))
                    {
                        break;
                    }
                    frame = new byte[BinaryPrimitives.ReadInt32BigEndian(length)];
                    if (frame.Length < 10 || !Read(sock, frame, 0, frame.Length))
                    {
                        break;
                    }
                } while (Receive(frame));
            }
            catch (SocketException e) when (e.SocketErrorCode == SocketError.TimedOut)
            {
                Fire(108, 0);
            }
            catch (Exception e)
            {
                Error("receive: " + e.Message);
            }
            lock (Sync)
            {
                m_sock = null;
                m_controlDue = DateTime.MaxValue;
                State = 0;
            }
            sock.Close();
            Fire(3, 0);
        }

        private static bool Read(Socket sock, byte[] buffer, int offset, int count)
        {
            for (int n; count > 0; offset += n, count -= n)
            {
                if ((n = sock.Receive(buffer, offset, count, SocketFlags.None)) == 0)
                {
                    return false;
                }
            }
            return true;
        }

        // Handles one received frame (header and body); false ends the connection.
        private bool Receive(byte[] frame)
        {
            ushort session = BinaryPrimitives.ReadUInt16BigEndian(frame);
            uint sys = BinaryPrimitives.ReadUInt32BigEndian(frame.AsSpan(6));
            switch (frame[5])
            {
                case 0:
                    break;
                case 1:
                    Write(0xFFFF, 0, 0, 2, sys, null);
                    Selected();
                    return true;
                case 2:
                    Selected();
                    return true;
                case 5:
                    Write(0xFFFF, 0, 0, 6, sys, null);
                    return true;
                case 6:
                    m_controlDue = DateTime.MaxValue;
                    return true;
                case 9:
                    return false;
                default:
                    return true;
            }
            Msg m = new Msg { S = (byte)(frame[2] & 0x7F), F = frame[3], W = frame[2] >= 0x80, Sys = sys, Session = session, Received = true };
            m.Body.AddRange(frame.Skip(10));
            LogLine("RECV", m);
            if (session != (ushort)DeviceID)
            {
                Send(About(m, 1));
                return true;
            }
            if (FormatCheck != 0 && !IsWhole(m.Body))
            {
                Send(About(m, 7));
                return true;
            }
            lock (Sync)
            {
                if (m.F % 2 == 0)
                {
                    m_replies.Remove(sys);
                }
                m_msgs[m.Id = ++m_nextId] = m;
            }
            lock (m_callbackSync)
            {
                IntPtr pfn = m_pfnMsg;
                if (pfn != IntPtr.Zero)
                {
                    ((delegate* unmanaged<int, void>)pfn)(m.Id);
                }
            }
            return true;
        }

        private void Selected()
        {
            lock (Sync)
            {
                m_controlDue = DateTime.MaxValue;
                m_linkTest = DateTime.Now;
                State = 2;
            }
            Fire(2, 0);
        }

        // Sends Select.req (1) or Linktest.req (5), answered within T6.
        private void Request(int nSType)
        {
            lock (Sync)
            {
                m_controlDue = DateTime.Now.AddSeconds(T6);
                Write(0xFFFF, 0, 0, nSType, SystemByte++, null);
            }
        }

        private static byte[] Frame(ushort session, int nStreamW, int nFunction, int nSType, uint sys, List<byte> body)
        {
            byte[] frame = new byte[14 + (body?.Count ?? 0)];
            BinaryPrimitives.WriteInt32BigEndian(frame, frame.Length - 4);
            BinaryPrimitives.WriteUInt16BigEndian(frame.AsSpan(4), session);
            frame[6] = (byte)nStreamW;
            frame[7] = (byte)nFunction;
            frame[9] = (byte)nSType;
            BinaryPrimitives.WriteUInt32BigEndian(frame.AsSpan(10), sys);
            body?.CopyTo(frame, 14);
            return frame;
        }

        private bool Write(ushort session, int nStreamW, int nFunction, int nSType, uint sys, List<byte> body)
        {
            lock (Sync)
            {
                try
                {
                    m_sock.Send(Frame(session, nStreamW, nFunction, nSType, sys, body));
                    return true;
                }
                catch (Exception e)
                {
                    Error("send: " + e.Message);
                    return false;
                }
            }
        }

        private void Drop()
        {
            try
            {
                m_sock?.Shutdown(SocketShutdown.Both);
            }
            catch (Exception)
            {
            }
            m_sock?.Close();
        }

        private int Send(Msg m)
        {
            lock (Sync)
            {
                if (State != 2)
                {
                    return -2;
                }
                if (m.F % 2 == 1)
                {
                    m.Sys = SystemByte++;
                    if (m.W)
                    {
                        m_replies[m.Sys] = (m.Id, DateTime.Now.AddSeconds(T3));
                    }
                }
                LogLine("SEND", m);
                return Write((ushort)DeviceID, (m.W ? 0x80 : 0) | m.S, m.F, 0, m.Sys, m.Body) ? 0 : -2;
            }
        }

        public int SendMsg(int lMsgId, int? nTransactionID)
        {
            lock (Sync)
            {
                if (!m_msgs.TryGetValue(lMsgId, out Msg m))
                {
                    return Fail(-1, "SendMsg");
                }
                int result = Send(m);
                if (result == 0 && nTransactionID.HasValue)
                {
                    m_transactions[nTransactionID.Value] = m.Sys;
                }
                return result == 0 ? 0 : Fail(result, "SendMsg");
            }
        }

        // Sx F0 (function 0) with the message's system bytes, or S9Fx with its 10-byte header as B[10].
        private static Msg About(Msg m, byte nFunction)
        {
            if (nFunction == 0)
            {
                return new Msg { S = m.S, Sys = m.Sys };
            }
            Msg about = new Msg { S = 9, F = nFunction };
            about.Body.AddRange(Header(8, 10));
            about.Body.AddRange(Frame(m.Session, (m.W ? 0x80 : 0) | m.S, m.F, 0, m.Sys, null).Skip(4));
            return about;
        }

        public int SendAbout(int lMsgId, byte nFunction)
        {
            lock (Sync)
            {
                int result = m_msgs.TryGetValue(lMsgId, out Msg m) ? Send(About(m, nFunction)) : -1;
                return result == 0 ? 0 : Fail(result, nFunction == 0 ? "AbortMsg" : "SendS9F" + nFunction);
            }
        }

        public int CreateMsg(short nStream, short nFunction, short nWbit)
        {
            lock (Sync)
            {
                if (nStream < 0 || nStream > 127 || nFunction < 0 || nFunction > 255)
                {
                    return Fail(-5, "CreateMsg");
                }
                Msg m = new Msg { Id = ++m_nextId, S = (byte)nStream, F = (byte)nFunction, W = nWbit != 0, Session = (ushort)DeviceID };
                m_msgs[m.Id] = m;
                return m.Id;
            }
        }

        public int CreateReplyMsg(int lMsgId)
        {
            lock (Sync)
            {
                if (!m_msgs.TryGetValue(lMsgId, out Msg m))
                {
                    return Fail(-1, "CreateReplyMsg");
                }
                Msg reply = new Msg { Id = ++m_nextId, S = m.S, F = (byte)(m.F + 1), Sys = m.Sys, Session = (ushort)DeviceID };
                m_msgs[reply.Id] = reply;
                return reply.Id;
            }
        }

        public int CloseMsg(int lMsgId)
        {
            lock (Sync)
            {
                return m_msgs.Remove(lMsgId) ? 0 : Fail(-1, "CloseMsg");
            }
        }

        // An item header: the format code over two bits of length-byte count, then 1 to 3 length bytes.
        private static byte[] Header(int nFormat, int nLength)
        {
            int n = nLength > 0xFFFF ? 3 : nLength > 0xFF ? 2 : 1;
            byte[] header = new byte[n + 1];
            header[0] = (byte)(nFormat << 2 | n);
            for (int i = 0; i < n; i++)
            {
                header[n - i] = (byte)(nLength >> (8 * i));
            }
            return header;
        }

        // Appends a list of lSubItemCount items, or opens one (-1) that CloseListItem counts.
        public int AddListItem(int lMsgId, int lSubItemCount)
        {
            lock (Sync)
            {
                if (!m_msgs.TryGetValue(lMsgId, out Msg m))
                {
                    return Fail(-1, "AddListItem");
                }
                if (lSubItemCount < -1 || lSubItemCount > 0xFFFFFF)
                {
                    return Fail(-5, "AddListItem");
                }
                if (m.Lists.Count > 0)
                {
                    m.Lists.Peek()[1] += m.Lists.Peek()[0] < 0 ? -1 : 1;
                }
                if (lSubItemCount < 0)
                {
                    m.Lists.Push(new[] { m.Body.Count, 0 });
                    return 0;
                }
                m.Body.AddRange(Header(0, lSubItemCount));
                if (lSubItemCount > 0)
                {
                    m.Lists.Push(new[] { -1, lSubItemCount });
                }
                else
                {
                    Completed(m);
                }
                return 0;
            }
        }

        public int CloseListItem(int lMsgId)
        {
            lock (Sync)
            {
                if (!m_msgs.TryGetValue(lMsgId, out Msg m))
                {
                    return Fail(-1, "CloseListItem");
                }
                if (m.Lists.Count == 0 || m.Lists.Peek()[0] < 0)
                {
                    return Fail(-3, "CloseListItem");
                }
                int[] list = m.Lists.Pop();
                m.Body.InsertRange(list[0], Header(0, list[1]));
                Completed(m);
                return 0;
            }
        }

        // An item is whole: the added lists that it was the last item of are whole too.
        private static void Completed(Msg m)
        {
            while (m.Lists.Count > 0 && m.Lists.Peek()[0] < 0 && m.Lists.Peek()[1] == 0)
            {
                m.Lists.Pop();
            }
        }

        // Reads the item header at 'at'; returns where its data starts, or -1 when there is none.
        private static int Head(List<byte> body, int at, out int nFormat, out int nLength)
        {
            nFormat = nLength = 0;
            int n = at < body.Count ? body[at] & 3 : 0;
            if (n == 0 || at + 1 + n > body.Count)
            {
                return -1;
            }
            nFormat = body[at] >> 2;
            for (int i = 1; i <= n; i++)
            {
                nLength = nLength << 8 | body[at + i];
            }
            return at + 1 + n;
        }

        private static int Size(int nFormat) => nFormat switch { 24 or 32 or 40 => 8, 28 or 36 or 44 => 4, 26 or 42 => 2, _ => 1 };

        // Returns where the whole item at 'at' ends, or -1 when it isn't a whole SECS-II item.
        private static int Skip(List<byte> body, int at)
        {
            int p = Head(body, at, out int nFormat, out int nLength);
            if (p < 0 || Array.IndexOf(Formats, nFormat) < 0)
            {
                return -1;
            }
            if (nFormat == 0)
            {
                for (int i = 0; i < nLength && p >= 0; i++)
                {
                    p = Skip(body, p);
                }
                return p;
            }
            return nLength % Size(nFormat) == 0 && p + nLength <= body.Count ? p + nLength : -1;
        }

        private static bool IsWhole(List<byte> body)
        {
            int p = 0;
            while (p >= 0 && p < body.Count)
            {
                p = Skip(body, p);
            }
            return p >= 0;
        }

        public int GetListItem(int lMsgId, bool bOpen)
        {
            lock (Sync)
            {
                if (!m_msgs.TryGetValue(lMsgId, out Msg m))
                {
                    return Fail(-1, "GetListItem");
                }
                int p = Head(m.Body, m.Pos, out int nFormat, out int nLength);
                int end = bOpen ? Skip(m.Body, m.Pos) : 0;
                if (p < 0 || nFormat != 0 || end < 0)
                {
                    return Fail(-3, "GetListItem");
                }
                if (bOpen)
                {
                    m.Ends.Push(end);
                }
                m.Pos = p;
                return nLength;
            }
        }

        public int GetListItemClose(int lMsgId)
        {
            lock (Sync)
            {
                if (!m_msgs.TryGetValue(lMsgId, out Msg m))
                {
                    return Fail(-1, "GetListItemClose");
                }
                if (m.Ends.Count == 0)
                {
                    return Fail(-3, "GetListItemClose");
                }
                m.Pos = m.Ends.Pop();
                return 0;
            }
        }

        // The format or count of the item at the position, or of the first item of the list there.
        public int GetItem(int lMsgId, bool bSub, bool bFormat)
        {
            lock (Sync)
            {
                if (!m_msgs.TryGetValue(lMsgId, out Msg m))
                {
                    return Fail(-1, bSub ? "GetSubItem" : "GetNextItem");
                }
                int p = Head(m.Body, m.Pos, out int nFormat, out int nLength);
                if (bSub && p >= 0)
                {
                    p = nFormat == 0 && nLength > 0 ? Head(m.Body, p, out nFormat, out nLength) : -1;
                }
                if (p < 0)
                {
                    return Fail(-3, bSub ? "GetSubItem" : "GetNextItem");
                }
                return bFormat ? nFormat : nLength / Size(nFormat);
            }
        }

        public double GetSysByte(int lMsgId)
        {
            lock (Sync)
            {
                return m_msgs.TryGetValue(lMsgId, out Msg m) ? m.Sys : Fail(-1, "GetSysByte");
            }
        }

        public double GetSysByteEx(int nTransactionID)
        {
            lock (Sync)
            {
                return m_transactions.TryGetValue(nTransactionID, out uint sys) ? sys : Fail(-1, "GetSysByteEx");
            }
        }

        public int GetMsgQueSize()
        {
            lock (Sync)
            {
                return m_msgs.Values.Count(m => m.Received);
            }
        }

        public void SkipLog(short nStream, short nFunction, bool bSkip)
        {
            lock (LogSync)
            {
                if (bSkip)
                {
                    m_skipLog.Add((nStream << 8) + nFunction);
                }
                else
                {
                    m_skipLog.Remove((nStream << 8) + nFunction);
                }
            }
        }

        public int SetLogDelTime(int nDelTime)
        {
            if (nDelTime < 0 || nDelTime > 23)
            {
                return Fail(-5, "SetLogDelTime");
            }
            m_logDelTime = nDelTime;
            return 0;
        }

        // One line a data message in Log/yyyyMMdd.log, going on in _1, _2, ... past the size limit.
        private void LogLine(string strDirection, Msg m)
        {
            lock (LogSync)
            {
                if (!Log || m_skipLog.Contains((m.S << 8) + m.F))
                {
                    return;
                }
                try
                {
                    DateTime now = DateTime.Now;
                    string day = now.ToString("yyyyMMdd"), file = Path.Combine("Log", day + ".log");
                    Directory.CreateDirectory("Log");
                    for (int i = 1; File.Exists(file) && new FileInfo(file).Length >= MaxLogFileSize * 1048576L; i++)
                    {
                        file = Path.Combine("Log", day + "_" + i + ".log");
                    }
                    File.AppendAllText(file, now.ToString("HH:mm:ss.fff") + " " + strDirection + " S" + m.S + "F" + m.F + " " + (m.W ? "W" : "-")
                        + " " + m.Sys + " " + Convert.ToHexString(m.Body.ToArray()) + Environment.NewLine);
                }
                catch (Exception e)
                {
                    Error("log: " + e.Message);
                }
            }
        }

        private void Tick(object state)
        {
            DateTime now = DateTime.Now;
            List<int> late = new List<int>();
            short timeout = 0;
            bool linkTest = false, cleanLog = false;
            lock (Sync)
            {
                foreach (KeyValuePair<uint, (int Id, DateTime Due)> reply in m_replies.Where(r => r.Value.Due <= now).ToList())
                {
                    m_replies.Remove(reply.Key);
                    late.Add(reply.Value.Id);
                }
                if (State > 0 && m_controlDue <= now)
                {
                    timeout = 106;
                }
                else if (State == 1 && PassiveMode != 0 && m_connected.AddSeconds(T7) <= now)
                {
                    timeout = 107;
                }
                else if (State == 2 && LinkTestInterval > 0 && m_controlDue == DateTime.MaxValue && m_linkTest.AddSeconds(LinkTestInterval) <= now)
                {
                    m_linkTest = now;
                    linkTest = true;
                }
                if (timeout != 0)
                {
                    State = 0;
                    m_controlDue = DateTime.MaxValue;
                }
                if (now.Hour == m_logDelTime && m_logCleaned != now.Date)
                {
                    m_logCleaned = now.Date;
                    cleanLog = true;
                }
            }
            foreach (int id in late)
            {
                Fire(103, id);
            }
            if (timeout != 0)
            {
                Fire(timeout, 0);
                lock (Sync)
                {
                    Drop();
                }
            }
            if (linkTest)
            {
                Request(5);
            }
            try
            {
                foreach (string file in cleanLog && Directory.Exists("Log") ? Directory.GetFiles("Log", "*.log") : new string[0])
                {
                    if (File.GetLastWriteTime(file) < now.AddDays(-LogRetention))
                    {
                        File.Delete(file);
                    }
                }
            }
            catch (Exception e)
            {
                Error("log clean-up: " + e.Message);
            }
        }
    }
}
