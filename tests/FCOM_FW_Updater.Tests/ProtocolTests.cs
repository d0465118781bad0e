/*
 * Exercises COBS framing in memory, then serial commands against a device process started by
 * DeviceStandIn. RoundTrip encodes a frame, checks that the only zero byte is the final one, and
 * decodes it back. The device tests run commands in a set order, because writes and the status
 * flag depend on an earlier START_PROG operation with the installer PIN.
 */
using System;
using System.Linq;
using SerialComm;
using Xunit;

public class ProtocolTests
{
    static byte[] RoundTrip(byte[] frame)
    {
        // Each started run of 254 bytes needs one code byte, plus the zero delimiter checked
        // below; 600 bytes give 600 + 2 + 2 = 604.
        var encoded = new byte[frame.Length + frame.Length / 254 + 2];
        ushort length = SerialCommunication.CobsEncode(frame, (ushort)frame.Length, ref encoded);
        // The only index holding zero must be length - 1, so the delimiter is counted in the
        // returned length and no zero appears inside the frame.
        Assert.Equal(new[] { length - 1 }, Enumerable.Range(0, length).Where(i => encoded[i] == 0));

        var decoded = new byte[length];
        ushort decodedLength = SerialCommunication.CobsDecode(encoded, length, ref decoded);
        return decoded.Take(decodedLength).ToArray();
    }

    [Fact]
    public void CobsGivesBackFramesWithZerosAndLongRuns()
    {
        byte[] zeros = { 0x00, 0x11, 0x00, 0x00, 0x22, 0x00 };
        Assert.Equal(zeros, RoundTrip(zeros));
        // 600 nonzero bytes (1..255 repeating) force the encoder to split runs longer than 254
        // bytes.
        byte[] longRun = Enumerable.Range(0, 600).Select(i => (byte)(i % 255 + 1)).ToArray();
        Assert.Equal(longRun, RoundTrip(longRun));
    }

    [Fact]
    public void CobsDecodeRefusesACodeRunningPastTheFrame()
    {
        var output = new byte[16];
        // Code 0x05 promises four data bytes but only one follows before the zero, so decoding
        // must return length 0.
        Assert.Equal(0, SerialCommunication.CobsDecode(new byte[] { 0x05, 0x11, 0x00 }, 3, ref output));
    }

    [Fact]
    public void ReadMemoryGivesBackWhatWriteMemoryStoredInTheSession()
    {
        using (var device = new DeviceStandIn())
        {
            byte[] data = Enumerable.Range(0, 300).Select(i => (byte)i).ToArray();
            // Before START_PROG with the installer PIN, WriteMemory must return false.
            Assert.False(SerialCommunication.WriteMemory(ref device.serialPort, data, 0, 0x80001000, 300));

            SerialCommunication.PerformOperation(ref device.serialPort, SerialCommunication.COMM_CMD_OPER_START_PROG, SerialCommunication.debugInstallerPIN);
            Assert.True(SerialCommunication.WriteMemory(ref device.serialPort, data, 0, 0x80001000, 300));

            var read = new byte[300];
            Assert.Equal(300, SerialCommunication.ReadMemory(ref device.serialPort, ref read, 0, 0x80001000, 300));
            Assert.Equal(data, read);
        }
    }

    [Fact]
    public void ClockStatusAndEventLogFollowWhatWasDone()
    {
        using (var device = new DeviceStandIn())
        {
            uint count, first, last;
            Assert.True(SerialCommunication.GetEventLogInfo(ref device.serialPort, out count, out first, out last));
            Assert.Equal(new uint[] { 0, 0, 0 }, new[] { count, first, last });

            const uint timestamp = 1800000000;
            Assert.Equal(0, SerialCommunication.SetDateTimeCommand(ref device.serialPort, timestamp));
            SerialCommunication.PerformOperation(ref device.serialPort, SerialCommunication.COMM_CMD_OPER_START_PROG, SerialCommunication.debugInstallerPIN);

            var status = new byte[16];
            Assert.Equal(5, SerialCommunication.ReadRealTimeStatus(ref device.serialPort, ref status));
            Assert.InRange(BitConverter.ToUInt32(status, 0), timestamp, timestamp + 5);
            Assert.Equal(1, status[4]);

            SerialCommunication.PerformOperation(ref device.serialPort, SerialCommunication.COMM_CMD_OPER_REBOOT, SerialCommunication.debugInstallerPIN);
            Assert.Equal(5, SerialCommunication.ReadRealTimeStatus(ref device.serialPort, ref status));
            Assert.Equal(0, status[4]);

            Assert.True(SerialCommunication.GetEventLogInfo(ref device.serialPort, out count, out first, out last));
            Assert.Equal(new uint[] { 3, 1, 3 }, new[] { count, first, last });
        }
    }
}
