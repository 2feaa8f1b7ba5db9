/*
 * Tests FtdiDevice against loopback devices: each test opens its own device, writes bytes and
 * checks that they come back through DataReiceved, Read or GetQueueStatus. Receive subscribes a
 * collecting handler, runs a write and blocks until enough bytes have arrived, so the assertions
 * after it see a complete list. Handlers run on the device's reader thread, so the tests wait for
 * it with ManualResetEvent and Thread.Join, each wait bounded to 5 seconds. The last test checks
 * that calls on a closed device throw FtdiException naming the driver call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;
using Xunit;

namespace Ftdi.Tests
{
    /// <summary>
    /// Runs against the stand-in driver of stubs/, whose devices are loopbacks: what is written
    /// comes back. The reader thread may hand an empty array to the handlers when it wakes to an
    /// empty queue.
    /// </summary>
    public class FtdiDeviceTests
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so this sets the six serial numbers before
        /// each one; index 6 lies one past the last of the six entries.
        /// </summary>
        public FtdiDeviceTests()
        {
            Environment.SetEnvironmentVariable("FTD2XX_DEVICES", "FT0,FT1,FT2,FT3,FT4,FT5");
        }

        /// <summary>
        /// Calls write, then collects what DataReiceved brings until count bytes have arrived.
        /// </summary>
        private static List<byte> Receive(FtdiDevice device, int count, Action write)
        {
            List<byte> received = new List<byte>();
            ManualResetEvent done = new ManualResetEvent(false);
            // The handler runs on the reader thread while the test thread waits, so the list is
            // locked; it stays subscribed after Receive returns.
            device.DataReiceved += e =>
            {
                lock (received)
                {
                    received.AddRange(e.reicevedData);
                    // The test uses >= because one event can carry several bytes and an empty
                    // array adds none: for writes {1,2} and {3,4,5} with count 5, events of 2 then
                    // 3 bytes reach 5 on the second.
                    if (received.Count >= count)
                    {
                        done.Set();
                    }
                }
            };
            write();
            // A missing byte fails the test after 5 seconds instead of hanging it.
            Assert.True(done.WaitOne(5000));
            return received;
        }

        [Fact]
        public void OpenBySerialNumberEchoesWrittenBytes()
        {
            FtdiDevice device = new FtdiDevice();
            device.Open("FT0");
            Assert.True(device.IsOpen);
            Assert.Equal(new byte[] { 1, 2, 3 }, Receive(device, 3, () => device.Write(new byte[] { 1, 2, 3 })));
            device.Close();

            // An unknown serial number makes Open throw UnauthorizedAccessException.
            Assert.Throws<UnauthorizedAccessException>(() => new FtdiDevice().Open("UNKNOWN"));
        }

        [Fact]
        public void OpenByIndexEchoesWrittenBytes()
        {
            FtdiDevice device = new FtdiDevice();
            device.Open(1);
            Assert.True(device.IsOpen);
            Assert.Equal(new byte[] { 7 }, Receive(device, 1, () => device.Write(new byte[] { 7 })));
            device.Close();

            Assert.Throws<UnauthorizedAccessException>(() => new FtdiDevice().Open(6));
        }

        [Fact]
        public void WritesArriveInOrderOnTheReaderThread()
        {
            FtdiDevice device = new FtdiDevice();
            device.Open("FT2");
            int handlerThread = 0;
            device.DataReiceved += e => handlerThread = Thread.CurrentThread.ManagedThreadId;

            List<byte> received = Receive(device, 5, () =>
            {
                device.Write(new byte[] { 1, 2 });
                device.Write(new byte[] { 3, 4, 5 });
            });
            Assert.Equal(new byte[] { 1, 2, 3, 4, 5 }, received);
            // The id recorded by the handler differs from the test thread's, so events are raised
            // elsewhere.
            Assert.NotEqual(Thread.CurrentThread.ManagedThreadId, handlerThread);
            device.Close();

            // A failed read ends the reader's loop: no exception escapes the thread to end the
            // process.
            device.ReadVlaknoFunkce();
        }

        [Fact]
        public void ReadQueueStatusAndResetWhileTheReaderIsHeld()
        {
            FtdiDevice device = new FtdiDevice();
            device.Open("FT3");
            ManualResetEvent held = new ManualResetEvent(false);
            ManualResetEvent release = new ManualResetEvent(false);
            // The first event holds the reader inside this handler until release is set, and held
            // tells the test it got there.
            device.DataReiceved += e => { held.Set(); release.WaitOne(); };
            device.Write(new byte[] { 1 });
            Assert.True(held.WaitOne(5000));

            // The reader thread waits in the handler, so it takes nothing from the queue.
            device.Write(new byte[] { 2, 3, 4 });
            // With the reader held, all three bytes stay queued.
            Assert.Equal(3, device.GetQueueStatus());
            byte[] bytes;
            device.Read(2, out bytes);
            Assert.Equal(new byte[] { 2, 3 }, bytes);

            // Only byte 4 is left, so Read(2) blocks until writing 5 makes two bytes available.
            Thread blocked = new Thread(() => device.Read(2, out bytes));
            blocked.Start();
            Assert.False(blocked.Join(200));
            device.Write(new byte[] { 5 });
            Assert.True(blocked.Join(5000));
            Assert.Equal(new byte[] { 4, 5 }, bytes);

            device.Write(new byte[] { 6 });
            Assert.Equal(1, device.GetQueueStatus());
            // Reset drops the queued byte 6, so the count falls from 1 to 0.
            device.Reset();
            Assert.Equal(0, device.GetQueueStatus());
            release.Set();

            // The running reader takes none of the bytes that Read waits for.
            blocked = new Thread(() => device.Read(2, out bytes));
            blocked.Start();
            Assert.False(blocked.Join(200));
            device.Write(new byte[] { 7 });
            // The pause leaves byte 7 alone in the queue while the reader runs, yet Read still
            // gets it together with 8.
            Thread.Sleep(200);
            device.Write(new byte[] { 8 });
            Assert.True(blocked.Join(5000));
            Assert.Equal(new byte[] { 7, 8 }, bytes);
            device.Close();
        }

        [Fact]
        public void CloseStopsTheReaderAndFreesTheDevice()
        {
            FtdiDevice device = new FtdiDevice();
            device.Open("FT4");
            Thread reader = null;
            device.DataReiceved += e => reader = Thread.CurrentThread;
            Receive(device, 1, () => device.Write(new byte[] { 1 }));

            device.Close();
            Assert.False(device.IsOpen);
            // Join returns true only after the reader thread has ended, which Close must bring
            // about.
            Assert.True(reader.Join(5000));

            FtdiDevice again = new FtdiDevice();
            // Opening the same serial number again works because Close freed it.
            again.Open("FT4");
            again.Close();
        }

        [Fact]
        public void FailedDriverCallsRaiseFtdiExceptionNamingTheCall()
        {
            FtdiDevice device = new FtdiDevice();
            device.Open("FT5");
            // After Close every driver call fails.
            device.Close();

            byte[] bytes;
            // Each message has the form "<driver call>() failed".
            Assert.Equal("FT_Read() failed", Assert.Throws<FtdiException>(() => device.Read(1, out bytes)).Message);
            Assert.Equal("FT_GetQueueStatus() failed", Assert.Throws<FtdiException>(() => device.GetQueueStatus()).Message);
            Assert.Equal("FT_ResetDevice() failed", Assert.Throws<FtdiException>(() => device.Reset()).Message);
            Assert.Equal("FT_Close() failed", Assert.Throws<FtdiException>(() => device.Close()).Message);
            FtdiException write = Assert.Throws<FtdiException>(() => device.Write(new byte[] { 1 }));

            // The round trip through BinaryFormatter shows that FtdiException can be serialized
            // and keeps its Message.
            BinaryFormatter formatter = new BinaryFormatter();
            using (MemoryStream stream = new MemoryStream())
            {
                formatter.Serialize(stream, write);
                stream.Position = 0;
                Assert.Equal("FT_Write() failed", ((FtdiException)formatter.Deserialize(stream)).Message);
            }
        }
    }
}
