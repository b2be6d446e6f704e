/*
 * Declares the shared enums for devices, transmission state and received code. Only
 * SmartBLEConnection sets explicit values. Every other member is numbered by position from zero,
 * so each enum's first member is its default.
 */
using System;
using CyraZo.Types;

namespace CyraZo.Types
{
    public enum DNCMode { Default, Line, Byte }

	public enum DncStartDelayMode { Delay, NoDelay }

	public enum ONumberNecessary { Auto, Necessary }

    /// <summary>
    /// None has no case of its own in TransmissionStatusConverters and falls to the default text
    /// there.
    /// </summary>
    public enum TransmissionStatus
    {
        None,
        WaitDC1,
        Sending,
        ReadyForReceive,
        Abort,
        Receiving,
        Aborting
    }

    public enum CodeLineType
    {
        None,
        StartEndMark,
        N_Number,
        OperationStatement,
        O_Number,
        GotoStatement
    }

    public enum CodeStartEndMark
    {
        None,
        Percent,
        Custom
    }

    /// <summary>
    /// UnknownError is 0, so an unset ReceiveStatus reads as an error rather than Success.
    /// </summary>
    public enum ReceiveStatus { UnknownError, Success, Processing, SaveError, ParityError }

    public enum DeviceStatus
    {
        None,
        Connecting,
        Connected,
        Disconnecting,
        Disconnect,
        DeviceNotFound
    }

    public enum DeviceType { None, RS232, Bluetooth, Network }

    public enum NetworkType
    {
        Client,
        Server
    }

    public enum FlowControlType
    {
        None,
        CTSRTS,
        XONXOFF,
        Both
    }

    public enum CodeEncoding
    {
        ISO,
        EIA,
        ASCII
    }

    public enum ResolveType
    {
        General,
        Okuma
    }

    public enum TransFunctions
    {
        Receive,
        Send,
        DNC,
        RawTrans
    }

    public enum TransmissionMode
    {
        None,
        Sending,
        Receiving,
        DNC
    }

    /// <summary>
    /// Enable is explicitly 0, which makes it this type's default value.
    /// </summary>
    public enum SmartBLEConnection
    {
        Enable = 0,
        Disable = 1
    }
}
