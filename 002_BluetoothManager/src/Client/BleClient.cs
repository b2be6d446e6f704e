/*
 * Wraps a connected GATT device and the read and write characteristics chosen by
 * Bluetooth.BleConnect behind IBluetoothClient. Values notified on the read characteristic are
 * forwarded as OnDataReceived, and the device's GATT disconnect is forwarded as
 * OnDeviceDisconnect. Close unhooks both handlers and clears every reference, so afterwards Id and
 * Name throw because Device is null.
 */
using System;
using System.Threading;
using System.Security.Cryptography.X509Certificates;
using BluetoothManager.Client.Info;
using BluetoothManager.Data;
using BluetoothManager.Types;
using InTheHand.Bluetooth;
using InTheHand.Net;

namespace BluetoothManager.Client
{
    internal class BleClient : IBluetoothClient
    {
        public BluetoothDevice Device { get; private set; }
        public GattService Service { get; private set; }
        public GattCharacteristic ReadChar { get; private set; }
        public GattCharacteristic WriteChar { get; private set; }
        public event OnDataReceivedEvent OnDataReceived;
        public event OnDeviceDisconnectEvent OnDeviceDisconnect;
        /// <summary>
        /// Becomes false after Close, because Device is cleared.
        /// </summary>
        public bool IsConnected => this.Device?.Gatt?.IsConnected ?? false;

        public BleClient(BluetoothDevice device, GattService service, GattCharacteristic readChar, GattCharacteristic writeChar)
        {
            this.Device = device;
            this.Service = service;
            this.ReadChar = readChar;
            this.WriteChar = writeChar;
            // BleConnect has already started notifications on ReadChar, so values flow as soon as
            // this handler is attached.
            this.ReadChar.CharacteristicValueChanged += this.Characteristic_CharacteristicValueChanged;
            device.GattServerDisconnected += this.Device_GattServerDisconnected;
        }
        

        private void Characteristic_CharacteristicValueChanged(object sender, GattCharacteristicValueChangedEventArgs e)
        {
            var data = e.Value;
            this.OnDataReceived?.Invoke(data);
        }

        /// <summary>
        /// Blocks the caller until the write with response completes. It returns false only after
        /// Close, when WriteChar is null, and a failed write surfaces as an AggregateException from
        /// Wait.
        /// </summary>
        public bool Write(byte[] data)
        {
            if (this.WriteChar == null)
            {
                return false;
            }
            this.WriteChar.WriteValueWithResponseAsync(data).Wait(Timeout.Infinite);
            return true;
        }

        /// <summary>
        /// Each stage has its own try, so a failure while stopping notifications still lets the
        /// device disconnect, and the finally blocks clear state regardless. A second call does
        /// nothing, because the null checks skip the work.
        /// </summary>
        public void Close()
        {
            try
            {
                if (this.ReadChar != null)
                {
                    this.ReadChar.StopNotificationsAsync();
                    this.ReadChar.CharacteristicValueChanged -= this.Characteristic_CharacteristicValueChanged;
                }
            }
            catch
            {
                //ignore
            }
            finally
            {
                this.ReadChar = null;
                this.WriteChar = null;
                this.Service = null;
            }

            try
            {
                if (this.Device != null)
                {
                    // The handler is removed before Disconnect, so a Close started here does not
                    // raise this client's OnDeviceDisconnect.
                    this.Device.GattServerDisconnected -= this.Device_GattServerDisconnected;
                    this.Device.Gatt.Disconnect();
                }
            }
            catch
            {
                //ignore
            }
            finally
            {
                this.Device = null;
            }
        }

        public BluetoothType Type => BluetoothType.Ble;
        public string Id => this.Device.Id;
        public string Name => this.Device.Name;

        /// <summary>
        /// Fires when the link drops without Close; subscribers receive this client, and a message
        /// is written to the console.
        /// </summary>
        private void Device_GattServerDisconnected(object sender, EventArgs e)
        {
            this.OnDeviceDisconnect?.Invoke(this);
            Console.WriteLine("藍芽已中斷連線");
        }
    }
}
