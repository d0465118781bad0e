using System;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;

/// <summary>
/// Runs stubs/fcom_device.py on Port for one test, and a serial port to talk to it directly.
/// </summary>
public sealed class DeviceStandIn : IDisposable
{
    public const string Port = "/dev/ttyUSB9";
    readonly Process process;
    public SerialPort serialPort = new SerialPort(Port);

    public DeviceStandIn(string options = "")
    {
        string dir = AppDomain.CurrentDomain.BaseDirectory;
        while (!File.Exists(Path.Combine(dir, "stubs", "fcom_device.py")))
            dir = Path.GetDirectoryName(dir.TrimEnd('/'));
        process = Process.Start(new ProcessStartInfo("python3",
            "stubs/fcom_device.py --port " + Port + " " + options)
        {
            WorkingDirectory = dir,
            UseShellExecute = false,
            RedirectStandardOutput = true
        });
        // The first line tells that the port is linked.
        process.StandardOutput.ReadLine();
        process.StandardOutput.ReadToEndAsync();
    }

    /// <summary>
    /// Reads length bytes of the device's flash from address, through SerialCommunication.
    /// </summary>
    public byte[] Read(uint address, int length)
    {
        var data = new byte[length];
        for (int done = 0; done < length; done += 1024)
        {
            ushort count = (ushort)Math.Min(1024, length - done);
            if (SerialComm.SerialCommunication.ReadMemory(ref serialPort, ref data, (uint)done, address + (uint)done, count) != count)
                throw new IOException("ReadMemory failed at " + (address + done));
        }
        return data;
    }

    /// <summary>
    /// Stops the device process, so that nothing answers on its port.
    /// </summary>
    public void Freeze()
    {
        Signal("STOP");
    }

    void Signal(string name)
    {
        Process.Start("kill", "-" + name + " " + process.Id).WaitForExit();
    }

    public void Dispose()
    {
        serialPort.Close();
        Signal("CONT");
        Signal("TERM");
        process.WaitForExit();
    }
}
