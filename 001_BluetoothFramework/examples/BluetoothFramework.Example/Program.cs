// Checks the radio, scans for a few seconds, then connects to the device named on the command line,
// writes a line, prints what comes back and closes.
using System;
using System.Text;
using System.Threading;
using BluetoothFramework.Bluetooth;
using BluetoothFramework.Bluetooth.Session;
using BluetoothFramework.Types;

var manager = BluetoothManager.Create();
manager.OnBluetoothStatusChangedHandler += (_, status) => Console.WriteLine($"radio: {status}");
manager.CheckBluetoothStatus();
Thread.Sleep(500);

ISession chosen = null;
var stopped = new ManualResetEventSlim();
manager.OnScanStatusChangedEventHandler += (_, status) =>
{
    Console.WriteLine($"scan: {status}");
    if (status == ScanStatus.Stopped)
    {
        stopped.Set();
    }
};
manager.OnDeviceFoundEventHandler += (_, session) =>
{
    Console.WriteLine($"found: {session.Name} {session.Address:X12} {session.BluetoothType} paired={session.IsPaired}");
    if (args.Length > 0 && session.Name == args[0])
    {
        chosen = session;
    }
};
manager.Scan(3000);
stopped.Wait(10000);

if (chosen == null)
{
    Console.WriteLine(args.Length > 0 ? $"no device named {args[0]}" : "usage: give a device name to connect to");
    return;
}

var connected = new ManualResetEventSlim();
chosen.OnConnectStatusChanged += (_, status) =>
{
    Console.WriteLine($"connect: {status}");
    if (status == ConnectStatus.Connected || status == ConnectStatus.Error)
    {
        connected.Set();
    }
};
chosen.OnDataReceived += (_, data) =>
{
    if (data.Length > 0)
    {
        Console.Write($"received: {Encoding.ASCII.GetString(data)}");
    }
};
chosen.Connect();
connected.Wait(10000);
if (chosen.IsConnected)
{
    // The writer is ready a moment after the link reports Connected.
    SpinWait.SpinUntil(() => chosen.Write(Encoding.ASCII.GetBytes("hello\n")), 5000);
    Thread.Sleep(1000);
}
chosen.Close();
Thread.Sleep(500);
