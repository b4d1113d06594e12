using System;
using System.Threading;
using EZNetPlusCS;

namespace EZNetPlusExample
{
    // A passive and an active CEZNetPlusLib on 127.0.0.1: both select, exchange S1F3/S1F4, and the
    // passive side answers an S99F1 with S9F3. The port is the first argument (default 5000).
    public static class Program
    {
        public static int Main(string[] args)
        {
            short port = args.Length > 0 ? short.Parse(args[0]) : (short)5000;
            CEZNetPlusLib passive = new CEZNetPlusLib();
            CEZNetPlusLib active = new CEZNetPlusLib();
            CountdownEvent selected = new CountdownEvent(2);
            AutoResetEvent answered = new AutoResetEvent(false);
            foreach (CEZNetPlusLib lib in new[] { passive, active })
            {
                string name = lib == passive ? "passive" : "active";
                lib.SetIP("127.0.0.1");
                lib.Port = port;
                lib.OnEZNetEvent += (p, nEventId, lParam) =>
                {
                    Console.WriteLine(name + ": event " + nEventId);
                    // The IsSet check keeps a repeated event 2 from signalling a finished
                    // CountdownEvent, which would throw InvalidOperationException.
                    if (nEventId == 2 && !selected.IsSet)
                    {
                        selected.Signal();
                    }
                };
            }
            active.PassiveMode = 0;
            passive.OnEZNetMsg += (p, lMsgId) =>
            {
                // S1F3 carries a list; S99F1 carries nothing, and is answered with S9F3.
                if (passive.GetNextItemFormat(lMsgId) != 0)
                {
                    // The S9F3 is sent for lMsgId, so it must go out before CloseMsg releases that
                    // id.
                    passive.SendS9F3(lMsgId);
                    passive.CloseMsg(lMsgId);
                    return;
                }
                // For the S1F3 built below, outer is 2, then format 0 and count 1 describe the
                // inner L[1]. GetListItem enters that L[1] without opening it, so the close at 47
                // matches only the open here.
                int outer = passive.GetListItemOpen(lMsgId);
                int format = passive.GetNextItemFormat(lMsgId);
                int count = passive.GetNextItemCount(lMsgId);
                int first = passive.GetListItem(lMsgId);
                passive.GetListItemClose(lMsgId);
                Console.WriteLine("passive: read L[" + outer + "], first item format " + format + " count " + count + ", read L[" + first + "]");
                int reply = passive.CreateReplyMsg(lMsgId);
                passive.SendMsg(reply);
                passive.CloseMsg(reply);
                passive.CloseMsg(lMsgId);
            };
            active.OnEZNetMsg += (p, lMsgId) =>
            {
                // A negative format means an empty body, as in the S1F4. A reply keeps its
                // request's system bytes, so both numbers match the transaction recorded as 1 at
                // 82.
                if (active.GetNextItemFormat(lMsgId) < 0)
                {
                    Console.WriteLine("active: reply system bytes " + active.GetSysByte(lMsgId) + ", GetSysByteEx(1) " + active.GetSysByteEx(1));
                }
                else
                {
                    // The S9F3 body holds the rejected message's 10-byte header as binary, so this
                    // prints format 8 and count 10.
                    Console.WriteLine("active: S9F3 body format " + active.GetNextItemFormat(lMsgId) + " count " + active.GetNextItemCount(lMsgId));
                }
                active.CloseMsg(lMsgId);
                answered.Set();
            };
            passive.Start();
            active.Start();
            bool ok = selected.Wait(15000);
            if (ok)
            {
                Console.WriteLine("passive: state " + passive.GetRuntimeState() + ", IP " + passive.GetIP());
                Console.WriteLine("active: state " + active.GetRuntimeState() + ", IP " + active.GetIP());
                // S1F3 W with L[2] { L[1] { L[0] }, L[0] }, built with both Add and Open/Close.
                int msg = active.CreateMsg(1, 3, 1);
                // Opened lists are counted at their close, added ones up front. The L[0] at 78
                // fills the L[1] at 77, and the last two closes give the second L[0] and the outer
                // L[2].
                active.OpenListItem(msg);
                active.AddListItem(msg, 1);
                active.AddListItem(msg, 0);
                active.OpenListItem(msg);
                active.CloseListItem(msg);
                active.CloseListItem(msg);
                active.SendMsgEx(msg, 1);
                active.CloseMsg(msg);
                ok = answered.WaitOne(5000);
                msg = active.CreateMsg(99, 1, 0);
                active.SendMsg(msg);
                active.CloseMsg(msg);
                ok = ok && answered.WaitOne(5000);
            }
            active.Stop();
            passive.Stop();
            active.Dispose();
            passive.Dispose();
            return ok ? 0 : 1;
        }
    }
}
