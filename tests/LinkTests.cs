/*
 * Checks the connection lifecycle of CEZNetPlusLib. A passive and an active side reach runtime
 * state 2 together, and stopping one side separates the other while traffic is still flowing.
 * Calls made out of order or after Dispose answer -311.
 */
using System.Threading;
using EZNetPlusCS;
using Xunit;

namespace EZNetPlusCS.Tests
{
    public class LinkTests
    {
        [Fact]
        public void PassiveAndActiveSelect_AndStopSeparatesThePeer()
        {
            (Side passive, Side active) = Net.Pair(26001);
            Assert.Equal(2, passive.Lib.GetRuntimeState());
            Assert.Equal(2, active.Lib.GetRuntimeState());
            // Stopped while messages keep arriving, no callback may reach a freed delegate.
            Thread sender = new Thread(() => { while (passive.Lib.SendMsg(passive.Lib.CreateMsg(1, 1, 0)) == 0) { } });
            sender.Start();
            Assert.True(Net.Until(() => active.Msgs.Count > 100));
            Assert.Equal(0, active.Lib.Stop());
            // Event 3 on the passive side is how the test sees the separation. Join would hang if
            // sending kept succeeding.
            Assert.True(Net.Until(() => passive.Saw(3)));
            sender.Join();
            Assert.Equal(0, passive.Lib.GetRuntimeState());
            passive.Close();
            active.Lib.Dispose();
        }

        [Fact]
        public void StopBeforeStart_SecondStart_AndCallsAfterDispose_Answer311()
        {
            CEZNetPlusLib lib = new CEZNetPlusLib();
            lib.SetIP("127.0.0.1");
            lib.Port = 26002;
            Assert.Equal(-311, lib.Stop());
            Assert.Equal(0, lib.Start());
            Assert.Equal(-311, lib.Start());
            Assert.Equal(0, lib.Stop());
            lib.Dispose();
            Assert.Equal(-311, lib.Start());
            Assert.Equal(-311, lib.Stop());
            Assert.Equal(-311, lib.CreateMsg(1, 1, 0));
            Assert.Equal("", lib.GetIP());
        }
    }
}
