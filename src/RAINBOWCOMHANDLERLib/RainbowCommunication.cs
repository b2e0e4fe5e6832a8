/*
 * COM interop declarations for the controller link: three delegates for the transport's status,
 * parsed-response and raw-receive events, and two COM interfaces that extend base configuration
 * and transport interfaces. The configuration interface sets how the link is reached (interface
 * type and parameter, target type), and it connects, disconnects and reports whether the link is
 * up. The transport interface reports the largest send size and sends an info block and a data
 * block. TcpSocketServer casts its communication object to these interfaces to disconnect and to
 * send, and its handlers match the delegate signatures.
 */
using System;
using System.Runtime.InteropServices;

namespace RAINBOWCOMHANDLERLib
{
    #region Delegates

    [Guid("42598EAC-87FB-4AAB-99BA-EBCF515AF74B")]
    public delegate void _IRainbowComTransportEvent_StatusEventHandler([In] int Status);

    [Guid("42598EAC-87FB-4AAB-99BA-EBCF515AF74B")]
    public delegate void _IRainbowComTransportEvent_ReceiveReponseEventHandler([In] int Subsystem, [In] int Request, [In][MarshalAs(UnmanagedType.Struct)] ref object Data);

    /// <summary>
    /// Info and Data arrive as VARIANTs; TcpSocketServer_ReceiveRaw casts Data to a byte array
    /// whose first 14 bytes are the reply header.
    /// </summary>
    [Guid("42598EAC-87FB-4AAB-99BA-EBCF515AF74B")]
    public delegate void _IRainbowComTransportEvent_ReceiveRawEventHandler([In][MarshalAs(UnmanagedType.Struct)] ref object Info, [In][MarshalAs(UnmanagedType.Struct)] ref object Data);

    #endregion
    #region Interfaces

    [TypeLibType(4160)]
    [Guid("8C6F6F7D-8CAA-4381-A5CA-1660EE033F5F")]
    [ComImport]
    public interface IRainbowComConfiguration2 : IRainbowComConfiguration
    {
        #region IRainbowComConfiguration2 Members

        [DispId(1)]
        string InterfaceType
        {
            [return: MarshalAs(UnmanagedType.BStr)]
            [DispId(1)]
            get;
            [DispId(1)]
            [param: In]
            [param: MarshalAs(UnmanagedType.BStr)]
            set;
        }

        [DispId(2)]
        string InterfaceParameter
        {
            [return: MarshalAs(UnmanagedType.BStr)]
            [DispId(2)]
            get;
            [DispId(2)]
            [param: In]
            [param: MarshalAs(UnmanagedType.BStr)]
            set;
        }

        [DispId(3)]
        int TargetType
        {
            [DispId(3)]
            get;
            [DispId(3)]
            [param: In]
            set;
        }

        [DispId(4)]
        void Connect([In] bool Async = true);

        [DispId(5)]
        void Disconnect([In] bool Force = true);

        [DispId(6)]
        bool IsConnected();
        #endregion
    }

    [TypeLibType(4160)]
    [Guid("AEBF0880-6407-4C67-9570-EB693D621DB7")]
    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IRainbowComTransport2 : IRainbowComTransport
    {
        #region IRainbowComTransport2 Members
        int GetMaxSendData();

        void SendDataRaw([In] int Infolen, [In] ref byte Info, [In] int Datalen, [In] ref byte Data);
        #endregion
    }
    #endregion
}
