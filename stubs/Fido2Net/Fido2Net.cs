// Stand-in for the Fido2Net package (not served here): the members the program calls, handing the
// work to libfido2 (Debian libfido2-1). libfido2 reports CTAP status bytes as positive codes,
// which become CtapException, and its own errors as negative codes, which become FidoException.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Fido2Net
{
    /// <summary>libfido2's own error codes.</summary>
    public enum FidoStatus
    {
        UserPresenceRequired = -8,
        InternalError = -9
    }

    /// <summary>CTAP2 status bytes.</summary>
    public enum CtapStatus
    {
        NoCredentials = 0x2E,
        PinInvalid = 0x31,
        PinBlocked = 0x32,
        PinAuthInvalid = 0x33,
        PinAuthBlocked = 0x34,
        ActionTimeout = 0x3A,
        UvBlocked = 0x3C
    }

    [Flags]
    public enum FidoExtensions
    {
        None = 0
    }

    public class FidoException : Exception
    {
        public FidoStatus Code { get; }

        public FidoException(FidoStatus code) : base("libfido2 error " + (int)code)
        {
            Code = code;
        }
    }

    public class CtapException : Exception
    {
        public CtapStatus Code { get; }

        public CtapException(CtapStatus code) : base("CTAP status 0x" + ((int)code).ToString("X2"))
        {
            Code = code;
        }
    }

    internal static class Native
    {
        private const string Lib = "libfido2.so.1";

        static Native()
        {
            fido_init(0);
        }

        public static void Check(int status)
        {
            if (status < 0) throw new FidoException((FidoStatus)status);
            if (status > 0) throw new CtapException((CtapStatus)status);
        }

        [DllImport(Lib)] private static extern void fido_init(int flags);
        [DllImport(Lib)] public static extern IntPtr fido_dev_info_new(UIntPtr n);
        [DllImport(Lib)] public static extern int fido_dev_info_manifest(IntPtr list, UIntPtr ilen, out UIntPtr olen);
        [DllImport(Lib)] public static extern IntPtr fido_dev_info_ptr(IntPtr list, UIntPtr i);
        [DllImport(Lib)] public static extern IntPtr fido_dev_info_path(IntPtr info);
        [DllImport(Lib)] public static extern void fido_dev_info_free(ref IntPtr list, UIntPtr n);
        [DllImport(Lib)] public static extern IntPtr fido_dev_new();
        [DllImport(Lib)] public static extern void fido_dev_free(ref IntPtr dev);
        [DllImport(Lib)] public static extern int fido_dev_open(IntPtr dev, string path);
        [DllImport(Lib)] public static extern int fido_dev_close(IntPtr dev);
        [DllImport(Lib)] public static extern int fido_dev_cancel(IntPtr dev);
        [DllImport(Lib)] public static extern int fido_dev_set_timeout(IntPtr dev, int ms);
        [DllImport(Lib)] [return: MarshalAs(UnmanagedType.I1)] public static extern bool fido_dev_is_fido2(IntPtr dev);
        [DllImport(Lib)] [return: MarshalAs(UnmanagedType.I1)] public static extern bool fido_dev_has_pin(IntPtr dev);
        [DllImport(Lib)] public static extern int fido_dev_get_assert(IntPtr dev, IntPtr assert, string pin);
        [DllImport(Lib)] public static extern IntPtr fido_assert_new();
        [DllImport(Lib)] public static extern void fido_assert_free(ref IntPtr assert);
        [DllImport(Lib)] public static extern int fido_assert_allow_cred(IntPtr assert, byte[] ptr, UIntPtr len);
        [DllImport(Lib)] public static extern int fido_assert_set_clientdata(IntPtr assert, byte[] ptr, UIntPtr len);
        [DllImport(Lib)] public static extern int fido_assert_set_rp(IntPtr assert, string rp);
        [DllImport(Lib)] public static extern int fido_assert_set_extensions(IntPtr assert, int flags);
        [DllImport(Lib)] public static extern int fido_assert_set_up(IntPtr assert, int up);
        [DllImport(Lib)] public static extern UIntPtr fido_assert_count(IntPtr assert);
        [DllImport(Lib)] public static extern IntPtr fido_assert_authdata_ptr(IntPtr assert, UIntPtr idx);
        [DllImport(Lib)] public static extern UIntPtr fido_assert_authdata_len(IntPtr assert, UIntPtr idx);
        [DllImport(Lib)] public static extern IntPtr fido_assert_sig_ptr(IntPtr assert, UIntPtr idx);
        [DllImport(Lib)] public static extern UIntPtr fido_assert_sig_len(IntPtr assert, UIntPtr idx);

        public static byte[] Copy(IntPtr ptr, UIntPtr len)
        {
            byte[] bytes = new byte[(int)len];
            if (bytes.Length > 0) Marshal.Copy(ptr, bytes, 0, bytes.Length);
            return bytes;
        }
    }

    public class FidoDeviceInfo
    {
        public string Path { get; internal set; }
    }

    /// <summary>The authenticators attached now, up to the given number.</summary>
    public class FidoDeviceInfoList : IEnumerable<FidoDeviceInfo>, IDisposable
    {
        private readonly List<FidoDeviceInfo> devices = new List<FidoDeviceInfo>();

        public FidoDeviceInfoList(int size)
        {
            IntPtr list = Native.fido_dev_info_new((UIntPtr)size);
            try
            {
                Native.Check(Native.fido_dev_info_manifest(list, (UIntPtr)size, out UIntPtr found));
                for (uint i = 0; i < (uint)found; i++)
                {
                    IntPtr info = Native.fido_dev_info_ptr(list, (UIntPtr)i);
                    devices.Add(new FidoDeviceInfo { Path = Marshal.PtrToStringAnsi(Native.fido_dev_info_path(info)) });
                }
            }
            finally
            {
                Native.fido_dev_info_free(ref list, (UIntPtr)size);
            }
        }

        public IEnumerator<FidoDeviceInfo> GetEnumerator() => devices.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public void Dispose() { }
    }

    public class FidoDevice : IDisposable
    {
        private IntPtr dev = Native.fido_dev_new();

        public bool IsFido2 => Native.fido_dev_is_fido2(dev);

        public bool HasPin => Native.fido_dev_has_pin(dev);

        public void Open(string path) => Native.Check(Native.fido_dev_open(dev, path));

        public void Close() => Native.Check(Native.fido_dev_close(dev));

        public void Cancel() => Native.Check(Native.fido_dev_cancel(dev));

        public void SetTimeout(TimeSpan timeout) => Native.Check(Native.fido_dev_set_timeout(dev, (int)timeout.TotalMilliseconds));

        /// <summary>A null PIN asks without one.</summary>
        public void GetAssert(FidoAssertion assertion, string pin) => Native.Check(Native.fido_dev_get_assert(dev, assertion.Handle, pin));

        public void Dispose()
        {
            if (dev != IntPtr.Zero) Native.fido_dev_free(ref dev);
        }
    }

    /// <summary>Bytes copied out of libfido2.</summary>
    public class FidoBuffer
    {
        private readonly byte[] bytes;

        internal FidoBuffer(byte[] bytes)
        {
            this.bytes = bytes;
        }

        public byte[] ToArray() => (byte[])bytes.Clone();
    }

    public class FidoAssertionStatement
    {
        /// <summary>libfido2's form: the authenticator data as a CBOR byte string.</summary>
        public FidoBuffer AuthData { get; internal set; }
        public FidoBuffer Signature { get; internal set; }
    }

    public class FidoAssertion : IDisposable
    {
        private IntPtr assert = Native.fido_assert_new();

        internal IntPtr Handle => assert;

        public string Rp
        {
            set => Native.Check(Native.fido_assert_set_rp(assert, value));
        }

        public int Count => (int)Native.fido_assert_count(assert);

        public FidoAssertionStatement this[int index] => new FidoAssertionStatement
        {
            AuthData = new FidoBuffer(Native.Copy(Native.fido_assert_authdata_ptr(assert, (UIntPtr)index), Native.fido_assert_authdata_len(assert, (UIntPtr)index))),
            Signature = new FidoBuffer(Native.Copy(Native.fido_assert_sig_ptr(assert, (UIntPtr)index), Native.fido_assert_sig_len(assert, (UIntPtr)index)))
        };

        public void AllowCredential(byte[] credentialId) => Native.Check(Native.fido_assert_allow_cred(assert, credentialId, (UIntPtr)credentialId.Length));

        public void SetClientData(byte[] clientData) => Native.Check(Native.fido_assert_set_clientdata(assert, clientData, (UIntPtr)clientData.Length));

        public void SetExtensions(FidoExtensions extensions) => Native.Check(Native.fido_assert_set_extensions(assert, (int)extensions));

        /// <summary>libfido2's fido_opt_t: FIDO_OPT_FALSE is 1, FIDO_OPT_TRUE is 2.</summary>
        public void SetUserPresenceRequired(bool required) => Native.Check(Native.fido_assert_set_up(assert, required ? 2 : 1));

        public void Dispose()
        {
            if (assert != IntPtr.Zero) Native.fido_assert_free(ref assert);
        }
    }
}
