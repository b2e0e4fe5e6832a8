/*
 * Encodes and decodes the 14-byte header that starts each telegram: seven unsigned 16-bit fields
 * in the machine's byte order, the first being the total telegram length. Nested constant classes
 * give the subsystem, target and request codes used for the tunnel. GetBytes and FromBytes are
 * inverses, with DataLengthBytes stored and the total length derived from it.
 */
using System;
using System.Collections.Generic;

namespace RainbowTcpTunnelSrv {
  public class SubSystemHeader {
    public static class SubSystems {
      public const UInt16 TcpTunnel = 0x0011;
    }

    public static class Targets {
      public const UInt16 All = 0x0000;
    }

    public static class Requests {
      public static class TcpTunnel {
        public const UInt16 EstablishConnection = 0x0001;
        public const UInt16 SendData = 0x0002;
        public const UInt16 EstablishConnectionAndSendData = 0x0003;
        public const UInt16 ReceiveData = 0x0004;
        public const UInt16 CloseConnection = 0x0005;
      }
    }

    //--------------------------------------------------------------------------

    public const ushort HeaderLengthBytes = 14;
    /// <summary>
    /// Derived, not stored: a 6-byte payload gives 14 + 6 = 20, written as 0x0014.
    /// </summary>
    public ushort TelLengthBytes => (ushort)(HeaderLengthBytes + DataLengthBytes);
    public ushort DataLengthBytes { get; set; }

    public ushort SubSystem { get; set; }
    public ushort Sender { get; set; }
    public ushort Req { get; set; }
    public ushort Target { get; set; }
    public ushort Par1 { get; set; }
    public ushort Par2 { get; set; }

    public byte[] GetBytes() {
      List<byte> bytesList = new List<byte>();
      // BitConverter uses the platform's byte order, little-endian on common hardware, so the
      // field order here is the wire layout.
      bytesList.AddRange(BitConverter.GetBytes(TelLengthBytes));
      bytesList.AddRange(BitConverter.GetBytes(SubSystem));
      bytesList.AddRange(BitConverter.GetBytes(Sender));
      bytesList.AddRange(BitConverter.GetBytes(Req));
      bytesList.AddRange(BitConverter.GetBytes(Target));
      bytesList.AddRange(BitConverter.GetBytes(Par1));
      bytesList.AddRange(BitConverter.GetBytes(Par2));
      return bytesList.ToArray();
    }

    public override string ToString() {
      // Shows each field as four hex digits on its own line for logging.
      return "SubSystemHeader:\r\n" +
             $"0x{TelLengthBytes:X4} ({nameof(TelLengthBytes)})\r\n" +
             $"0x{SubSystem:X4} ({nameof(SubSystem)})\r\n" +
             $"0x{Sender:X4} ({nameof(Sender)})\r\n" +
             $"0x{Req:X4} ({nameof(Req)})\r\n" +
             $"0x{Target:X4} ({nameof(Target)})\r\n" +
             $"0x{Par1:X4} ({nameof(Par1)})\r\n" +
             $"0x{Par2:X4} ({nameof(Par2)})";
    }

    //--------------------------------------------------------------------------

    public static SubSystemHeader FromBytes(byte[] bytes) {
      // Returns null rather than throwing when fewer than 14 bytes are given; bytes past the
      // header are ignored.
      if(bytes.Length < HeaderLengthBytes) return null;
      var subSystemHeader = new SubSystemHeader();
      int bytesIndex = 0;

      var totalLength = BitConverter.ToUInt16(bytes, bytesIndex);
      // Keeps only the payload length: a total of 20 yields 6, and TelLengthBytes rebuilds 20 from
      // it.
      subSystemHeader.DataLengthBytes = (ushort)(totalLength - HeaderLengthBytes);
      bytesIndex += sizeof(UInt16);

      subSystemHeader.SubSystem = BitConverter.ToUInt16(bytes, bytesIndex);
      bytesIndex += sizeof(UInt16);
      subSystemHeader.Sender = BitConverter.ToUInt16(bytes, bytesIndex);
      bytesIndex += sizeof(UInt16);
      subSystemHeader.Req = BitConverter.ToUInt16(bytes, bytesIndex);
      bytesIndex += sizeof(UInt16);
      subSystemHeader.Target = BitConverter.ToUInt16(bytes, bytesIndex);
      bytesIndex += sizeof(UInt16);
      subSystemHeader.Par1 = BitConverter.ToUInt16(bytes, bytesIndex);
      bytesIndex += sizeof(UInt16);
      subSystemHeader.Par2 = BitConverter.ToUInt16(bytes, bytesIndex);

      return subSystemHeader;
    }
  }
}
