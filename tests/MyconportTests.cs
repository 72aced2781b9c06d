/*
 * Tests myconport against a socat pseudo-terminal pair. SerialPair is a class fixture shared by
 * every test: myconport opens COM3, while the tests write and read the device end DEV3 directly.
 * Tests in one class run one after another, and a still-open COM3 makes a second open throw, so
 * each test closes its port in a finally block. Blocking reads go through Within, so a lost byte
 * fails the test after five seconds instead of hanging it. Handle counts from /proc/self/fd check
 * that repeated calls do not leak.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace ComInterfaceForLorbenor.Tests
{
    /// <summary>
    /// A virtual null-modem pair from socat: myconport opens COM3, the tests play the device on DEV3.
    /// </summary>
    public sealed class SerialPair : IDisposable
    {
        /// <summary>
        /// A unique directory name keeps this fixture's COM3 and DEV3 links from clashing with any
        /// other fixture's.
        /// </summary>
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "serial-" + Guid.NewGuid().ToString("N"));
        public readonly FileStream Device;
        readonly Process socat;

        public SerialPair()
        {
            Directory.CreateDirectory(Dir);
            socat = Process.Start(new ProcessStartInfo("socat",
                $"pty,rawer,echo=0,link={Dir}/COM3 pty,rawer,echo=0,link={Dir}/DEV3") { UseShellExecute = false });
            // socat creates the links only after it has started, so this polls up to 100 times at
            // 50 ms, five seconds, for both links; if they never appear, the FileStream open below
            // throws.
            for (int i = 0; i < 100 && !(File.Exists(Dir + "/COM3") && File.Exists(Dir + "/DEV3")); i++)
                Thread.Sleep(50);
            // Set before any test constructs a myconport, so the variable is in place whenever
            // openPort runs.
            Environment.SetEnvironmentVariable("SERIAL_PORT_DIR", Dir);
            // A buffer size of 1 leaves FileStream no room to hold bytes back, so Send reaches
            // socat on Flush and Receive sees bytes as they arrive.
            Device = new FileStream(Dir + "/DEV3", FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 1);
        }

        public void Send(params byte[] bytes)
        {
            Device.Write(bytes, 0, bytes.Length);
            Device.Flush();
        }

        public string Receive(int count)
        {
            byte[] buffer = new byte[count];
            // A pty read can return fewer bytes than asked, so this loops until count bytes are
            // in, with each read bounded by Within; Receive(200) after 100 writes of "AT" may take
            // several reads.
            for (int got = 0; got < count; )
                got += Within(() => Device.Read(buffer, got, count - got));
            return Encoding.ASCII.GetString(buffer);
        }

        /// <summary>Runs a call that may block, failing the test instead of hanging it.</summary>
        public static T Within<T>(Func<T> call)
        {
            // On a timeout the task keeps running in the background; only the failed assertion
            // stops the test.
            Task<T> task = Task.Run(call);
            Assert.True(task.Wait(5000), "timed out");
            return task.Result;
        }

        public void Dispose()
        {
            // The device end is closed before socat is killed, and the directory with its links is
            // removed last.
            Device.Dispose();
            socat.Kill();
            socat.WaitForExit();
            Directory.Delete(Dir, true);
        }
    }

    public class MyconportTests : IClassFixture<SerialPair>
    {
        readonly SerialPair pair;

        public MyconportTests(SerialPair pair)
        {
            this.pair = pair;
        }

        static myconport Open(string stopbits = "1")
        {
            myconport port = new myconport();
            port.openPort("COM3", 9600, stopbits, 0, 8);
            return port;
        }

        /// <summary>
        /// Polls up to 250 times at 20 ms, five seconds, and returns quietly on timeout, leaving
        /// the assertion that follows to report a shortfall.
        /// </summary>
        static void WaitForBytes(myconport port, int count)
        {
            for (int i = 0; i < 250 && port.ByteNum() < count; i++)
                Thread.Sleep(20);
        }

        static int OpenHandles()
        {
            // On Linux each entry is one open descriptor of this process, so a call that leaks a
            // handle raises the count by one.
            return Directory.GetFileSystemEntries("/proc/self/fd").Length;
        }

        [Fact]
        public void WriteSendsTheBytesAndNonAsciiAsQuestionMark()
        {
            myconport port = Open();
            try
            {
                port.Write("AT\u00e9");
                Assert.Equal("AT?", pair.Receive(3));

                // After 100 writes, a leak of one handle each would add about 100; the limit of 50
                // leaves room for unrelated descriptors.
                int handles = OpenHandles();
                for (int i = 0; i < 100; i++)
                    port.Write("AT");
                // Drains all 200 bytes so nothing from this test is left at the device end for the
                // next one.
                pair.Receive(200);
                Assert.True(OpenHandles() - handles < 50, "each Write leaves a handle open");
            }
            finally { port.Close(); }
        }

        [Fact]
        public void ByteNumCountsAndReadReturnsWhatTheDeviceSent()
        {
            myconport port = Open();
            try
            {
                // Three bytes with a zero in the middle; the test expects all three to be counted
                // and returned.
                pair.Send((byte)'x', 0, (byte)'y');
                WaitForBytes(port, 3);
                Assert.Equal(3, port.ByteNum());
                int read = 0;
                Assert.Equal("x\u0014y", SerialPair.Within(() => port.Read(3, ref read)));
                Assert.Equal(3, read);

                int handles = OpenHandles();
                // 100 zero bytes read one at a time, so the loop makes 100 Read calls and also
                // empties the input for later tests.
                pair.Send(new byte[100]);
                WaitForBytes(port, 100);
                for (int i = 0; i < 100; i++)
                    port.Read(1, ref read);
                Assert.True(OpenHandles() - handles < 50, "each Read leaves a handle open");
            }
            finally { port.Close(); }
        }

        [Fact]
        public void ClearcacheRxDropsTheQueuedInput()
        {
            myconport port = Open();
            try
            {
                pair.Send(1, 2, 3, 4);
                WaitForBytes(port, 4);
                port.Clearcache("RX");
                Assert.Equal(0, port.ByteNum());
            }
            finally { port.Close(); }
        }

        [Fact]
        public void SetComParaWithImmediateReadTimeoutsReturnsAtOnceOnAnEmptyPort()
        {
            myconport port = Open();
            try
            {
                // With these parameters, Read on a port with no input must come back at once: an
                // empty string, a count of zero, in under a second.
                port.setComPara(-1, 0, 0, 10, 500, 0x40, 0x40, 0, 0x11, 0x13, "2048", "512", 0, 0, 0);
                int read = -1;
                Stopwatch watch = Stopwatch.StartNew();
                Assert.Equal("", SerialPair.Within(() => port.Read(8, ref read)));
                Assert.Equal(0, read);
                Assert.True(watch.ElapsedMilliseconds < 1000);
            }
            finally { port.Close(); }
        }

        [Fact]
        public void CloseMakesWriteAndReadThrowAndASecondCloseDoesNothing()
        {
            myconport port = Open();
            port.Close();
            int read = 0;
            // Write and Read on a closed port throw the same message.
            Assert.Equal("串口未打开！", Assert.Throws<ApplicationException>(() => port.Write("x")).Message);
            Assert.Equal("串口未打开！", Assert.Throws<ApplicationException>(() => port.Read(1, ref read)).Message);
            // A second Close on an already closed port must not throw.
            port.Close();
        }

        string Stty()
        {
            Process stty = Process.Start(new ProcessStartInfo("stty", $"-F {pair.Dir}/COM3 -a")
                { UseShellExecute = false, RedirectStandardOutput = true });
            // Reading all output before WaitForExit keeps stty from blocking on a full pipe.
            string output = stty.StandardOutput.ReadToEnd();
            stty.WaitForExit();
            return output;
        }

        [Fact]
        public void OpenPortSetsTheLineAndThrowsWhereThePortCannotBeOpened()
        {
            // A pty keeps the speed and stop bits; it always reports 8 data bits and no parity.
            myconport port = new myconport();
            port.openPort("COM3", 19200, "2", 2, 7);
            try
            {
                string line = Stty();
                Assert.Contains("speed 19200 baud", line);
                Assert.Contains(" cstopb", line);
                Assert.Contains("-ixoff", line);
                // COM3 is still held by port, so opening it again throws.
                Assert.Equal("串口被占用，不能打开串口！", Assert.Throws<ApplicationException>(() => Open()).Message);
            }
            finally { port.Close(); }
            // Reopening with one stop bit must clear cstopb, showing that openPort sets the line
            // on each open rather than keeping the last settings.
            Open("1").Close();
            Assert.Contains("-cstopb", Stty());

            // COM9 has no link in the fixture directory, so its open fails with the same message
            // as a busy port.
            Assert.Equal("串口被占用，不能打开串口！",
                Assert.Throws<ApplicationException>(() => new myconport().openPort("COM9", 9600, "1", 0, 8)).Message);

            myconport nineBits = new myconport();
            try
            {
                // Nine data bits are refused with the DCB message; the finally block then calls
                // Close on a port that never opened.
                Assert.Equal("DCB设置错误，请检查DCB结构！",
                    Assert.Throws<ApplicationException>(() => nineBits.openPort("COM3", 9600, "1", 0, 9)).Message);
            }
            finally { nineBits.Close(); }
        }
    }
}
