// Stand-in for the PCSC package (not served here): the members the program calls, handing the work
// to libpcsclite (Debian libpcsclite1). On Linux its DWORD and LONG are C unsigned long and long,
// so they are passed as IntPtr.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using PCSC.Exceptions;

namespace PCSC
{
    /// <summary>
    /// Only System is defined here; the library's enum also has User and Terminal.
    /// </summary>
    public enum SCardScope
    {
        System = 2
    }

    /// <summary>
    /// Only Shared is defined here; the library's enum also has Exclusive and Direct.
    /// </summary>
    public enum SCardShareMode
    {
        Shared = 2
    }

    /// <summary>
    /// Only Any is defined here; the library's enum also names T0, T1 and other protocols.
    /// </summary>
    public enum SCardProtocol
    {
        Any = 3
    }

    public interface ICardReader : IDisposable
    {
        /// <summary>Sends one APDU and returns the number of bytes written to receiveBuffer.</summary>
        int Transmit(byte[] sendBuffer, byte[] receiveBuffer);
    }

    public interface ISCardContext : IDisposable
    {
        ICardReader ConnectReader(string readerName, SCardShareMode mode, SCardProtocol preferredProtocol);
    }

    public class ContextFactory
    {
        public static ContextFactory Instance { get; } = new ContextFactory();

        public ISCardContext Establish(SCardScope scope) => new SCardContext(scope);
    }

    internal class SCardContext : ISCardContext
    {
        internal IntPtr Handle;

        public SCardContext(SCardScope scope)
        {
            Native.Check(Native.SCardEstablishContext((IntPtr)(int)scope, IntPtr.Zero, IntPtr.Zero, out Handle));
        }

        public ICardReader ConnectReader(string readerName, SCardShareMode mode, SCardProtocol preferredProtocol)
        {
            Native.Check(Native.SCardConnect(Handle, readerName, (IntPtr)(int)mode, (IntPtr)(int)preferredProtocol, out IntPtr card, out IntPtr active));
            return new CardReader(card, active);
        }

        /// <summary>The readers known now; none gives an empty list.</summary>
        internal List<string> ListReaders()
        {
            IntPtr length = IntPtr.Zero;
            long status = Native.Status(Native.SCardListReaders(Handle, null, null, ref length));
            if (status == Native.SCARD_E_NO_READERS_AVAILABLE) return new List<string>();
            Native.Check(status);
            byte[] names = new byte[(long)length];
            status = Native.Status(Native.SCardListReaders(Handle, null, names, ref length));
            if (status == Native.SCARD_E_NO_READERS_AVAILABLE) return new List<string>();
            Native.Check(status);
            var readers = new List<string>();
            foreach (string name in Encoding.UTF8.GetString(names, 0, (int)(long)length).Split('\0'))
            {
                if (name.Length > 0) readers.Add(name);
            }
            return readers;
        }

        public void Dispose()
        {
            if (Handle != IntPtr.Zero) Native.SCardReleaseContext(Handle);
            Handle = IntPtr.Zero;
        }
    }

    internal class CardReader : ICardReader
    {
        private IntPtr card;
        private readonly IntPtr protocol;

        public CardReader(IntPtr card, IntPtr protocol)
        {
            this.card = card;
            this.protocol = protocol;
        }

        public int Transmit(byte[] sendBuffer, byte[] receiveBuffer)
        {
            var sendPci = new Native.SCARD_IO_REQUEST { dwProtocol = protocol, cbPciLength = (IntPtr)Marshal.SizeOf(typeof(Native.SCARD_IO_REQUEST)) };
            IntPtr received = (IntPtr)receiveBuffer.Length;
            Native.Check(Native.SCardTransmit(card, ref sendPci, sendBuffer, (IntPtr)sendBuffer.Length, IntPtr.Zero, receiveBuffer, ref received));
            return (int)(long)received;
        }

        public void Dispose()
        {
            if (card != IntPtr.Zero) Native.SCardDisconnect(card, IntPtr.Zero);
            card = IntPtr.Zero;
        }
    }

    internal static class Native
    {
        private const string Lib = "libpcsclite.so.1";

        public const long SCARD_E_CANCELLED = 0x80100002;
        public const long SCARD_E_NO_READERS_AVAILABLE = 0x8010002E;
        public const long SCARD_W_REMOVED_CARD = 0x80100069;

        public const int SCARD_STATE_CHANGED = 0x0002;
        public const int SCARD_STATE_PRESENT = 0x0020;

        [StructLayout(LayoutKind.Sequential)]
        public struct SCARD_IO_REQUEST
        {
            public IntPtr dwProtocol;
            public IntPtr cbPciLength;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct SCARD_READERSTATE
        {
            public IntPtr szReader;
            public IntPtr pvUserData;
            public IntPtr dwCurrentState;
            public IntPtr dwEventState;
            public IntPtr cbAtr;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 33)]
            public byte[] rgbAtr;
        }

        [DllImport(Lib)] public static extern IntPtr SCardEstablishContext(IntPtr scope, IntPtr reserved1, IntPtr reserved2, out IntPtr context);
        [DllImport(Lib)] public static extern IntPtr SCardReleaseContext(IntPtr context);
        [DllImport(Lib)] public static extern IntPtr SCardCancel(IntPtr context);
        [DllImport(Lib)] public static extern IntPtr SCardListReaders(IntPtr context, byte[] groups, byte[] readers, ref IntPtr length);
        [DllImport(Lib)] public static extern IntPtr SCardConnect(IntPtr context, string reader, IntPtr shareMode, IntPtr preferredProtocols, out IntPtr card, out IntPtr activeProtocol);
        [DllImport(Lib)] public static extern IntPtr SCardDisconnect(IntPtr card, IntPtr disposition);
        [DllImport(Lib)] public static extern IntPtr SCardTransmit(IntPtr card, ref SCARD_IO_REQUEST sendPci, byte[] sendBuffer, IntPtr sendLength, IntPtr receivePci, byte[] receiveBuffer, ref IntPtr receiveLength);
        [DllImport(Lib)] public static extern IntPtr SCardGetStatusChange(IntPtr context, IntPtr timeout, [In, Out] SCARD_READERSTATE[] states, IntPtr count);

        /// <summary>The 32-bit error code inside the returned LONG.</summary>
        public static long Status(IntPtr result) => (long)result & 0xFFFFFFFF;

        public static void Check(IntPtr result) => Check(Status(result));

        /// <summary>
        /// Only a removed card gets its own exception type here, and every other nonzero code gives
        /// a plain PCSCException. The PCSC library throws a matching subclass for many codes, such
        /// as a missing service or an unavailable reader.
        /// </summary>
        public static void Check(long status)
        {
            if (status == 0) return;
            if (status == SCARD_W_REMOVED_CARD) throw new RemovedCardException();
            throw new PCSCException(status);
        }

        /// <summary>Waits until a reader's state differs from the one given, and returns the new state.</summary>
        public static int WaitForChange(IntPtr context, string readerName, int currentState)
        {
            IntPtr name = Marshal.StringToHGlobalAnsi(readerName);
            try
            {
                var states = new[] { new SCARD_READERSTATE { szReader = name, dwCurrentState = (IntPtr)currentState, rgbAtr = new byte[33] } };
                Check(SCardGetStatusChange(context, (IntPtr)(-1), states, (IntPtr)1));
                return (int)(long)states[0].dwEventState & ~SCARD_STATE_CHANGED;
            }
            finally
            {
                Marshal.FreeHGlobal(name);
            }
        }
    }
}

namespace PCSC.Exceptions
{
    public class PCSCException : Exception
    {
        /// <summary>
        /// This stub holds the code as a raw long; the library types this property as its
        /// SCardError enum.
        /// </summary>
        public long SCardError { get; }

        public PCSCException(long error) : base("PC/SC error 0x" + error.ToString("X8"))
        {
            SCardError = error;
        }
    }

    public class RemovedCardException : PCSCException
    {
        public RemovedCardException() : base(Native.SCARD_W_REMOVED_CARD) { }
    }
}

namespace PCSC.Iso7816
{
    public enum IsoCase
    {
        Case1,
        Case2Short,
        Case4Short
    }

    /// <summary>A short command APDU: header, then Lc and data, then Le (256 is written as 0x00).</summary>
    public class CommandApdu
    {
        private readonly IsoCase isoCase;

        public byte CLA { get; set; }
        public byte INS { get; set; }
        public byte P1 { get; set; }
        public byte P2 { get; set; }
        public byte[] Data { get; set; }
        public int Le { get; set; }

        public CommandApdu(IsoCase isoCase, SCardProtocol protocol)
        {
            this.isoCase = isoCase;
        }

        public byte[] ToArray()
        {
            var apdu = new List<byte> { CLA, INS, P1, P2 };
            if (isoCase == IsoCase.Case4Short)
            {
                apdu.Add((byte)Data.Length);
                apdu.AddRange(Data);
            }
            if (isoCase != IsoCase.Case1)
            {
                apdu.Add((byte)Le);
            }
            return apdu.ToArray();
        }
    }
}
