/*
 * A console run that scans once, optionally swaps one message with the BLE device whose id is the
 * first argument, and then prints two classic-side queries. ScanClients reports through a
 * callback, so a TaskCompletionSource turns it into an awaitable list. The reply to the write is
 * awaited the same way, with a five-second limit. Show prints each query's result or its exception
 * type and base message, so a failing call does not end the run.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using BluetoothManager;
using BluetoothManager.Client;
using BluetoothManager.Types;

// Scans, talks to the BLE device whose id is given, then asks the classic calls what they know.
// Usage: BluetoothManager.Example <ble-id>   (the stand-in reads BLUETOOTH_STANDIN)
var bluetooth = new Bluetooth();

var scanned = new TaskCompletionSource<List<IBluetoothClientInfo>>();
bluetooth.ScanClients(list => scanned.SetResult(list));
foreach (var info in await scanned.Task)
{
    Console.WriteLine($"found {info.Type} {info.Id} \"{info.Name}\"");
}

var client = args.Length > 0 ? await bluetooth.ConnectTo(BluetoothType.Ble, args[0]) : null;
if (client == null)
{
    Console.WriteLine("no BLE link");
}
else
{
    var reply = new TaskCompletionSource<byte[]>();
    client.OnDataReceived += data => reply.TrySetResult(data);
    client.Write(Encoding.UTF8.GetBytes("hello\n"));
    var answer = await reply.Task.WaitAsync(TimeSpan.FromSeconds(5));
    Console.WriteLine($"sent hello, got back {Encoding.UTF8.GetString(answer).TrimEnd()}");
    client.Close();
}

Show("PairedDevices", () => bluetooth.PairedDevices().Count);
Show("IsBluetoothReady", () => bluetooth.IsBluetoothReady());
bluetooth.Dispose();

static void Show(string call, Func<object> answer)
{
    try
    {
        Console.WriteLine($"{call}: {answer()}");
    }
    catch (Exception e)
    {
        Console.WriteLine($"{call}: {e.GetType().Name}: {e.GetBaseException().Message}");
    }
}
