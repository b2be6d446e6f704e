/*
 * Finds nearby classic and BLE devices, lists paired classic devices, and opens connections that
 * are returned as IBluetoothClient wrappers. ScanClients first collects classic discovery results
 * on a worker thread. It then adds a BLE scan if the adapter reports availability, and passes the
 * combined list to a callback. ConnectTo branches on the device type: classic ids are parsed as
 * Bluetooth addresses and connected over the serial port service on a fresh client, while BLE ids
 * go through BleConnect. BleConnect looks for a GATT service whose characteristics match a
 * BleServices preset. PairedDevices and IsPaired reuse the shared classic client, while
 * IsBluetoothReady queries WMI instead.
 */
using BluetoothManager.Client;
using BluetoothManager.Client.Info;
using BluetoothManager.Data;
using BluetoothManager.Types;
using InTheHand.Bluetooth;
using InTheHand.Net;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using InTheHand.Net.Sockets;
using InTheHand.Net.Bluetooth;
using System.Management;

namespace BluetoothManager
{
    /// <summary>
    /// Entry point for scanning, pairing and connecting. One classic client serves scanning and
    /// pairing queries; each classic connection opens its own, as a client holds one socket.
    /// </summary>
    public class Bluetooth
    {
        /// <summary>
        /// Used only by ScanClients and PairedDevices; ConnectTo never touches it, so disposing it
        /// leaves open connections alone.
        /// </summary>
        private readonly BluetoothClient _classicClient = new BluetoothClient();

        /// <summary>
        /// Disposes the scanning client; a ClassicClient keeps its own client until it is closed.
        /// </summary>
        public void Dispose()
        {
            this._classicClient.Dispose();
        }

        /// <summary>
        /// Results arrive through the callback rather than a return value, because an async void
        /// method cannot be awaited. Classic entries always come before BLE entries, and the list
        /// is empty when both scans find nothing or fail.
        /// </summary>
        public async void ScanClients(Action<List<IBluetoothClientInfo>> callback)
        {
            var clientList = new List<IBluetoothClientInfo>();
            await Task.Run(() =>
            {
                try
                {
                    // A discovery failure is swallowed, which leaves no classic entries while the
                    // BLE scan still runs.
                    _classicClient.DiscoverDevices().Select(dev => new ClassicClientInfo(dev)).ToList()
                        .ForEach(client => clientList.Add(client));
                }
                catch (Exception ex)
                {
                    
                }
            });

            try
            {
                // The BLE scan is skipped when no adapter is available, and an exception here
                // keeps only the classic entries already gathered.
                if (await InTheHand.Bluetooth.Bluetooth.GetAvailabilityAsync())
                {
                    var bleDevList = await InTheHand.Bluetooth.Bluetooth.ScanForDevicesAsync();
                    clientList.AddRange(bleDevList.Select(x => new BleClientInfo(x)));
                }
            }
            catch (Exception e)
            {
                
            }

            // The callback runs once, after both scans; a null callback is skipped.
            callback?.Invoke(clientList);
        }

        /// <summary>
        /// Requests an LE scan that keeps repeated advertisements and does nothing when BLE is
        /// unavailable. BleConnect issues the same request when a device lookup fails.
        /// </summary>
        public async void ReloadBleDevices()
        {
            if (await InTheHand.Bluetooth.Bluetooth.GetAvailabilityAsync())
            {
                await InTheHand.Bluetooth.Bluetooth.RequestLEScanAsync(new BluetoothLEScanOptions()
                {
                    KeepRepeatedDevices = true
                });
            }
        }

        /// <summary>
        /// Returns null for an unknown type, a failed BLE setup, or a classic socket that did not
        /// end up connected. For Classic, id must parse as a Bluetooth address, otherwise
        /// BluetoothAddress.Parse throws.
        /// </summary>
        public async Task<IBluetoothClient> ConnectTo(BluetoothType type, string id)
        {
            switch (type)
            {
                case BluetoothType.Classic:
                    var classicDevice = new BluetoothDeviceInfo(BluetoothAddress.Parse(id));
                    // Each connection gets its own client, which the returned ClassicClient owns
                    // and closes.
                    var classicClient = new BluetoothClient();

                    // An exception from pairing or Connect is rethrown by the await, so in that
                    // case ConnectTo throws instead of returning null.
                    await Task.Run(() =>
                    {
                        // Pairing is requested only for devices not yet authenticated, using a
                        // fixed PIN.
                        if (!classicDevice.Authenticated)
                        {
                            BluetoothSecurity.PairRequest(classicDevice.DeviceAddress, "1234");
                        }

                        classicClient.Connect(classicDevice.DeviceAddress, BluetoothService.SerialPort);
                        classicClient.Client.SendBufferSize = 2;
                        classicClient.Client.ReceiveBufferSize = 5;
                    });

                    
                    // Connect runs on a worker thread; the connected state is read afterwards to
                    // decide whether to wrap the client.
                    if (!classicClient.Connected)
                    {
                        return null;
                    }
                    return new ClassicClient(classicDevice, classicClient);
                case BluetoothType.Ble:
                    return await BleConnect(id);
                default:
                    return null;
            }
        }

        /// <summary>
        /// Resolves the device, connects GATT, then scans the primary services for one matching a
        /// preset's service UUID whose characteristics include that preset's read and write ids.
        /// </summary>
        private async Task<IBluetoothClient> BleConnect(string id)
        {
            if (!await InTheHand.Bluetooth.Bluetooth.GetAvailabilityAsync())
            {
                return null;
            }
            var device = await BluetoothDevice.FromIdAsync(id);
            try
            {
                // Reading Id serves as a probe. If it throws, the device counts as unresolved, a
                // repeating LE scan is requested, and the lookup is retried once.
                _ = device.Id;
            }
            catch (Exception e)
            {
                await InTheHand.Bluetooth.Bluetooth.RequestLEScanAsync(new BluetoothLEScanOptions()
                {
                    KeepRepeatedDevices = true
                });
                device = await BluetoothDevice.FromIdAsync(id);
            }
            try
            {
                // A second failed probe gives up with null.
                _ = device.Id;
            }
            catch (Exception e)
            {
                return null;
            }

            // For each service, presets are tried in this order, and the first service yielding
            // both characteristics wins.
            var manufacturerList = new List<BleServices>()
            {
                BleServices.Nordic_nRF, BleServices.TI_CC254X
            };
            GattCharacteristic readChar = null;
            GattCharacteristic writeChar = null;
            // If the GATT link did not come up, the method returns null without searching.
            await device.Gatt.ConnectAsync();
            if (!device.Gatt.IsConnected)
            {
                return null;
            }
            
            try
            {
                var serviceList = await device.Gatt.GetPrimaryServicesAsync();
                foreach (var gattService in serviceList)
                {
                    foreach (var manufacturer in manufacturerList.Where(manufacturer =>
                        gattService.Uuid.Value == manufacturer.ServiceId))
                    {
                        foreach (var gattCharacteristic in await gattService.GetCharacteristicsAsync())
                        {
                            // Notifications start as soon as the read characteristic is found,
                            // before the write one is known. When ReadCharId equals WriteCharId,
                            // as in the second preset, one characteristic passes both checks in
                            // the same pass. The first check stores it as readChar while writeChar
                            // is still null, and the second stores it as writeChar and returns a
                            // client whose two characteristics are the same object.
                            if (gattCharacteristic.Uuid == manufacturer.ReadCharId)
                            {
                                await gattCharacteristic.StartNotificationsAsync();
                                readChar = gattCharacteristic;
                                if (writeChar != null)
                                {
                                    return new BleClient(device, gattService, readChar, writeChar);
                                }
                            }

                            if (gattCharacteristic.Uuid == manufacturer.WriteCharId)
                            {
                                writeChar = gattCharacteristic;
                                if (readChar != null)
                                {
                                    return new BleClient(device, gattService, readChar, writeChar);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Any failure during discovery drops the GATT connection before returning null.
                device.Gatt.Disconnect();
                return null;
            }

            // Reached when no service offered both characteristics; the GATT connection goes
            // with it.
            device.Gatt.Disconnect();
            return null;
        }
        
        /// <summary>
        /// Lists classic paired devices only, taken from the shared client; BLE devices never
        /// appear here.
        /// </summary>
        public List<IBluetoothClientInfo> PairedDevices()
        {
            var result = new List<IBluetoothClientInfo>();
            var pairedDevices = _classicClient.PairedDevices;
            result.AddRange(pairedDevices.Select(x => new ClassicClientInfo(x)));
            return result;
        }

        public bool IsPaired(string id)
        {
            // Matches against ClassicClientInfo ids, so id must be an exact, case-sensitive match
            // for the string BluetoothAddress.ToString produces.
            return PairedDevices().Select(x => x.Id).ToList().Contains(id);
        }

        public bool IsBluetoothReady()
        {
            // Readiness means at least one Plug and Play entity runs under the BthLEEnum service;
            // the check uses WMI, not the Bluetooth libraries.
            using var searcher = new ManagementObjectSearcher(new SelectQuery("SELECT DeviceId FROM Win32_PnPEntity WHERE service='BthLEEnum'"));
            using var devices = searcher.Get();
            return devices.Count > 0;
        }
    }
}
