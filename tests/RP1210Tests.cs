/*
 * Provides AdapterTest, the base of every test class here, which gives each test its own adapter
 * memory, favourites and pairing files. It also tests RP1210Impl against the vendor library:
 * connecting and its errors, passing messages between two clients, commands, identity, error
 * texts, CAN statistics and the ioctl calls. The tests run one at a time because each one points
 * process-wide environment variables at its own temporary files.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using Pelroria.RP1210.Communication;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Pelroria.Tests
{
    /// <summary>
    /// Gives each test a new adapter stand-in memory (the file PELRORIA_ADAPTER_STATE names).
    /// </summary>
    public abstract class AdapterTest : IDisposable
    {
        internal const string Vendor = "PLRWIR32";
        /// <summary>
        /// GetTempFileName creates each file. The constructor deletes State and Favorites again so
        /// each test starts with neither file present, while Pairings stays as an empty file.
        /// </summary>
        protected readonly string State = Path.GetTempFileName();
        protected readonly string Favorites = Path.GetTempFileName();
        protected readonly string Pairings = Path.GetTempFileName();

        protected AdapterTest()
        {
            File.Delete(State);
            File.Delete(Favorites);
            Environment.SetEnvironmentVariable("PELRORIA_ADAPTER_STATE", State);
            Environment.SetEnvironmentVariable("PELRORIA_BT_PAIRINGS", Pairings);
            // Cleared so that only a test that sets it, such as the device finder tests in their
            // constructor, sees a Bluetooth device list.
            Environment.SetEnvironmentVariable("PELRORIA_BT_DEVICES", null);
        }

        /// <summary>
        /// Sets keys of the adapter's memory, as its file holds them ("key=value" lines).
        /// </summary>
        protected void SetAdapterState(params string[] lines) => File.WriteAllLines(State, lines);

        /// <summary>
        /// Single throws when the key is missing or appears twice. The value is everything after
        /// "key=".
        /// </summary>
        protected string AdapterState(string key) =>
            File.ReadAllLines(State).Single(line => line.StartsWith(key + "=")).Substring(key.Length + 1);

        /// <summary>
        /// Virtual so that a subclass can delete its own files after calling this.
        /// </summary>
        public virtual void Dispose()
        {
            File.Delete(State);
            File.Delete(Favorites);
            File.Delete(Pairings);
        }
    }

    /// <summary>
    /// RP1210Impl on the RP1210 stand-in (stubs/rp1210.c), loaded through the kernel32 stand-in.
    /// </summary>
    public class RP1210Tests : AdapterTest
    {

        /// <summary>
        /// Connects on device 1 with J1939 and automatic baud, and accepts any client id from 0 to
        /// 127 as success.
        /// </summary>
        private static RP1210Impl Connected(string vendor = Vendor)
        {
            var rp1210 = new RP1210Impl(vendor);
            Assert.InRange(rp1210.Connect(1, "J1939:Baud=Auto"), 0, 127);
            return rp1210;
        }

        [Fact]
        public void LoadConnectDisconnectDispose()
        {
            var rp1210 = new RP1210Impl(Vendor);
            // The first client gets id 0. A second Connect on the same object is expected to
            // return 130 rather than another id.
            Assert.Equal(0, rp1210.Connect(1, "J1939"));
            Assert.True(rp1210.IsConnected);
            Assert.Equal(0, rp1210.ClientId);
            Assert.Equal(130, rp1210.Connect(1, "J1939"));
            Assert.Equal(0, rp1210.Disconnect());
            Assert.False(rp1210.IsConnected);
            // The other overloads are tried after a Disconnect: one with two buffer sizes, and one
            // with a window handle and packetizing on.
            Assert.Equal(0, rp1210.Connect(1, "CAN", 8000, 8000));
            rp1210.Disconnect();
            Assert.Equal(0, rp1210.Connect(IntPtr.Zero, 1, "J1708", 0, 0, AppPacketizingStatus.On));
            rp1210.Dispose();
            // After Dispose, calls throw ObjectDisposedException instead of reaching the library.
            Assert.Throws<ObjectDisposedException>(() => rp1210.Disconnect());
        }

        [Fact]
        public void ConnectErrorsLeaveItUnconnected()
        {
            // Loading an unknown vendor library fails in the constructor with Win32 error 126.
            Assert.Equal(126, Assert.Throws<Win32Exception>(() => new RP1210Impl("NOSUCHVENDOR")).NativeErrorCode);
            using (var rp1210 = new RP1210Impl(Vendor))
            {
                // Bad device and protocol values come back as RP1210ErrorCodes values and leave
                // the object unconnected, with ClientId reading 128.
                Assert.Equal((short)RP1210ErrorCodes.InvalidDevice, rp1210.Connect(7, "J1939"));
                Assert.Equal((short)RP1210ErrorCodes.InvalidProtocol, rp1210.Connect(1, "NOPE"));
                Assert.False(rp1210.IsConnected);
                Assert.Equal(128, rp1210.ClientId);
            }
        }

        [Fact]
        public void MessagesPassBetweenClientsOnceFiltersPass()
        {
            // Two connections to the same adapter act as sender and reader.
            using (var sender = Connected())
            using (var reader = Connected())
            {
                byte[] message = { 0x18, 0xEA, 0xFF, 0x00 };
                var buffer = new byte[64];
                Assert.Equal(0, sender.SendMessage(message, 4, TransmitNotifyStatus.NoNotify, BlockStatus.On));
                // Nothing reaches the reader while its filters are in their starting state.
                Assert.Equal(0, reader.ReadMessage(ref buffer, 64, BlockStatus.Off));

                Assert.Equal(0, reader.SetAllFilterStatesToPass());
                sender.SendMessage(message, 4, TransmitNotifyStatus.NoNotify, BlockStatus.On);
                // The read returns 8 for a 4-byte message: four bytes come before the message
                // data, which the next line finds at offset 4.
                Assert.Equal(8, reader.ReadMessage(ref buffer, 64, BlockStatus.Off));
                Assert.Equal(message, new ArraySegment<byte>(buffer, 4, 4));
                // Without echo, the sender does not read back its own message.
                Assert.Equal(0, sender.ReadMessage(ref buffer, 64, BlockStatus.Off));
            }
        }

        [Fact]
        public void CommandsSetFiltersAndEcho()
        {
            using (var rp1210 = Connected())
            {
                var data = new byte[0];
                // SendCommand takes the command either as the enum or as its short value; both
                // forms are tried in this test.
                Assert.Equal(0, rp1210.SendCommand(RP1210SendCommands.SetAllFilterStatesToPass, ref data, 0));
                Assert.Equal(0, rp1210.SetEcho(EchoStatus.On));
                var buffer = new byte[16];
                rp1210.SendMessage(new byte[] { 7 }, 1, TransmitNotifyStatus.NoNotify, BlockStatus.On);
                // With echo on, the sender reads back its own 1-byte message as 5 bytes: the
                // four-byte prefix plus the data.
                Assert.Equal(5, rp1210.ReadMessage(ref buffer, 16, BlockStatus.Off));

                Assert.Equal(0, rp1210.SetAllFiltersStatesToDiscard());
                rp1210.SendMessage(new byte[] { 7 }, 1, TransmitNotifyStatus.NoNotify, BlockStatus.On);
                Assert.Equal(0, rp1210.ReadMessage(ref buffer, 16, BlockStatus.Off));

                Assert.Equal(0, rp1210.SendCommand((short)RP1210SendCommands.SetAllFilterStatesToPass, ref data, 0));
                rp1210.SendMessage(new byte[] { 7 }, 1, TransmitNotifyStatus.NoNotify, BlockStatus.On);
                Assert.Equal(5, rp1210.ReadMessage(ref buffer, 16, BlockStatus.Off));
                // An unknown command number returns CommandNotSupported instead of throwing.
                Assert.Equal((short)RP1210ErrorCodes.CommandNotSupported, rp1210.SendCommand(0x7FF, ref data, 0));
            }
        }

        [Fact]
        public void IdentityComesFromTheAdapter()
        {
            using (var rp1210 = new RP1210Impl(Vendor))
            {
                // Before Connect there is no client, so reading the serial number returns 128.
                Assert.Equal(128, rp1210.ReadSerialNumber(out _));
                rp1210.Connect(1, "J1939");
                Assert.Equal(0, rp1210.ReadSerialNumber(out var serial));
                Assert.Equal("PLR020000000001", serial);
                rp1210.ReadVersion(out var dllMajor, out var dllMinor, out var apiMajor, out var apiMinor);
                Assert.Equal("1.0 3.0", $"{dllMajor}.{dllMinor} {apiMajor}.{apiMinor}");
                // ReadDetailedVersion gives the API version first and the DLL version second, the
                // reverse of ReadVersion's order, as the two string checks show.
                Assert.Equal(0, rp1210.ReadDetailedVersion(out var api, out var dll, out _));
                Assert.Equal("3.0 1.0", $"{api} {dll}");
            }
        }

        [Fact]
        public void ErrorsAndStatus()
        {
            using (var rp1210 = Connected())
            {
                // A known code returns 0 with its text, and an unknown code such as 1234 returns
                // 154.
                Assert.Equal(0, rp1210.GetErrorMsg(129, out var text));
                Assert.Equal("Invalid client id", text);
                Assert.Equal(154, rp1210.GetErrorMsg(1234, out _));
                Assert.Equal("Invalid ioctl id", rp1210.GetErrorText(600));

                var data = new byte[0];
                var code = rp1210.SendCommand(0x7FF, ref data, 0);
                var sub = 0;
                // GetLastErrorMsg takes the code just returned, reports it back in sub and gives
                // its text.
                Assert.Equal(0, rp1210.GetLastErrorMsg(code, ref sub, out text));
                Assert.Equal(code, sub);
                Assert.Equal("Command not supported", text);

                var status = new byte[16];
                Assert.Equal(0, rp1210.GetHardwareStatus(ref status, 16, BlockStatus.Off));
                // Only the first two status bytes are checked.
                Assert.Equal(new byte[] { 3, 1 }, new ArraySegment<byte>(status, 0, 2));
                // The connect check accepts a client id. The send-command check throws
                // RP1210Exception carrying the error text instead of returning false.
                Assert.True(rp1210.IsConnectReturnCodeValid(rp1210.ClientId));
                var error = Assert.Throws<RP1210Exception>(() => rp1210.IsSendCommandReturnCodeValid(0x7FF, code));
                Assert.Contains("Command not supported", error.Message);
            }
        }

        [Theory]
        [InlineData(Vendor)]
        [InlineData("SOFTRP32")]
        public void CanStatisticsCountTheTraffic(string vendor)
        {
            using (var rp1210 = Connected(vendor))
            {
                // errorFrames starts at 99, so the assertion shows that the call wrote it.
                uint errorFrames = 99, load = 0;
                Assert.Equal(0, rp1210.ClearCANBusStats());
                for (var i = 0; i < 20; i++)
                {
                    rp1210.SendMessage(new byte[8], 8, TransmitNotifyStatus.NoNotify, BlockStatus.On);
                }

                Assert.Equal(0, rp1210.GetCANErrorFrameCount(ref errorFrames));
                // Twenty 8-byte sends give an error frame count of 20, and the bus load must lie
                // between 5 and 1000.
                Assert.Equal(20u, errorFrames);
                Assert.Equal(0, rp1210.GetCANBusLoad(ref load));
                Assert.InRange(load, 5u, 1000u);

                // Clearing the statistics brings the count back to 0.
                rp1210.ClearCANBusStats();
                rp1210.GetCANErrorFrameCount(ref errorFrames);
                Assert.Equal(0u, errorFrames);
            }
        }

        [Fact]
        public void IoctlsReachTheAdapterAndAnswerBack()
        {
            using (var rp1210 = Connected())
            {
                Assert.Equal(0, rp1210.IoctlSetConfig(new SCONFIG { Parameter = (uint)RP1210IoctlConfigs.P1_MIN, Value = 5 }));
                Assert.Equal(0, rp1210.IoctlSetConfig(new[]
                {
                    new SCONFIG { Parameter = (uint)RP1210IoctlConfigs.W1, Value = 300 },
                    new SCONFIG { Parameter = (uint)RP1210IoctlConfigs.W2, Value = 20 }
                }));
                var one = new SCONFIG { Parameter = (uint)RP1210IoctlConfigs.P1_MIN };
                Assert.Equal(0, rp1210.IoctlGetConfig(ref one));
                Assert.Equal(5u, one.Value);
                var many = new[] { new SCONFIG { Parameter = (uint)RP1210IoctlConfigs.W2 }, new SCONFIG { Parameter = (uint)RP1210IoctlConfigs.W1 } };
                // Values come back in the order the parameters are asked for, not the order in
                // which they were set.
                Assert.Equal(0, rp1210.IoctlGetConfig(ref many));
                Assert.Equal(new uint[] { 20, 300 }, new[] { many[0].Value, many[1].Value });

                var output = new byte[64];
                // The ref buffer comes back holding only the reply, so a 64-byte buffer compares
                // equal to the 4 bytes that were sent, which the adapter echoes.
                Assert.Equal(0, rp1210.IoctlFastInit(new byte[] { 0xC1, 0x33, 0xF1, 0x81 }, ref output));
                Assert.Equal(new byte[] { 0xC1, 0x33, 0xF1, 0x81 }, output);
                output = new byte[64];
                Assert.Equal(0, rp1210.IoctlFiveBaud(new byte[] { 0x33 }, ref output));
                Assert.Equal(new byte[] { 0x33 }, output);
                Assert.Equal(0, rp1210.IoctlKLineOnly(Iso9141KLineOnly.Both));

                byte[] eol = { 1, 2, 3 }, none = new byte[0], read = new byte[32];
                // EOL config writes when the second array is empty and reads into the second when
                // the first is empty. When both arrays are non-empty it returns 144.
                Assert.Equal(0, rp1210.IoctlEolConfig(ref eol, ref none));
                Assert.Equal(0, rp1210.IoctlEolConfig(ref none, ref read));
                Assert.Equal(eol, read);
                Assert.Equal(144, rp1210.IoctlEolConfig(ref eol, ref read));

                var pin = new PIN_VOLTAGE { PinBase = 1 };
                // The call fills PinVoltage in the struct passed by ref; pin 1 is expected to read
                // 12000.
                Assert.Equal(0, rp1210.IoctlGetPinVoltage(ref pin));
                Assert.Equal(12000, pin.PinVoltage);
            }
        }
    }
}
