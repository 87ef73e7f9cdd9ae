// Replacement of the CWSWrapper library's client class (the real one can't be had here): it starts and
// stops, runs one call at a time in a plain (blocking) or a Start… (threaded) form, keeps and hands on
// each call's events, cancels and times out. Every call is answered by the stand-in in Service.cs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace CWSWrapper
{
    public class CWS
    {
        /// <summary>How long a step that waits on the device takes.</summary>
        public int DelayMillis = 2000;

        /// <summary>A plain call gives up after this long; -1: no limit.</summary>
        public int MaxWaitMillis = -1;

        private readonly object m_Lock = new object();
        private Service m_Service;
        private Call m_Call;
        private string m_LogPath;

        public void Start(string logPath, int level)
        {
            string path = Path.GetFullPath(logPath);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            lock (m_Lock)
            {
                m_LogPath = path;
                if (null == m_Service)
                {
                    m_Service = new Service(Path.GetDirectoryName(path));
                }
            }
            Log("Start, log level " + level);
        }

        public void Stop()
        {
            lock (m_Lock)
            {
                m_Service = null;
                if (null != m_Call)
                {
                    m_Call.Cancel("STOPPED");
                }
            }
            Log("Stop");
        }

        public string GetVersion()
        {
            return typeof(CWS).Assembly.GetName().Version.ToString();
        }

        /// <summary>Milliseconds since 1970 UTC, as text, to a UTC DateTime.</summary>
        public static DateTime JavaLongToDateTime(string text)
        {
            return DateTimeOffset.FromUnixTimeMilliseconds(long.Parse(text)).UtcDateTime;
        }

        public bool Cancel()
        {
            return CancelCall(false);
        }

        public bool CancelPrintReceipt()
        {
            return CancelCall(true);
        }

        /// <summary>Ends the wait of a running print, so that it prints now.</summary>
        public bool ContinuePrintReceipt()
        {
            lock (m_Lock)
            {
                if (null == m_Call || !m_Call.Printing)
                {
                    return false;
                }
                m_Call.Go.Set();
                return true;
            }
        }

        public ApiInfoResults ApiInfo(NotifyCWSEvent notify)
        {
            return Sync(notify, (s, c) => s.ApiInfo());
        }

        public bool StartApiInfo(NotifyCWSEvent notify, ApiInfoComplete complete)
        {
            return Async(notify, (s, c) => s.ApiInfo(), complete.Invoke);
        }

        public VersionInfoResults VersionInfo(NotifyCWSEvent notify)
        {
            return Sync(notify, (s, c) => s.VersionInfo(GetVersion()));
        }

        public bool StartVersionInfo(NotifyCWSEvent notify, VersionInfoComplete complete)
        {
            return Async(notify, (s, c) => s.VersionInfo(GetVersion()), complete.Invoke);
        }

        public EnvironmentInfoResults EnvironmentInfo(NotifyCWSEvent notify)
        {
            return Sync(notify, (s, c) => s.EnvironmentInfo());
        }

        public bool StartEnvironmentInfo(NotifyCWSEvent notify, EnvironmentInfoComplete complete)
        {
            return Async(notify, (s, c) => s.EnvironmentInfo(), complete.Invoke);
        }

        public SetCwsLogLevelResults SetCwsLogLevel(string level, NotifyCWSEvent notify)
        {
            return Sync(notify, (s, c) => s.SetCwsLogLevel(level));
        }

        public bool StartSetCwsLogLevel(string level, NotifyCWSEvent notify, SetCwsLogLevelComplete complete)
        {
            return Async(notify, (s, c) => s.SetCwsLogLevel(level), complete.Invoke);
        }

        public PrinterSearchResults PrinterSearch(NotifyCWSEvent notify)
        {
            return Sync(notify, (s, c) => s.PrinterSearch());
        }

        public ReaderSearchResults ReaderSearch(CardReaderSearchArgs args, NotifyCWSEvent notify)
        {
            return Sync(notify, (s, c) => s.ReaderSearch(args));
        }

        public SetPrefsResults SetPrefs(string printer, string reader, int port, NotifyCWSEvent notify)
        {
            return Sync(notify, (s, c) => s.SetPrefs(printer, reader, port));
        }

        public bool StartSetPrefs(string printer, string reader, int port, NotifyCWSEvent notify, SetPrefsComplete complete)
        {
            return Async(notify, (s, c) => s.SetPrefs(printer, reader, port), complete.Invoke);
        }

        public bool StartSetDeviceConfig(DeviceConfigArgs args, NotifyCWSEvent notify, SetDeviceConfigComplete complete)
        {
            return Async(notify, (s, c) => s.SetDeviceConfig(args), complete.Invoke);
        }

        public PrinterInfoResults PrinterInfo(NotifyCWSEvent notify)
        {
            return Sync(notify, (s, c) => s.PrinterInfo());
        }

        public bool StartPrinterInfo(NotifyCWSEvent notify, PrinterInfoComplete complete)
        {
            return Async(notify, (s, c) => s.PrinterInfo(), complete.Invoke);
        }

        public DeviceStatusResults DeviceStatus(NotifyCWSEvent notify)
        {
            return Sync(notify, (s, c) => s.DeviceStatus());
        }

        public bool StartDeviceStatus(NotifyCWSEvent notify, DeviceStatusComplete complete)
        {
            return Async(notify, (s, c) => s.DeviceStatus(), complete.Invoke);
        }

        public CardReaderInfoResults CardReaderInfo(NotifyCWSEvent notify)
        {
            return Sync(notify, (s, c) => s.CardReaderInfo());
        }

        public bool StartCardReaderInfo(NotifyCWSEvent notify, CardReaderInfoComplete complete)
        {
            return Async(notify, (s, c) => s.CardReaderInfo(), complete.Invoke);
        }

        public RebootResults Reboot(NotifyCWSEvent notify)
        {
            return Sync(notify, (s, c) => s.Reboot(c));
        }

        public bool StartReboot(NotifyCWSEvent notify, RebootComplete complete)
        {
            return Async(notify, (s, c) => s.Reboot(c), complete.Invoke);
        }

        public ResetResults Reset(NotifyCWSEvent notify)
        {
            return Sync(notify, (s, c) => s.Reset(c));
        }

        public bool StartReset(NotifyCWSEvent notify, ResetComplete complete)
        {
            return Async(notify, (s, c) => s.Reset(c), complete.Invoke);
        }

        /// <summary>A null time resets the daily reboot.</summary>
        public bool StartSetDailyRebootTime(Time time, NotifyCWSEvent notify, SetDailyRebootTimeComplete complete)
        {
            return Async(notify, (s, c) => s.SetDailyRebootTime(time), complete.Invoke);
        }

        public bool StartGetDailyRebootTime(NotifyCWSEvent notify, GetDailyRebootTimeComplete complete)
        {
            return Async(notify, (s, c) => s.GetDailyRebootTime(), complete.Invoke);
        }

        public CardReadResults CardRead(CardReadArgs args, NotifyCWSEvent notify)
        {
            return Sync(notify, (s, c) => s.CardRead(c, args));
        }

        public bool StartCardRead(CardReadArgs args, NotifyCWSEvent notify, CardReadComplete complete)
        {
            return Async(notify, (s, c) => s.CardRead(c, args), complete.Invoke);
        }

        public PinEntryResults PinEntry(string maskedPan, NotifyCWSEvent notify)
        {
            return Sync(notify, (s, c) => s.PinEntry(c, maskedPan));
        }

        public bool StartPinEntry(string maskedPan, NotifyCWSEvent notify, PinEntryComplete complete)
        {
            return Async(notify, (s, c) => s.PinEntry(c, maskedPan), complete.Invoke);
        }

        public AmountConfResults AmountConf(string amount, string currency, string type, bool reset, NotifyCWSEvent notify)
        {
            return Sync(notify, (s, c) => s.AmountConf(c, amount, currency, type, reset));
        }

        public bool StartAmountConf(string amount, string currency, string type, bool reset, NotifyCWSEvent notify, AmountConfComplete complete)
        {
            return Async(notify, (s, c) => s.AmountConf(c, amount, currency, type, reset), complete.Invoke);
        }

        public SigCaptureResults SigCapture(NotifyCWSEvent notify)
        {
            return Sync(notify, (s, c) => s.SigCapture(c));
        }

        public bool StartSigCapture(NotifyCWSEvent notify, SigCaptureComplete complete)
        {
            return Async(notify, (s, c) => s.SigCapture(c), complete.Invoke);
        }

        public TransResults Transaction(TransArgs args, NotifyCWSEvent notify)
        {
            return Sync(notify, (s, c) => s.Transaction(c, args));
        }

        public bool StartTransaction(TransArgs args, NotifyCWSEvent notify, TransComplete complete)
        {
            return Async(notify, (s, c) => s.Transaction(c, args), complete.Invoke);
        }

        public TransResults ContinueEmvTransaction(int id, EmvResponseData response, NotifyCWSEvent notify)
        {
            return Sync(notify, (s, c) => s.ContinueTransaction(id, response, true));
        }

        public bool StartContinueEmvTransaction(int id, EmvResponseData response, NotifyCWSEvent notify, TransComplete complete)
        {
            return Async(notify, (s, c) => s.ContinueTransaction(id, response, true), complete.Invoke);
        }

        public TransResults ContinueMsdTransaction(int id, EmvResponseData response, NotifyCWSEvent notify)
        {
            return Sync(notify, (s, c) => s.ContinueTransaction(id, response, false));
        }

        public bool StartContinueMsdTransaction(int id, EmvResponseData response, NotifyCWSEvent notify, TransComplete complete)
        {
            return Async(notify, (s, c) => s.ContinueTransaction(id, response, false), complete.Invoke);
        }

        public bool StartCancelTransaction(int id, NotifyCWSEvent notify, TransComplete complete)
        {
            return Async(notify, (s, c) => s.CancelTransaction(id), complete.Invoke);
        }

        /// <summary>A null printer: the preferred one, else the first.</summary>
        public PrintReceiptResults PrintReceipt(string text, string printer, NotifyCWSEvent notify)
        {
            return Sync(notify, (s, c) => s.PrintReceipt(c, text, printer));
        }

        public bool StartPrintReceipt(string text, string printer, NotifyCWSEvent notify, PrintReceiptComplete complete)
        {
            return Async(notify, (s, c) => s.PrintReceipt(c, text, printer), complete.Invoke);
        }

        private bool CancelCall(bool printOnly)
        {
            lock (m_Lock)
            {
                if (null == m_Call || (printOnly && !m_Call.Printing))
                {
                    return false;
                }
                m_Call.Cancel("CANCELLED");
                return true;
            }
        }

        /// <summary>Runs a call on this thread; a call that can't begin fails with the reason.</summary>
        private T Sync<T>(NotifyCWSEvent notify, Func<Service, Call, T> work) where T : AResults, new()
        {
            string error;
            Call call = Begin(notify, out error);
            if (null == call)
            {
                return Finish<T>(new Call(this, null, notify), (s, c) => { throw new InvalidOperationException(error); });
            }
            if (0 <= MaxWaitMillis)
            {
                call.Cts.CancelAfter(MaxWaitMillis);
            }
            return Finish(call, work);
        }

        /// <summary>Runs a call on another thread and hands its results to complete.</summary>
        private bool Async<T>(NotifyCWSEvent notify, Func<Service, Call, T> work, Action<T> complete) where T : AResults, new()
        {
            string error;
            Call call = Begin(notify, out error);
            if (null == call)
            {
                Log(error);
                return false;
            }
            Task.Run(() => complete(Finish(call, work)));
            return true;
        }

        private Call Begin(NotifyCWSEvent notify, out string error)
        {
            lock (m_Lock)
            {
                error = null == m_Service ? "CWS is not started" : null != m_Call ? "another call is running" : null;
                return null == error ? (m_Call = new Call(this, m_Service, notify)) : null;
            }
        }

        private T Finish<T>(Call call, Func<Service, Call, T> work) where T : AResults, new()
        {
            T results;
            string last = "COMPLETED";
            try
            {
                results = work(call.Service, call);
                results.Completed = true;
            }
            catch (OperationCanceledException)
            {
                results = new T();
                last = call.Reason ?? "TIMEOUT";
            }
            catch (Exception e)
            {
                results = new T { Error = e.Message };
                last = "FAILED";
            }
            lock (m_Lock)
            {
                if (m_Call == call)
                {
                    m_Call = null;
                }
            }
            call.Step(last);
            results.CWSEvents = call.Events.ToArray();
            results.StatusDetails = last;
            results.RawJSON = JsonConvert.SerializeObject(results);
            return results;
        }

        internal void Log(string message)
        {
            lock (m_Lock)
            {
                try
                {
                    if (null != m_LogPath)
                    {
                        File.AppendAllText(m_LogPath, DateTime.Now.ToString("o") + " " + message + Environment.NewLine);
                    }
                }
                catch (IOException)
                {
                }
            }
        }
    }

    /// <summary>One running call: its events, and what ends it early.</summary>
    internal class Call
    {
        internal readonly CancellationTokenSource Cts = new CancellationTokenSource();
        internal readonly ManualResetEventSlim Go = new ManualResetEventSlim();
        internal readonly List<CWSEvent> Events = new List<CWSEvent>();
        internal readonly Service Service;
        internal string Reason;
        internal bool Printing;
        private readonly CWS m_CWS;
        private readonly NotifyCWSEvent m_Notify;
        private readonly int m_DelayMillis;

        internal Call(CWS cws, Service service, NotifyCWSEvent notify)
        {
            m_CWS = cws;
            Service = service;
            m_Notify = notify;
            m_DelayMillis = cws.DelayMillis;
        }

        internal void Cancel(string reason)
        {
            Reason = reason;
            Cts.Cancel();
        }

        internal void Step(string status)
        {
            CWSEvent cwsevent = new CWSEvent
            {
                statusDetails = status,
                timeStamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString()
            };
            Events.Add(cwsevent);
            m_CWS.Log(status);
            if (null != m_Notify)
            {
                m_Notify(cwsevent);
            }
        }

        /// <summary>A step that waits on the device for DelayMillis, or until Go is set.</summary>
        internal void Wait(string status)
        {
            Step(status);
            WaitHandle.WaitAny(new[] { Cts.Token.WaitHandle, Go.WaitHandle }, m_DelayMillis);
            Cts.Token.ThrowIfCancellationRequested();
        }
    }
}
