// Stand-in for the PCSC package's PCSC.Monitoring part (not served here): reader and card
// monitors that wait on libpcsclite's SCardGetStatusChange on a background thread.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using PCSC.Exceptions;

namespace PCSC.Monitoring
{
    public class DeviceChangeEventArgs : EventArgs
    {
        public IEnumerable<string> AllReaders { get; }
        public IEnumerable<string> AttachedReaders { get; }
        public IEnumerable<string> DetachedReaders { get; }

        public DeviceChangeEventArgs(IEnumerable<string> allReaders, IEnumerable<string> attachedReaders, IEnumerable<string> detachedReaders)
        {
            AllReaders = allReaders;
            AttachedReaders = attachedReaders;
            DetachedReaders = detachedReaders;
        }
    }

    public class DeviceMonitorExceptionEventArgs : EventArgs
    {
        public Exception Exception { get; }

        public DeviceMonitorExceptionEventArgs(Exception exception)
        {
            Exception = exception;
        }
    }

    /// <summary>
    /// This stub's event args carry only the reader name, while the PCSC library's
    /// CardStatusEventArgs also gives the card's state and ATR.
    /// </summary>
    public class CardStatusEventArgs : EventArgs
    {
        public string ReaderName { get; }

        public CardStatusEventArgs(string readerName)
        {
            ReaderName = readerName;
        }
    }

    public interface IDeviceMonitor : IDisposable
    {
        event EventHandler<DeviceChangeEventArgs> Initialized;
        event EventHandler<DeviceChangeEventArgs> StatusChanged;
        event EventHandler<DeviceMonitorExceptionEventArgs> MonitorException;
        void Start();
        void Cancel();
    }

    /// <summary>
    /// This stub has no Initialized or StatusChanged events, and Start watches exactly one reader.
    /// The PCSC library's card monitor has both events and can also watch several readers at once.
    /// </summary>
    public interface ISCardMonitor : IDisposable
    {
        event EventHandler<CardStatusEventArgs> CardInserted;
        event EventHandler<CardStatusEventArgs> CardRemoved;
        event EventHandler<PCSCException> MonitorException;
        void Start(string readerName);
        void Cancel();
    }

    public class DeviceMonitorFactory
    {
        public static DeviceMonitorFactory Instance { get; } = new DeviceMonitorFactory();

        public IDeviceMonitor Create(SCardScope scope) => new DeviceMonitor(scope);
    }

    public class MonitorFactory
    {
        public static MonitorFactory Instance { get; } = new MonitorFactory();

        public ISCardMonitor Create(SCardScope scope) => new CardMonitor(scope);
    }

    /// <summary>
    /// Runs a wait loop on its own thread with its own context; Cancel wakes the wait with
    /// SCARD_E_CANCELLED, which ends the loop quietly.
    /// </summary>
    internal abstract class StatusMonitor : IDisposable
    {
        private readonly SCardScope scope;
        private SCardContext context;
        private Thread thread;

        protected StatusMonitor(SCardScope scope)
        {
            this.scope = scope;
        }

        protected abstract void OnError(PCSCException exception);

        protected void Run(Action<SCardContext> loop)
        {
            context = new SCardContext(scope);
            thread = new Thread(() =>
            {
                try
                {
                    loop(context);
                }
                catch (PCSCException e) when (e.SCardError != Native.SCARD_E_CANCELLED)
                {
                    OnError(e);
                }
                catch (PCSCException)
                {
                }
            }) { IsBackground = true };
            thread.Start();
        }

        public void Cancel()
        {
            if (context != null && context.Handle != IntPtr.Zero) Native.SCardCancel(context.Handle);
            thread?.Join();
        }

        public void Dispose()
        {
            Cancel();
            context?.Dispose();
        }
    }

    internal class DeviceMonitor : StatusMonitor, IDeviceMonitor
    {
        /// <summary>The pseudo reader whose state changes when readers come and go.</summary>
        private const string PnpNotification = "\\\\?PnP?\\Notification";

        public event EventHandler<DeviceChangeEventArgs> Initialized;
        public event EventHandler<DeviceChangeEventArgs> StatusChanged;
        public event EventHandler<DeviceMonitorExceptionEventArgs> MonitorException;

        public DeviceMonitor(SCardScope scope) : base(scope) { }

        protected override void OnError(PCSCException exception) => MonitorException?.Invoke(this, new DeviceMonitorExceptionEventArgs(exception));

        public void Start() => Run(context =>
        {
            List<string> readers = context.ListReaders();
            Initialized?.Invoke(this, new DeviceChangeEventArgs(readers, readers, new string[0]));
            // libpcsclite keeps the reader count in the upper 16 bits of this state.
            int state = readers.Count << 16;
            while (true)
            {
                state = Native.WaitForChange(context.Handle, PnpNotification, state);
                List<string> now = context.ListReaders();
                List<string> attached = now.Except(readers).ToList();
                List<string> detached = readers.Except(now).ToList();
                readers = now;
                if (attached.Count > 0 || detached.Count > 0)
                {
                    StatusChanged?.Invoke(this, new DeviceChangeEventArgs(now, attached, detached));
                }
            }
        });
    }

    internal class CardMonitor : StatusMonitor, ISCardMonitor
    {
        public event EventHandler<CardStatusEventArgs> CardInserted;
        public event EventHandler<CardStatusEventArgs> CardRemoved;
        public event EventHandler<PCSCException> MonitorException;

        public CardMonitor(SCardScope scope) : base(scope) { }

        protected override void OnError(PCSCException exception) => MonitorException?.Invoke(this, exception);

        /// <summary>A card already present when monitoring starts counts as inserted.</summary>
        public void Start(string readerName) => Run(context =>
        {
            int state = 0;
            bool present = false;
            while (true)
            {
                state = Native.WaitForChange(context.Handle, readerName, state);
                bool nowPresent = (state & Native.SCARD_STATE_PRESENT) != 0;
                if (nowPresent && !present) CardInserted?.Invoke(this, new CardStatusEventArgs(readerName));
                if (!nowPresent && present) CardRemoved?.Invoke(this, new CardStatusEventArgs(readerName));
                present = nowPresent;
            }
        });
    }
}
