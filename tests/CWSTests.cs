/*
 * Drives one CWS per test through the calls that the window's handlers make and checks what they
 * return. The constructor starts it with a log in a fresh temporary folder and Dispose stops it,
 * so transactions, preferences, the connected reader and receipts.txt start empty in each test.
 * Plain calls return their results. Start… calls return whether they were accepted and later hand
 * their results to a completion, which Await waits for. Notify gathers reported events.
 * DelayMillis sets how long device steps take; it is raised to 5000 where a call must still be
 * running while the test cancels, stops or continues it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using CWSWrapper;
using Xunit;

namespace CWSApp.Tests
{
    /// <summary>
    /// Each job's test makes the call that its handler in src/MainWindow.xaml.cs makes, with the same
    /// arguments, and checks what the handler shows; the rule tests cover CWS's own rules.
    /// </summary>
    public class CWSTests : IDisposable
    {
        /// <summary>
        /// A new Guid in the "N" format gives each test instance its own folder, so the log and
        /// receipts.txt of one test never reach another test's file checks.
        /// </summary>
        private readonly string m_Folder = Path.Combine(Path.GetTempPath(), "cwsapp-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// xUnit builds a new instance of this class for every test, so each test gets a CWS of its
        /// own, which the constructor starts.
        /// </summary>
        private readonly CWS m_CWS = new CWS();
        /// <summary>
        /// Holds the events that calls pass to Notify, in arrival order;
        /// EventsReachNotifyInOrderWithTimeStamps compares it with the events that a result
        /// carries.
        /// </summary>
        private readonly List<CWSEvent> m_Notified = new List<CWSEvent>();

        public CWSTests()
        {
            // As the window's constructor and Start_Click set it up, with a short device delay.
            m_CWS.DelayMillis = 10;
            // Only APlainCallTimesOutAfterMaxWaitMillis changes this, setting it to 50 so that a
            // plain call ends in TIMEOUT; every other test keeps -1.
            m_CWS.MaxWaitMillis = -1;
            // The log goes into m_Folder, and Start_WritesTheLogAndServesCalls expects to find it
            // there; the receipt tests read receipts.txt from that same folder.
            m_CWS.Start(Path.Combine(m_Folder, "cwswrapper.log"), 4);
        }

        public void Dispose()
        {
            // Runs after every test and ends any call still running, such as a 5000 ms card read.
            // Stop must tolerate a second call, because Stop_EndsTheRunningCallAndLaterCallsFail
            // has already stopped the CWS by the time this runs.
            m_CWS.Stop();
        }

        private void Notify(CWSEvent cwsevent)
        {
            // The lock serialises the adds, so events delivered on different threads cannot
            // interleave inside List.Add.
            lock (m_Notified)
            {
                m_Notified.Add(cwsevent);
            }
        }

        /// <summary>Makes a Start… call and waits for the results that it hands to its completion.</summary>
        private static T Await<T>(Func<Action<T>, bool> start)
        {
            // start receives done.SetResult as the completion. Callers write done.Invoke, which
            // turns the Action<T> into the library's own completion delegate type. SetResult
            // throws if the task already has a result, so a second completion for one call would
            // throw.
            TaskCompletionSource<T> done = new TaskCompletionSource<T>();
            // A call that is refused fails the test here, before any waiting.
            Assert.True(start(done.SetResult));
            // Caps the wait at 10 s, so a completion that never comes fails the test instead of
            // hanging it.
            Assert.True(done.Task.Wait(10000));
            return done.Task.Result;
        }

        /// <summary>A card read that waits long on the card: a call to end early.</summary>
        private Task<CardReadResults> StartWaitingCardRead()
        {
            // The delay stays at 5000 ms for the rest of the test. Callers then end the read with
            // Cancel or Stop and wait at most 2000 ms, so a result inside that window shows that
            // the read was cut short rather than finished.
            m_CWS.DelayMillis = 5000;
            TaskCompletionSource<CardReadResults> done = new TaskCompletionSource<CardReadResults>();
            // done.SetResult converts directly to CardReadComplete. The task is returned without
            // waiting, so the caller can act while the read is still running.
            Assert.True(m_CWS.StartCardRead(new CardReadArgs(), Notify, done.SetResult));
            return done.Task;
        }

        /// <summary>The arguments that Trans_Click builds from the window's default boxes.</summary>
        private static TransArgs WindowTransArgs(bool gratuityFlow)
        {
            TransArgs ta = new TransArgs();
            // "5000" is a whole number of minor units. AmountConf_ConfirmsWholeMinorUnitsOnly
            // confirms 5000 and refuses "50.00", and a base amount of "12.50" is refused the same
            // way.
            ta.baseTransactionAmount = new Money(Money.CurrencyCodefromString("USD"), "5000");
            ta.type = "SALE";
            ta.cashback = true;
            ta.cashbackLimit = 10000;
            ta.dcc = true;
            ta.allowedPaymentTypes = new[] { "CREDIT", "DEBIT" };
            // Swipe is listed first, and Transaction_ReadsTheCardAndWorksOutTheGratuity expects
            // the card to be read by swipe, because the first mode that the reader takes is the
            // one used.
            ta.retrievalModes = new[] { CardEntryType.MAGNETIC_STRIPE_SWIPE, CardEntryType.EMV_CONTACT, CardEntryType.MAGNETIC_STRIPE_CONTACTLESS };
            ta.signatureRuleTypes = new[] { "NON_EMV_CREDIT_SIGNATURE_REQUIRED", "NON_EMV_SIGNATURE_REQUIRED",
                                            "NON_EMV_NO_SIGNATURE_REQUIRED", "NON_EMV_TRANSACTION_AMOUNT_LIMIT_ON_SIGNATURE" };
            // With the flow off, no selections are set, and the transaction's gratuityAmount is
            // expected to be null.
            ta.gratuityFlowEnabled = gratuityFlow;
            if (gratuityFlow)
            {
                // InitQuickSelection's first choice; the other two are never taken.
                ta.gratuityQuickSelections = new QuickSelection
                {
                    selection1 = new Dictionary<string, string> { { "type", "PERCENTAGE" }, { "currencyCode", "USD" }, { "value", "14" } }
                };
            }
            return ta;
        }

        /// <summary>MakeUpResponseData's host reply, with the issuer response given.</summary>
        private static EmvResponseData WindowResponse(int txnid, string issuerResponse)
        {
            // transactionId carries the id inside literal quote characters, so id 7 gives the
            // three-character string "7" with its quotes. In the continue tests, issuerResponse
            // "00" leads to APPROVED and "05" leads to DECLINED.
            return new EmvResponseData
            {
                transactionId = string.Format("\"{0}\"", txnid), result = "0", issuerResponse = issuerResponse, arc = "00",
                atc = "0027", csn = "02", issuerAuthData = "", issuerScript = "", responseCode = "AA"
            };
        }

        /// <summary>The criteria that DeviceSettings_Click sends, with default providers and connections.</summary>
        private SetDeviceConfigResults SetDeviceConfig(string[] deviceTypes, InetAddress address)
        {
            // providerTypes and connectionTypes stay null. A null deviceTypes is accepted, since
            // DeviceSettings_SetTheCriteriaOfSearches gets no error, while an empty array is
            // refused with "no device type".
            DeviceConfigArgs dca = new DeviceConfigArgs();
            dca.connectionCriteria = new DeviceConnectionCriteria();
            dca.connectionCriteria.deviceTypes = deviceTypes;
            dca.connectionCriteria.inetAddress = address;
            // Returns only after the completion arrives, so the searches that follow already see
            // the new criteria.
            return Await<SetDeviceConfigResults>(done => m_CWS.StartSetDeviceConfig(dca, Notify, done.Invoke));
        }

        private Task<PrintReceiptResults> StartPrint(string text)
        {
            TaskCompletionSource<PrintReceiptResults> done = new TaskCompletionSource<PrintReceiptResults>();
            // Set once the print reports PRINTING, so StartPrint returns only when a print is
            // really running, and the caller's Cancel or Continue cannot come before it has
            // started.
            ManualResetEventSlim printing = new ManualResetEventSlim();
            // This handler only watches for PRINTING and records nothing in m_Notified. The second
            // argument is null, as in the receipt test.
            Assert.True(m_CWS.StartPrintReceipt(text, null, e => { if ("PRINTING" == e.statusDetails) printing.Set(); }, done.SetResult));
            Assert.True(printing.Wait(5000));
            return done.Task;
        }

        /// <summary>
        /// A plain call with null as its notifier still completes, and GetVersion is expected to
        /// equal the CWS assembly's version in Version.ToString form.
        /// </summary>
        [Fact]
        public void Start_WritesTheLogAndServesCalls()
        {
            Assert.True(File.Exists(Path.Combine(m_Folder, "cwswrapper.log")));
            Assert.Equal(typeof(CWS).Assembly.GetName().Version.ToString(), m_CWS.GetVersion());
            Assert.True(m_CWS.ApiInfo(null).Completed);
        }

        /// <summary>
        /// Stopping mid-read ends the read with STOPPED, well inside its 5000 ms delay. Any later
        /// call then reports "not started" in its error instead of running.
        /// </summary>
        [Fact]
        public void Stop_EndsTheRunningCallAndLaterCallsFail()
        {
            Task<CardReadResults> read = StartWaitingCardRead();
            m_CWS.Stop();
            Assert.True(read.Wait(2000));
            Assert.Equal("STOPPED", read.Result.StatusDetails);
            Assert.Contains("not started", m_CWS.ApiInfo(null).Error);
        }

        /// <summary>
        /// Card reader info is null until a reader is connected. ReaderSearch with connect set, at
        /// the default timeout of 0, connects one, after which ApiInfo reports its entry modes.
        /// </summary>
        [Fact]
        public void ApiInfo_GivesThePortVersionsAndTheConnectedReader()
        {
            ApiInfoResults before = Await<ApiInfoResults>(done => m_CWS.StartApiInfo(Notify, done.Invoke));
            Assert.True(before.CWSInfo.port > 0);
            Assert.NotEmpty(before.csdkInfo);
            Assert.Null(before.CardReaderInfo);
            m_CWS.ReaderSearch(new CardReaderSearchArgs { connect = true }, null);
            Assert.NotEmpty(m_CWS.ApiInfo(null).CardReaderInfo.entryModes);
        }

        /// <summary>
        /// The Java-named fields hold .NET values here: osName holds the OS description and
        /// jvmImplementationVersion holds the framework description.
        /// </summary>
        [Fact]
        public void VersionInfo_GivesTheWrapperAndSystemVersions()
        {
            VersionInfoResults r = Await<VersionInfoResults>(done => m_CWS.StartVersionInfo(Notify, done.Invoke));
            Assert.Equal(m_CWS.GetVersion(), r.wrapperVersion);
            Assert.Equal(RuntimeInformation.OSDescription, r.CWSInfo.osName);
            Assert.Equal(RuntimeInformation.FrameworkDescription, r.CWSInfo.jvmImplementationVersion);
        }

        /// <summary>
        /// The runtime information is expected to include an entry whose value is the framework
        /// description.
        /// </summary>
        [Fact]
        public void EnvironmentInfo_GivesComponentsAndRuntimeInformation()
        {
            EnvironmentInfoResults r = m_CWS.EnvironmentInfo(null);
            Assert.NotEmpty(r.ComSdkInfo.componentVersions);
            Assert.Contains(r.ComSdkInfo.runtimeInformation, i => RuntimeInformation.FrameworkDescription == i.value);
        }

        /// <summary>
        /// Only the names of LogLevel pass, and LogLevel.DEBUG.ToString() gives "DEBUG". Other text
        /// such as "LOUD" fails with FAILED and Completed false, and the text is named in Error.
        /// </summary>
        [Fact]
        public void SetLogLevel_TakesOnlyTheLogLevelNames()
        {
            SetCwsLogLevelResults r = Await<SetCwsLogLevelResults>(done => m_CWS.StartSetCwsLogLevel(LogLevel.DEBUG.ToString(), Notify, done.Invoke));
            Assert.Equal("DEBUG", r.GetLogLevel);
            SetCwsLogLevelResults bad = m_CWS.SetCwsLogLevel("LOUD", null);
            Assert.False(bad.Completed);
            Assert.Equal("FAILED", bad.StatusDetails);
            Assert.Contains("LOUD", bad.Error);
        }

        /// <summary>
        /// Cancel returns false when nothing is running and true when it ends a running call. The
        /// cancelled read reports CANCELLED, is not completed and has no card data.
        /// </summary>
        [Fact]
        public void Cancel_EndsTheRunningCallAndFailsWhenNoneRuns()
        {
            Assert.False(m_CWS.Cancel());
            Task<CardReadResults> read = StartWaitingCardRead();
            Assert.True(m_CWS.Cancel());
            Assert.True(read.Wait(2000));
            Assert.Equal("CANCELLED", read.Result.StatusDetails);
            Assert.False(read.Result.Completed);
            Assert.Null(read.Result.CardData);
        }

        /// <summary>
        /// While the slow read runs, a Start… call returns false, and a plain call returns at once
        /// with an "another call" error instead of queueing. Once the read is cancelled, calls run
        /// again.
        /// </summary>
        [Fact]
        public void ACallWhileAnotherRunsIsRefused()
        {
            Task<CardReadResults> read = StartWaitingCardRead();
            Assert.False(m_CWS.StartApiInfo(Notify, r => { }));
            Assert.Contains("another call", m_CWS.ApiInfo(null).Error);
            m_CWS.Cancel();
            Assert.True(read.Wait(2000));
            Assert.True(m_CWS.ApiInfo(null).Completed);
        }

        /// <summary>
        /// A CWS that was never started refuses both forms of call, reporting "not started", and
        /// Stop on it does not throw.
        /// </summary>
        [Fact]
        public void CallsBeforeStartFailAndStopNeverThrows()
        {
            CWS cws = new CWS();
            cws.Stop();
            Assert.Contains("not started", cws.ApiInfo(null).Error);
            Assert.False(cws.StartApiInfo(null, r => { }));
        }

        /// <summary>
        /// With a 5000 ms device delay and a 50 ms limit, the plain card read returns TIMEOUT, not
        /// completed, long before the delay ends.
        /// </summary>
        [Fact]
        public void APlainCallTimesOutAfterMaxWaitMillis()
        {
            m_CWS.DelayMillis = 5000;
            m_CWS.MaxWaitMillis = 50;
            CardReadResults r = m_CWS.CardRead(new CardReadArgs(), Notify);
            Assert.Equal("TIMEOUT", r.StatusDetails);
            Assert.False(r.Completed);
        }

        /// <summary>
        /// Assert.Equal on the lists compares the CWSEvent objects by reference, because the class
        /// doesn't override Equals. Notify must therefore receive the very instances that the
        /// result carries, in the same order. The last event's status matches the result's status.
        /// JavaLongToDateTime turns timeStamp into a time within a minute of now and throws
        /// FormatException on non-numeric text. RawJSON holds result data such as maskedPan.
        /// </summary>
        [Fact]
        public void EventsReachNotifyInOrderWithTimeStamps()
        {
            CardReadResults r = m_CWS.CardRead(new CardReadArgs(), Notify);
            Assert.Equal(m_Notified, r.CWSEvents);
            Assert.Equal(r.CWSEvents.Last().statusDetails, r.StatusDetails);
            Assert.InRange(DateTime.UtcNow - CWS.JavaLongToDateTime(r.CWSEvents[0].timeStamp), TimeSpan.Zero, TimeSpan.FromMinutes(1));
            Assert.Throws<FormatException>(() => CWS.JavaLongToDateTime("soon"));
            Assert.Contains("\"maskedPan\"", r.RawJSON);
        }

        /// <summary>
        /// At least one printer that the search finds must be online.
        /// </summary>
        [Fact]
        public void Printers_ListsAnOnlinePrinter()
        {
            Assert.Contains(m_CWS.PrinterSearch(null).printerData, p => p.online);
        }

        /// <summary>
        /// Before any search, the reader is DISCONNECTED. A search with connect set, and
        /// updateIfNecessary false as the window sends it, connects one. DeviceStatus then shows
        /// CONNECTED and a model.
        /// </summary>
        [Fact]
        public void Readers_ConnectsTheFirstReaderThatDeviceStatusShows()
        {
            Assert.Equal("DISCONNECTED", m_CWS.DeviceStatus(null).DeviceStatusData.connectionStatus);
            Assert.NotEmpty(m_CWS.ReaderSearch(new CardReaderSearchArgs { connect = true, updateIfNecessary = false }, null).readers);
            DeviceStatusData status = Await<DeviceStatusResults>(done => m_CWS.StartDeviceStatus(Notify, done.Invoke)).DeviceStatusData;
            Assert.Equal("CONNECTED", status.connectionStatus);
            Assert.NotNull(status.model);
        }

        /// <summary>
        /// Names taken from the searches are accepted, and both flags come back true. The "bad"
        /// names with port 0 leave both flags false and change nothing: ApiInfo still shows port
        /// 8123 and the earlier printer and reader.
        /// </summary>
        [Fact]
        public void SetPrefs_TakesListedNamesAndThePort()
        {
            string printer = m_CWS.PrinterSearch(null).printerData[0].deviceName;
            string reader = m_CWS.ReaderSearch(new CardReaderSearchArgs(), null).readers[0];
            SetPrefsResults r = Await<SetPrefsResults>(done => m_CWS.StartSetPrefs(printer, reader, 8123, Notify, done.Invoke));
            Assert.True(r.printerUpdated && r.readerUpdated);
            SetPrefsResults bad = m_CWS.SetPrefs("bad", "bad", 0, null);
            Assert.False(bad.printerUpdated || bad.readerUpdated);
            ApiInfoResults info = m_CWS.ApiInfo(null);
            Assert.Equal(8123, info.CWSInfo.port);
            Assert.Equal(printer, info.preferredPrinter);
            Assert.Equal(reader, info.preferredReader);
        }

        /// <summary>
        /// An inetAddress adds its host and port as a reader named "localhost:9999". Limiting
        /// deviceTypes to PRINTER then leaves the reader search empty, while printers are still
        /// found.
        /// </summary>
        [Fact]
        public void DeviceSettings_SetTheCriteriaOfSearches()
        {
            SetDeviceConfigResults r = SetDeviceConfig(null, new InetAddress("localhost", 9999, InetAddress.EncryptionSchemefromString("NONE")));
            Assert.Null(r.Error);
            Assert.Contains("localhost:9999", m_CWS.ReaderSearch(new CardReaderSearchArgs(), null).readers);
            SetDeviceConfig(new[] { "PRINTER" }, null);
            Assert.Empty(m_CWS.ReaderSearch(new CardReaderSearchArgs(), null).readers);
            Assert.NotEmpty(m_CWS.PrinterSearch(null).printerData);
        }

        /// <summary>
        /// Each of these is refused with an error: an empty deviceTypes array, an unknown type
        /// (which is named in the error) and a negative search timeout.
        /// </summary>
        [Fact]
        public void DeviceRules_RefuseAnEmptyListAnUnknownTypeAndANegativeTimeout()
        {
            Assert.Contains("no device type", SetDeviceConfig(new string[0], null).Error);
            Assert.Contains("SCANNER", SetDeviceConfig(new[] { "SCANNER" }, null).Error);
            Assert.Contains("timeout", m_CWS.ReaderSearch(new CardReaderSearchArgs { timeout = -1 }, null).Error);
        }

        /// <summary>
        /// With no preferred printer set, PrinterInfo reports the first printer that PrinterSearch
        /// lists, and reports it online.
        /// </summary>
        [Fact]
        public void PrinterInfo_GivesTheFirstPrinterWhenNoneIsPreferred()
        {
            PrinterInfo info = Await<PrinterInfoResults>(done => m_CWS.StartPrinterInfo(Notify, done.Invoke)).PrinterInfo;
            Assert.Equal(m_CWS.PrinterSearch(null).printerData[0].deviceName, info.printerName);
            Assert.True(info.online);
        }

        /// <summary>
        /// A read limited to swipe raises countMsrSwipes by exactly one.
        /// </summary>
        [Fact]
        public void ReaderInfo_CountsSwipes()
        {
            CardReaderInfo before = m_CWS.CardReaderInfo(null).CardReaderInfo;
            m_CWS.CardRead(new CardReadArgs { retrievalModes = new[] { CardEntryType.MAGNETIC_STRIPE_SWIPE } }, null);
            CardReaderInfo after = Await<CardReaderInfoResults>(done => m_CWS.StartCardReaderInfo(Notify, done.Invoke)).CardReaderInfo;
            Assert.Equal(before.countMsrSwipes + 1, after.countMsrSwipes);
            Assert.NotNull(after.options);
        }

        /// <summary>
        /// A reboot reports exactly two events, REBOOTING then COMPLETED, and raises countReboots
        /// by one.
        /// </summary>
        [Fact]
        public void Reboot_RestartsTheReaderInOneStep()
        {
            int before = m_CWS.CardReaderInfo(null).CardReaderInfo.countReboots;
            RebootResults r = m_CWS.Reboot(null);
            Assert.Equal(new[] { "REBOOTING", "COMPLETED" }, r.CWSEvents.Select(e => e.statusDetails));
            Assert.Equal(before + 1, m_CWS.CardReaderInfo(null).CardReaderInfo.countReboots);
        }

        /// <summary>
        /// Reset ends the transaction that Transaction left pending, and so does AmountConf with
        /// its last argument true. Continuing that transaction afterwards gives a "no pending"
        /// error. A new transaction is started between the two checks because the first one has
        /// already ended.
        /// </summary>
        [Fact]
        public void ResetAndAmountConfWithReset_EndThePendingTransaction()
        {
            int first = m_CWS.Transaction(WindowTransArgs(false), null).TransactionData.id;
            Assert.True(Await<ResetResults>(done => m_CWS.StartReset(Notify, done.Invoke)).Completed);
            Assert.Contains("no pending", m_CWS.ContinueMsdTransaction(first, WindowResponse(first, "00"), null).Error);
            int second = m_CWS.Transaction(WindowTransArgs(false), null).TransactionData.id;
            Assert.True(m_CWS.AmountConf("5000", "USD", "SALE", true, null).Completed);
            Assert.Contains("no pending", m_CWS.ContinueMsdTransaction(second, WindowResponse(second, "00"), null).Error);
        }

        /// <summary>
        /// A reboot time that is set comes back unchanged from the next get, and setting null
        /// clears it. Time allows hours 0 to 23 and minutes 0 to 59, so 24:00 and 0:60 throw.
        /// </summary>
        [Fact]
        public void DailyReboot_IsKeptUntilReset()
        {
            Assert.True(Await<SetDailyRebootTimeResults>(done => m_CWS.StartSetDailyRebootTime(new Time(3, 30), Notify, done.Invoke)).Completed);
            Time kept = Await<GetDailyRebootTimeResults>(done => m_CWS.StartGetDailyRebootTime(Notify, done.Invoke)).dailyRebootTimeData.rebootTime;
            Assert.Equal(new[] { 3, 30 }, new[] { kept.hour, kept.minute });
            Await<SetDailyRebootTimeResults>(done => m_CWS.StartSetDailyRebootTime(null, Notify, done.Invoke));
            Assert.Null(Await<GetDailyRebootTimeResults>(done => m_CWS.StartGetDailyRebootTime(Notify, done.Invoke)).dailyRebootTimeData.rebootTime);
            Assert.Throws<ArgumentOutOfRangeException>(() => new Time(24, 0));
            Assert.Throws<ArgumentOutOfRangeException>(() => new Time(0, 60));
        }

        /// <summary>
        /// Modes are tried in list order, and the first one the reader takes is used. In the first
        /// list, manual comes first and is used; it gives a masked PAN of six digits, asterisks and
        /// four digits, with no track data. In the second list, contactless is passed over and
        /// swipe is used, which carries encrypted track 2 data.
        /// </summary>
        [Fact]
        public void CardRead_ReadsThroughTheFirstModeThatTheReaderTakes()
        {
            // As the Card Entry Types dialog gives them with both boxes ticked: manual first.
            CardReadArgs crargs = new CardReadArgs { retrievalModes = new[] { CardEntryType.MANUALLY_ENTERED, CardEntryType.MAGNETIC_STRIPE_SWIPE } };
            CardData manual = Await<CardReadResults>(done => m_CWS.StartCardRead(crargs, Notify, done.Invoke)).CardData;
            Assert.Equal(CardEntryType.MANUALLY_ENTERED, manual.source);
            Assert.Matches("^[0-9]{6}\\*+[0-9]{4}$", manual.maskedPan);
            Assert.Null(manual.encryptedTrack2Data);
            crargs.retrievalModes = new[] { CardEntryType.MAGNETIC_STRIPE_CONTACTLESS, CardEntryType.MAGNETIC_STRIPE_SWIPE };
            CardData swiped = m_CWS.CardRead(crargs, null).CardData;
            Assert.Equal(CardEntryType.MAGNETIC_STRIPE_SWIPE, swiped.source);
            Assert.NotNull(swiped.encryptedTrack2Data);
        }

        /// <summary>
        /// The PIN block is 16 uppercase hex digits. Each later entry's KSN compares ordinally
        /// greater than the one before, whether the entry came from a Start… call or a plain call.
        /// An empty masked PAN is refused.
        /// </summary>
        [Fact]
        public void PinEntry_GivesAPinBlockAndARisingKsnAndRefusesNoPan()
        {
            string maskedPan = m_CWS.CardRead(new CardReadArgs(), null).CardData.maskedPan;
            PinData first = Await<PinEntryResults>(done => m_CWS.StartPinEntry(maskedPan, Notify, done.Invoke)).PinData;
            PinData second = m_CWS.PinEntry(maskedPan, null).PinData;
            Assert.Matches("^[0-9A-F]{16}$", first.pin);
            Assert.True(string.CompareOrdinal(second.ksn, first.ksn) > 0);
            Assert.NotNull(first.encryptionMethod);
            Assert.Contains("masked PAN", m_CWS.PinEntry("", null).Error);
        }

        /// <summary>
        /// "5000" is confirmed as 5000 minor units, with its currency and transaction type echoed
        /// back. "50.00" is refused, and its text is named in the error.
        /// </summary>
        [Fact]
        public void AmountConf_ConfirmsWholeMinorUnitsOnly()
        {
            AmountConfirmationData d = Await<AmountConfResults>(done => m_CWS.StartAmountConf("5000", "USD", "SALE", false, Notify, done.Invoke)).AmountConfirmationData;
            Assert.True(d.confirmed);
            Assert.Equal(5000, d.totalInMinorUnits);
            Assert.Equal("USD", d.currencyCode);
            Assert.Equal("SALE", d.transactionType);
            Assert.Contains("50.00", m_CWS.AmountConf("50.00", "USD", "SALE", false, null).Error);
        }

        /// <summary>
        /// Convert.FromBase64String throws FormatException on text that isn't Base64, so this
        /// checks that the bitmap data is Base64 of at least one byte.
        /// </summary>
        [Fact]
        public void SigCapture_GivesASignatureBitmap()
        {
            signatureBitmap sb = Await<SigCaptureResults>(done => m_CWS.StartSigCapture(Notify, done.Invoke)).SignatureData.signatureBitmap;
            Assert.NotNull(sb.format);
            Assert.NotEmpty(Convert.FromBase64String(sb.data));
        }

        /// <summary>
        /// Swipe, the first of the window's modes, reads the card. The transaction then needs
        /// authorization and is not yet completed. The tip is selection1's 14 percent of the 5000
        /// base: 5000 × 14 / 100 = 700. A signature is captured. Ids rise from one transaction to
        /// the next, there is no tip without the gratuity flow, and "12.50" is refused, with its
        /// text named in the error.
        /// </summary>
        [Fact]
        public void Transaction_ReadsTheCardAndWorksOutTheGratuity()
        {
            TransactionData first = Await<TransResults>(done => m_CWS.StartTransaction(WindowTransArgs(true), Notify, done.Invoke)).TransactionData;
            Assert.Equal(CardEntryType.MAGNETIC_STRIPE_SWIPE, first.cardData.source);
            Assert.True(first.needAuthorization);
            Assert.False(first.completed);
            Assert.Equal("700", first.gratuityAmount.value);
            Assert.NotEmpty(first.signatureData.signatureBitmap.data);
            TransactionData second = m_CWS.Transaction(WindowTransArgs(false), null).TransactionData;
            Assert.True(second.id > first.id);
            Assert.Null(second.gratuityAmount);
            TransArgs bad = WindowTransArgs(false);
            bad.baseTransactionAmount = new Money(CurrencyCode.USD, "12.50");
            Assert.Contains("12.50", m_CWS.Transaction(bad, null).Error);
        }

        /// <summary>
        /// Issuer response "00" approves the swiped transaction and completes it. A swiped
        /// transaction has no TLV data. Continuing the same id again gives "no pending", so a
        /// transaction can be continued only once.
        /// </summary>
        [Fact]
        public void ContinueTrans_ApprovesTheSwipedTransactionOnce()
        {
            int id = m_CWS.Transaction(WindowTransArgs(true), null).TransactionData.id;
            TransactionData td = Await<TransResults>(done => m_CWS.StartContinueMsdTransaction(id, WindowResponse(id, "00"), Notify, done.Invoke)).TransactionData;
            Assert.Equal("APPROVED", td.outcome.result);
            Assert.True(td.completed);
            // The tip stays for Print Receipt, and the card data for the next Continue Trans choice.
            Assert.Equal("700", td.gratuityAmount.value);
            Assert.Null(td.cardData.tlvData);
            Assert.Contains("no pending", m_CWS.ContinueMsdTransaction(id, WindowResponse(id, "00"), null).Error);
        }

        /// <summary>
        /// With EMV contact as the only mode, the card data carries TLV that holds the expected
        /// string, and no signature is captured. The MSD continue is refused as "not magnetic
        /// stripe" and leaves the transaction pending, since the EMV continue that follows still
        /// runs and issuer response "05" declines it.
        /// </summary>
        [Fact]
        public void ContinueTrans_DeclinesAnEmvTransactionAndRefusesTheOtherKind()
        {
            TransArgs ta = WindowTransArgs(false);
            ta.retrievalModes = new[] { CardEntryType.EMV_CONTACT };
            TransactionData td = m_CWS.Transaction(ta, null).TransactionData;
            Assert.Contains("9F0206000000005000", td.cardData.tlvData);
            Assert.Null(td.signatureData);
            Assert.Contains("not magnetic stripe", m_CWS.ContinueMsdTransaction(td.id, WindowResponse(td.id, "00"), null).Error);
            TransResults r = Await<TransResults>(done => m_CWS.StartContinueEmvTransaction(td.id, WindowResponse(td.id, "05"), Notify, done.Invoke));
            Assert.Equal("DECLINED", r.TransactionData.outcome.result);
        }

        /// <summary>
        /// Cancelling a pending transaction gives CANCELLED. A second cancel of the same id is
        /// still accepted, since Await passes, and it reports "no pending" through the completion's
        /// Error.
        /// </summary>
        [Fact]
        public void CancelTrans_EndsThePendingTransactionCancelled()
        {
            int id = m_CWS.Transaction(WindowTransArgs(false), null).TransactionData.id;
            TransResults r = Await<TransResults>(done => m_CWS.StartCancelTransaction(id, Notify, done.Invoke));
            Assert.Equal("CANCELLED", r.TransactionData.outcome.result);
            Assert.Contains("no pending", Await<TransResults>(done => m_CWS.StartCancelTransaction(id, Notify, done.Invoke)).Error);
        }

        [Fact]
        public void PrintReceipt_PrintsTheMarkupAsPlainTextLines()
        {
            // The parts of printReceipt_Click's markup, in its order: logo, title, total, signature.
            string signature = m_CWS.SigCapture(null).SignatureData.signatureBitmap.data;
            string text = PrintControl.NEWLINE + PrintControl.BASE64 + Convert.ToBase64String(new byte[20]) + PrintControl.BASE64 + PrintControl.NEWLINE
                          + PrintControl.CENTER + PrintControl.BOLD_ON + "Joe's Pizza" + PrintControl.NEWLINE + PrintControl.BOLD_OFF
                          + PrintControl.RIGHT + "Tip: $7.00" + PrintControl.NEWLINE + PrintControl.BIG_ON + "Total: $57.00" + PrintControl.BIG_OFF + PrintControl.NEWLINE
                          + PrintControl.CENTER + PrintControl.SIGBIN + signature + PrintControl.SIGBIN + PrintControl.NEWLINE
                          + PrintControl.LEFT + "Chris was here" + PrintControl.NEWLINE;
            Assert.True(Await<PrintReceiptResults>(done => m_CWS.StartPrintReceipt(text, null, Notify, done.Invoke)).Completed);
            // Alignment, bold and size codes add no text, and each NEWLINE ends one line, so the
            // seven NEWLINEs give seven lines, the first of them empty. The Base64 logo becomes
            // "[image, 20 bytes]" from its 20 bytes, and the signature becomes a line giving its
            // decoded length. Centred and right-aligned text is preceded by spaces.
            string[] expected =
            {
                "", "[image, 20 bytes]", "          Joe's Pizza", "                      Tip: $7.00", "                   Total: $57.00",
                "     [signature, " + Convert.FromBase64String(signature).Length + " bytes]", "Chris was here"
            };
            // Comparing the whole file works because receipts.txt is in this test's own new
            // folder, so it holds only this receipt.
            Assert.Equal(expected, File.ReadAllLines(Path.Combine(m_Folder, "receipts.txt")));
        }

        /// <summary>
        /// With nothing printing, both calls return false. A print held by the 5000 ms delay ends
        /// CANCELLED when it is cancelled. ContinuePrintReceipt lets the second print finish within
        /// 2000 ms. receipts.txt then holds only "second", so the cancelled print wrote nothing,
        /// and the "~0A" alone ends its line.
        /// </summary>
        [Fact]
        public void CancelAndContinuePrint_ActOnARunningPrintOnly()
        {
            Assert.False(m_CWS.CancelPrintReceipt());
            Assert.False(m_CWS.ContinuePrintReceipt());
            m_CWS.DelayMillis = 5000;
            Task<PrintReceiptResults> cancelled = StartPrint("first~0A");
            Assert.True(m_CWS.CancelPrintReceipt());
            Assert.Equal("CANCELLED", cancelled.Result.StatusDetails);
            Task<PrintReceiptResults> continued = StartPrint("second~0A");
            Assert.True(m_CWS.ContinuePrintReceipt());
            Assert.True(continued.Wait(2000));
            Assert.Equal(new[] { "second" }, File.ReadAllLines(Path.Combine(m_Folder, "receipts.txt")));
        }
    }
}
