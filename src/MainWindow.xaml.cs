/*
 * Drives a card reader and receipt printer service through a window of buttons, text boxes and a
 * log list. Each button handler reads arguments from the controls and calls the wrapper in one of
 * two ways: a Start* call that later invokes a completion delegate, or a blocking call whose
 * result is handed to the same My*Complete handler. Those handlers log the result and write back
 * to controls through Dispatcher.Invoke, so they can run on whichever thread delivers the result.
 * Several operations feed later ones: a transaction fills the transaction id, masked PAN,
 * signature, tip and card data that continue, cancel, PIN entry and receipt printing read. The
 * wrapper has to be started with the Start button before the other operations are used.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Shapes;
using System.Windows.Threading;
using CWSWrapper;

namespace CWSApp
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// The wrapper every operation goes through. It is created in the constructor, then stopped
        /// and set to null in OnClosing, so no handler may use it after the window starts closing.
        /// </summary>
        CWSWrapper.CWS m_CWS;
        /// <summary>
        /// Three preset gratuity choices built once by InitQuickSelection. Trans_Click sends them
        /// when the gratuity flow is on and default amounts are not checked.
        /// </summary>
        CWSWrapper.QuickSelection m_QuickSelection;
        /// <summary>
        /// Card data from the last transaction result that carried any. MyTransComplete sets it or
        /// clears it, and haveTlvData reads it to decide whether ContTrans_Click continues as EMV
        /// or as MSD.
        /// </summary>
        CWSWrapper.CardData m_CardData;
        /// <summary>
        /// Gratuity value text from the last transaction, or null when that transaction had none.
        /// printReceipt_Click divides it by 100 in the same way as the amount and adds it to the
        /// printed total.
        /// </summary>
        string m_Tip;
        /// <summary>
        /// Running sequence number put in front of every log line. It is only incremented inside
        /// the dispatched lambda in Log, so numbers follow the order in which lines reach the list.
        /// </summary>
        int m_logcnt;

        /// <summary>
        /// Sets up the wrapper and fills the form with sample values, so each operation can be
        /// tried without typing first.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();

            this.m_CWS = new CWSWrapper.CWS();
            Log("Startup");
            tb_MaskedPan.Text = "";
            tb_ConfType.Text = "SALE";
            tb_tenderType.Text = "CARD";
            tb_Currency.Text = "USD";
            // The amount is in minor units: AmountConf_Click and Trans_Click send the text as it
            // is, and printReceipt_Click divides it by 100, so "5000" prints as 50.00.
            tb_Amount.Text = "5000";
            tb_FormattedText.Text = "Joe's Pizza~0A~0ATotal $27.98~0A~0A~0A~0A~0A~0A";

            tb_Base64.Text = "";

            // default to async API calls
            cb_Async.IsChecked = true;

            // The preset gratuity choices must exist before the first transaction, because
            // Trans_Click passes the field without checking it for null.
            InitQuickSelection();
            // Wrapper timing is set here, before any call that could depend on it. The values are
            // passed through unchanged.
            m_CWS.DelayMillis = 2000;
            m_CWS.MaxWaitMillis = -1;

            // Both boxes select their first item, so DeviceSettings_Click and setLogLevel_Click
            // always find a selected item to call ToString on.
            FillEncryptionTypeSelectionBox();
            this.FillLogLevelSelectionBox();
        }

        /// <summary>
        /// Stops the wrapper before the window goes away. The nested dispatcher frame then lets
        /// callbacks that are already queued run for a moment before base.OnClosing continues the
        /// close.
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            m_CWS.Stop();
            m_CWS = null;
            // Short pause after stopping, giving pending callbacks a chance to run their Invoke
            // calls before the dispatcher shuts down; the dispatcher keeps running meanwhile.
            DispatcherFrame frame = new DispatcherFrame();
            // This DispatcherTimer constructor starts the timer at once. On its first tick it ends
            // the frame and stops itself, so it fires only once.
            new DispatcherTimer(TimeSpan.FromMilliseconds(100), DispatcherPriority.Background, (s, a) => { frame.Continue = false; ((DispatcherTimer)s).Stop(); }, this.Dispatcher);
            // PushFrame returns only after frame.Continue becomes false. Until then the dispatcher
            // keeps processing queued work, including Invoke calls from callbacks.
            Dispatcher.PushFrame(frame);
            base.OnClosing(e);
        }

        /// <summary>
        /// Empties the status label and the response box before a new operation, so output from the
        /// previous one does not mix with the new result. It touches the controls directly, so it
        /// has to run on the UI thread.
        /// </summary>
        private void ClearResults()
        {
            this.l_statusDetails.Content = "";
            this.ResponseTB.Text = "";
        }

        /// <summary>
        /// Builds three preset gratuity entries that share the same type and currency and differ
        /// only in their value strings. Each entry is a string dictionary keyed by "type",
        /// "currencyCode" and "value", and this method sends no request.
        /// </summary>
        private void InitQuickSelection()
        {
            // pre-fill quick selection
            m_QuickSelection = new CWSWrapper.QuickSelection();

            string type = "PERCENTAGE";

            m_QuickSelection.selection1 = new Dictionary<string, string>();
            m_QuickSelection.selection1.Add("type", type);
            m_QuickSelection.selection1.Add("currencyCode", "USD");
            m_QuickSelection.selection1.Add("value", "14");

            m_QuickSelection.selection2 = new Dictionary<string, string>();
            m_QuickSelection.selection2.Add("type", type);
            m_QuickSelection.selection2.Add("currencyCode", "USD");
            m_QuickSelection.selection2.Add("value", "18");

            m_QuickSelection.selection3 = new Dictionary<string, string>();
            m_QuickSelection.selection3.Add("type", type);
            m_QuickSelection.selection3.Add("currencyCode", "USD");
            m_QuickSelection.selection3.Add("value", "22");
        }

        /// <summary>
        /// Puts the wrapper's encryption scheme values in the box. DeviceSettings_Click turns the
        /// selected item back into a scheme with EncryptionSchemefromString on its ToString text,
        /// so each item's text has to round-trip.
        /// </summary>
        private void FillEncryptionTypeSelectionBox() {
            cb_Encryption.Items.Add(CWSWrapper.EncryptionScheme.NONE);
            cb_Encryption.Items.Add(CWSWrapper.EncryptionScheme.MAG_TEK_AES);
            cb_Encryption.SelectedIndex = 0;
        }

        /// <summary>
        /// Populates the log level selection box with the log levels offered to the CWS.
        /// </summary>
        void FillLogLevelSelectionBox() {
            // The enum values are added as items, and setLogLevel_Click sends the selected item's
            // ToString text as the level.
            this.cb_LogLevel.Items.Add(CWSWrapper.LogLevel.INFO);
            this.cb_LogLevel.Items.Add(CWSWrapper.LogLevel.DEBUG);
            this.cb_LogLevel.SelectedIndex = 0;
        }

        /// <summary>
        /// Reads the async checkbox through the dispatcher, so it gives an answer from any thread.
        /// On the UI thread, Invoke runs the lambda inline.
        /// </summary>
        private bool IsAsync()
        {
            bool rv = false;
            this.Dispatcher.Invoke(() => {
                // IsChecked is a nullable bool, so comparing it with true makes an unchecked or
                // indeterminate box mean synchronous.
                if (true == cb_Async.IsChecked)
                {
                    rv = true;
                }
            });
            return rv;
        }

        /// <summary>
        /// Shared last step of most completion handlers. It logs each event with a local time plus
        /// the overall status, then shows the joined event details and the raw JSON response.
        /// </summary>
        private void ShowResults(CWSWrapper.AResults sr)
        {
            CWSWrapper.CWSEvent[] ets = sr.CWSEvents;
            StringBuilder sb = new StringBuilder();
            // A result without events skips the loop, and the status label then shows an empty
            // string.
            if (null != ets)
            {

                foreach (CWSWrapper.CWSEvent cwsevent in ets)
                {
                    // Event time stamps are millisecond text. Text that cannot be parsed becomes
                    // the epoch, so a bad stamp never stops the result from being shown.
                    DateTime datecreated = CWSStringToDateTime(cwsevent.timeStamp);
                    DateTime localtime = datecreated.ToLocalTime();
                    Log(string.Format("Event {0} at {1}", cwsevent.statusDetails, localtime.ToString()));

                    sb.Append(cwsevent.statusDetails);
                    // Every detail is followed by a separator, so events "A" and "B" show as "A,
                    // B, " with a trailing comma.
                    sb.Append(", ");
                }
            }

            Log(string.Format("Status {0}", sr.StatusDetails));
            Log(string.Format("Completed {0}", sr.Completed ? "TRUE" : "FALSE"));

            // The label and response box are set on the UI thread because this method can run on a
            // callback or worker thread.
            this.Dispatcher.Invoke(() => {
                if (null == sr)
                {
                    ResponseTB.Text = "Null StatusResponse";
                }
                else
                {
                    l_statusDetails.Content = sb.ToString();
                    ResponseTB.Text = sr.RawJSON;
                }
            });
        }

        /// <summary>
        /// Logs the reader's identity, firmware and counter fields, then each entry mode and
        /// option. Unlike most handlers it does not call ShowResults, so the response box stays as
        /// ClearResults left it.
        /// </summary>
        public void MyCardReaderInfoComplete(CWSWrapper.CardReaderInfoResults crir)
        {
            Log("----------- MyCardReaderInfo Complete ------------");
            CWSWrapper.CardReaderInfo info = crir.CardReaderInfo;
            if (null != info)
            {
                Log(string.Format("Name: {0}", info.name));
                Log(string.Format("Model: {0}", info.model));
                Log(string.Format("Manufacturer: {0}", info.manufacturer));
                Log(string.Format("Date: {0}", info.manufactureDate));
                Log(string.Format("Serial#: {0}", info.serialNumber));
                Log(string.Format("paymentAppName: {0}", info.paymentAppName));
                Log(string.Format("paymentAppVersion: {0}", info.paymentAppVersion));
                Log(string.Format("securityModuleVersion: {0}", info.securityModuleVersion));
                Log(string.Format("sdkVersion: {0}", info.sdkVersion));
                Log(string.Format("osVersion: {0}", info.osVersion));
                Log(string.Format("elavonConfigVersion: {0}", info.elavonConfigVersion));
                Log(string.Format("countMsrSwipes: {0}", info.countMsrSwipes));
                Log(string.Format("countBadTrack1Reads: {0}", info.countBadTrack1Reads));
                Log(string.Format("countBadTrack2Reads: {0}", info.countBadTrack2Reads));
                Log(string.Format("countBadTrack3Reads: {0}", info.countBadTrack3Reads));
                Log(string.Format("countReboots: {0}", info.countReboots));
                Log(string.Format("emvCardReader: {0}", info.emvCardReader));
                    // Each supported entry mode and option goes on its own indented log line under
                    // the reader details.
                    foreach (string em in info.entryModes)
                    {
                        Log(string.Format("   EntryMode {0}", em));
                    }
                    foreach (string opt in info.options)
                    {
                        Log(string.Format("   Option {0}", opt));
                    }
            }
        }

        /// <summary>
        /// Logs the service info, the versions and the reader name, and copies the reported port
        /// into the port box.
        /// </summary>
        public void MyApiInfoComplete(CWSWrapper.ApiInfoResults sr)
        {
            Log("----------- Status Complete ------------");
            CWSWrapper.CWSInfo info = sr.CWSInfo;
            if (null != info)
            {
                Log(string.Format("Port {0}", info.port));
                // The port ends up in tb_Port, which b_SetPrefs_Click and DeviceSettings_Click
                // later read back.
                SetPort(info.port.ToString());
                Log(string.Format("cwsVersion {0}", info.cwsVersion));

                CWSWrapper.VersionInfo[] csdkversions = sr.csdkInfo;
                // This unbraced if guards only the foreach below, so a null version array skips
                // just the version lines.
                if (null != csdkversions)
                foreach (CWSWrapper.VersionInfo verinfo in csdkversions)
                {
                    Log(string.Format("{0} : {1}", verinfo.name, verinfo.version));
                }

                CWSWrapper.CardReaderInfo crinfo = sr.CardReaderInfo;
                if (null != crinfo)
                {
                    Log(string.Format("CardReader Name: {0}", crinfo.name));

                    foreach (string em in crinfo.entryModes)
                    {
                        Log(string.Format("   EntryMode {0}", em));
                    }
                }
                else
                {
                    Log("--- No CardReaderInfo ---"); 
                }
            }
            else
            {
                Log("-- No CWSInfo --");
            }
            // The preferred reader and printer are logged whether or not service info came back.
            Log(String.Format("preferredReader :  {0}", sr.preferredReader));
            Log(String.Format("preferredPrinter : {0}", sr.preferredPrinter));
            ShowResults(sr);
        }

        /// <summary>
        /// Logs the printer's name and online flag. It does not call ShowResults, so the response
        /// panel is left empty.
        /// </summary>
        public void MyPrinterInfoComplete(CWSWrapper.PrinterInfoResults psr)
        {
            Log("----------- PrinterInfo Complete ------------");
            CWSWrapper.PrinterInfo pinfo = psr.PrinterInfo;
            if (null != pinfo)
            {
                Log(String.Format("Name: {0}, Online: {1}", pinfo.printerName, pinfo.online));
            }
            else
            {
                Log("No PrinterInfo");
            }
        }

        /// <summary>
        /// Logs the service version, then the component versions and runtime values of the SDK
        /// info, under headers that appear only when their section has data.
        /// </summary>
        public void MyEnvironmentInfoComplete(CWSWrapper.EnvironmentInfoResults sr)
        {
            Log("----------- Status Complete ------------");
            CWSWrapper.VersionInfo info = sr.CWSInfo;
            if (null != info)
            {
                Log(string.Format("------------ CWS Info ------------"));
                Log(String.Format("{0} : {1}", info.name, info.version));
            }

            if (null != sr.ComSdkInfo)
            {
                Log(string.Format("------------ Commerce SDK Info ------------"));

                CWSWrapper.VersionInfo[] cvis = sr.ComSdkInfo.componentVersions;
                // A null or empty array skips both its header and its lines.
                if(null != cvis && 0 < cvis.Length)
                { 
                    Log(string.Format("------------ Component Versions ------------"));
                    foreach (CWSWrapper.VersionInfo info_iter in cvis)
                    {
                        Log(String.Format("{0} : {1}", info_iter.name, info_iter.version));
                    }
                }

                CWSWrapper.RuntimeInfo[] crfis = sr.ComSdkInfo.runtimeInformation;
                if(null != crfis && 0 < crfis.Length)
                {
                    Log(string.Format("------------ Runtime Info ------------"));
                    foreach (CWSWrapper.RuntimeInfo info_iter in crfis)
                    {
                        Log(String.Format("{0} : {1}", info_iter.name, info_iter.value));
                    }
                }

            }
            ShowResults(sr);
        }

        /// <summary>
        /// Logs the wrapper version, service and runtime details, SDK component versions and the
        /// connection component version, then shows the raw result.
        /// </summary>
        public void MyVersionInfoComplete(CWSWrapper.VersionInfoResults sr)
        {
            Log("----------- VersionInfo Complete ------------");
            CWSWrapper.CWSInfo info = sr.CWSInfo;

            // The wrapper version is logged before the null check because it comes from the
            // results object itself and not from CWSInfo.
            Log(string.Format("wrapperVersion {0}", sr.wrapperVersion));

            if (null != info)
            {
                Log(string.Format("cwsVersion {0}", info.cwsVersion));
                Log(string.Format("jvmSpecVer {0}", info.jvmSpecificationVersion));
                Log(string.Format("jvmImplVer {0}", info.jvmImplementationVersion));
                Log(string.Format("osName {0}", info.osName));
                Log(string.Format("osArch {0}", info.osArch));
                Log(string.Format("osVersion {0}", info.osVersion));
            }
            else
            {
                Log("-- No CWSInfo --");
            }

            CWSWrapper.VersionInfo[] csdkversions = sr.csdkInfo;
            if (null != csdkversions)
            {
                foreach (CWSWrapper.VersionInfo verinfo in csdkversions)
                {
                    Log(string.Format("{0} : {1}", verinfo.name, verinfo.version));
                }
            }
            CWSWrapper.ConConInfo ccinfo = sr.ConConInfo;
            if (null != ccinfo)
            {
                Log(string.Format("concon Version: {0}", ccinfo.version));
            }
            ShowResults(sr);
        }
        private string JavaDateToExpStr(string datestr)
        {
            string retStr = datestr;
            try
            {
                DateTime dt = CWS.JavaLongToDateTime(datestr);
                retStr = dt.ToString("yyyy-MM");
            }
            catch (Exception)
            {
            }
            return retStr;
        }

        /// <summary>
        /// Puts a visible placeholder in place of null, so an unset card field shows up in the log
        /// instead of as a blank. An empty string is returned unchanged.
        /// </summary>
        private string FormatNullString(string text)
        {
            if(null == text)
            {
                return "<NOT SET>";
            }
            return text;
        }

        /// <summary>
        /// Logs every card field of a card read. In sync mode this runs on the worker thread
        /// started by CardRead_Click, which is why all UI updates here go through the dispatcher
        /// helpers.
        /// </summary>
        public void MyCardReadComplete(CWSWrapper.CardReadResults crr)
        {
            Log("----------- CardRead Complete ------------");
            if (null == crr)
            {
                Log("CardReadResults is empty");
                return;
            }

            CWSWrapper.CardData cd = crr.CardData;
            if (null != cd)
            {
                Log(string.Format("LastName {0}", FormatNullString(cd.lastName)));
                Log(string.Format("FirstName {0}", FormatNullString(cd.firstName)));
                Log(string.Format("ExpirationDate {0}", FormatNullString(cd.expirationDate)));
                Log(string.Format("Track1 Data {0}", FormatNullString(cd.encryptedTrack1Data)));
                Log(string.Format("Track2 Data {0}", FormatNullString(cd.encryptedTrack2Data)));
                Log(string.Format("Combined Track Data {0}", FormatNullString(cd.encryptedCombineTrack1Data)));
                Log(string.Format("TrackDataFormat {0}", FormatNullString(cd.trackDataFormat)));
                Log(string.Format("CardEncryptionFormat {0}", FormatNullString(cd.cardEncryptionFormat)));
                Log(string.Format("MaskedPan {0}", FormatNullString(cd.maskedPan)));
                // The masked PAN is copied to tb_MaskedPan, which PIN entry and the receipt's
                // last-four line read later.
                SetMaskedPan(cd.maskedPan);
                Log(string.Format("Source {0}", FormatNullString(cd.source)));
                Log(string.Format("KSN {0}", FormatNullString(cd.ksn)));
                Log(string.Format("serviceCode {0}", FormatNullString(cd.serviceCode)));
            }
            ShowResults(crr);
        }

        /// <summary>
        /// Logs the PIN block fields as returned, then the raw result.
        /// </summary>
        public void MyPinEntryComplete(CWSWrapper.PinEntryResults per)
        {
            Log("----------- PinEntry Complete ------------");
            CWSWrapper.PinData pd = per.PinData;
            if (null != pd)
            {
            Log(string.Format("KSN {0}", pd.ksn));
            Log(string.Format("Pin {0}", pd.pin));
            Log(string.Format("EncryptionMethod {0}", pd.encryptionMethod));
            }
            ShowResults(per);
        }

        /// <summary>
        /// Logs whether the customer confirmed, plus the amount, currency and type that came back.
        /// </summary>
        public void MyAmountConfComplete(CWSWrapper.AmountConfResults acr)
        {
            Log("----------- AmountConf Complete ------------");
            CWSWrapper.AmountConfirmationData acd = acr.AmountConfirmationData;
            if (null != acd)
            {
                Log(string.Format("AmountConfirmed {0}", acd.confirmed));
                Log(string.Format("TotalMinorUnits {0}", acd.totalInMinorUnits));
                Log(string.Format("CurrencyCode    {0}", acd.currencyCode));
                Log(string.Format("TransactionType {0}", acd.transactionType));
            }
            ShowResults(acr);
        }

        /// <summary>
        /// Logs the connection status and only the battery and model fields that have values.
        /// </summary>
        public void MyDeviceStatusComplete(CWSWrapper.DeviceStatusResults dsr)
        {
            Log("----------- Refresh Device Status Complete ------------");
            CWSWrapper.DeviceStatusData dsd = dsr.DeviceStatusData;
            if (null != dsd)
            {
                Log(string.Format("Connection Status {0}", dsd.connectionStatus));
                if (null != dsd.batteryChargeLevelState)
                    Log(string.Format("Battery Charge Level State {0}", dsd.batteryChargeLevelState));
                // A charge level of 0 counts as absent, so a reported zero is not logged.
                if (0 != dsd.batteryChargeLevel)
                    Log(string.Format("Battery Charge Level {0}", dsd.batteryChargeLevel));
                if (null != dsd.batteryChargingState)
                    Log(string.Format("Battery Charging State {0}", dsd.batteryChargingState));
                if (null != dsd.model)
                    Log(string.Format("Device Model {0}", dsd.model));
            }
            ShowResults(dsr);
        }

        /// <summary>
        /// Takes in a transaction result from a start, continue or cancel. It records the id,
        /// masked PAN, card data, signature and tip that later steps read.
        /// </summary>
        public void MyTransComplete(CWSWrapper.TransResults tr)
        {
            Log("----------- Transaction Complete ------------");
            if(null == tr)
            {
                Log("Transaction Complete: invalid");
                return;
            }
            CWSWrapper.TransactionData td = tr.TransactionData;
            if (null != td)
            {
                Log(string.Format("id {0}", td.id));
                // The id goes into tb_txnid, where ContTrans_Click and CancelTrans_Click parse it
                // back to an int.
                SetTxnid(td.id.ToString());
                Log(string.Format("completed {0}", td.completed));
                Log(string.Format("needAuth {0}", td.needAuthorization));
                CWSWrapper.CardData cd = td.cardData;
                if (null != cd)
                {
                    Log("----------- CardData ------------");
                    Log(string.Format("LastName {0}", cd.lastName));
                    Log(string.Format("FirstName {0}", cd.firstName));
                    Log(string.Format("ExpirationDate {0}", cd.expirationDate));
                    Log(string.Format("MaskedPan {0}", cd.maskedPan));
                    SetMaskedPan(cd.maskedPan);
                    Log(string.Format("Source {0}", cd.source));
                    Log(string.Format("KSN {0}", cd.ksn));
                    Log(string.Format("tlvData {0}", cd.tlvData));
                    // Keeping the card data lets haveTlvData pick EMV continuation when tlvData is
                    // present. It is cleared below when no card data came back, so a stale card
                    // never decides the path.
                    m_CardData = cd;
                }
                else
                {
                    Log(string.Format("MyTransComplete - no carddata (status: {0})", tr.StatusDetails));
                    m_CardData = null;
                }

                // Outcome fields are logged only when an outcome object exists.
                CWSWrapper.Outcome ot = td.outcome;
                if (null != ot)
                {
                    Log("----------- Outcome ------------");
                    Log(string.Format("result {0}", ot.result));
                    Log(string.Format("tsi {0}", ot.tsi));
                    Log(string.Format("issuerscriptresults {0}", ot.issuerScriptResults));
                    Log(string.Format("reversal {0}", ot.reversal.ToString()));
                    Log(string.Format("error {0}", ot.error));
                }
                // Takes the format and data from the signature itself unless a bitmap form is
                // present, in which case the bitmap's values win.
                CWSWrapper.SignatureData sd = td.signatureData;
                if (null != sd)
                {
                    string format = sd.format;
                    string base64data = sd.data;
                    CWSWrapper.signatureBitmap sb = sd.signatureBitmap;
                    if (null != sb)
                    {
                        format = sb.format;
                        base64data = sb.data;
                    }

                    if (null != format)
                    {
                        Log(string.Format("SigCaptured format {0}", format));
                    }
                    if (null != base64data)
                    {
                        Log(string.Format("SigCaptured data   {0}", base64data));
                        // The signature lands in tb_Base64, which printReceipt_Click embeds in the
                        // receipt.
                        SetBase64(base64data);
                    }
                }
                CWSWrapper.GratuityAmount gratAmt = td.gratuityAmount;
                if (null != gratAmt)
                {
                    Log(string.Format("Gratuity: {0} {1}", gratAmt.value, gratAmt.currencyCode));
                    // The tip is kept for the receipt. It is reset to null below when this
                    // transaction had no gratuity, so an earlier tip is never printed again.
                    m_Tip = gratAmt.value;
                }
                else
                {
                    m_Tip = null;
                }
            }
            else
            {
                // With no transaction data, m_CardData and m_Tip keep their previous values.
                Log(string.Format("MyTransComplete - no TransactionData (status: {0})", tr.StatusDetails));
            }

            ShowResults(tr);
        }


        /// <summary>
        /// Logs the captured signature and puts its data in tb_Base64 for the receipt.
        /// </summary>
        public void MySigCaptureComplete(CWSWrapper.SigCaptureResults scr)
        {
            Log("----------- SigCapture Complete ------------");
            CWSWrapper.SignatureData sd = scr.SignatureData;
            if (null != sd)
            {
                // Without a bitmap the plain signature format and data are shown, as for a sale.
                CWSWrapper.signatureBitmap sigbit = sd.signatureBitmap ?? new CWSWrapper.signatureBitmap { format = sd.format, data = sd.data };
                string format = sigbit.format;
                string data = sigbit.data;
                Log(string.Format("SigCaptured format {0}", format));
                Log(string.Format("SigCaptured data   {0}", data));
                SetBase64(data);
            }
            ShowResults(scr);
         }

        /// <summary>
        /// Logs that the reboot finished and shows the raw result. No other state changes.
        /// </summary>
        public void MyRebootComplete(CWSWrapper.RebootResults scr)
        {
            Log("----------- Reboot Complete ------------");
            ShowResults(scr);
        }

        /// <summary>
        /// Logs that the reset finished and shows the raw result. No other state changes.
        /// </summary>
        public void MyResetComplete(CWSWrapper.ResetResults scr)
        {
            Log("----------- Reset Complete ------------");
            ShowResults(scr);
        }

        /// <summary>
        /// Logs the key update response data as returned, then the raw result.
        /// </summary>
        public void MyUpdateKeysComplete(CWSWrapper.UpdateKeysResults scr)
        {
            Log("----------- UpdateKeys Complete ------------");
            string respdata = scr.ResponseData;
            Log(string.Format("UpdateKeys respdata {0}", respdata));
            ShowResults(scr);
        }

        /// <summary>
        /// Rebuilds the printer list from the search result. It changes cb_Printers directly,
        /// without the dispatcher, so it must run on the UI thread; b_Printers_Click calls it
        /// there.
        /// </summary>
        public void MyPrinterSearchComplete(CWSWrapper.PrinterSearchResults psr)
        {
            Log("----------- PrinterSearch Complete ------------");
            CWSWrapper.PrinterData[] pda = psr.printerData;
            if (null != pda)
            {
                int iPref = 0;
                cb_Printers.Items.Clear();
                for (int i = 0; i < pda.Length; ++i)
                {
                    CWSWrapper.PrinterData pd = pda[i];
                    Log(string.Format("Printer {0} - {1}, online {2}", i, pd.deviceName, true == pd.online ? "true" : "false"));
                    cb_Printers.Items.Add(pd.deviceName);
                    // Each online printer overwrites iPref, so the last online one is preselected.
                    // With none online, the first printer is selected.
                    if (true == pd.online)
                    {
                        iPref = i;
                    }
                }
                cb_Printers.SelectedIndex = iPref;
            }
            else
            {
                Log("No PrinterData");
            }
            ShowResults(psr);
        }

        /// <summary>
        /// Rebuilds the reader list and selects the first reader. Like the printer search, it
        /// updates cb_Readers directly and so needs the UI thread.
        /// </summary>
        public void MyReaderSearchComplete(CWSWrapper.ReaderSearchResults rsr)
        {
            Log("----------- ReaderSearch Complete ------------");
            if (null != rsr)
            {
                string[] reads = rsr.readers;
                if (null != reads)
                {
                    cb_Readers.Items.Clear();
                    for (int i = 0; i < reads.Length; ++i)
                    {
                        Log(string.Format("Reader {0} - {1}", i, reads[i]));
                        cb_Readers.Items.Add(reads[i]);
                    }
                    cb_Readers.SelectedIndex = 0;
                }
                else
                {
                    Log("No readers");
                }
                ShowResults(rsr);
            }
            else
            {
                Log("No readers");
            } 
        }

        /// <summary>
        /// Logs which of the printer and reader preferences the service updated.
        /// </summary>
        public void MySetPrefsComplete(CWSWrapper.SetPrefsResults rsr)
        {
            Log("----------- SetPrefs Complete ------------");
            Log(string.Format("printerUpdated {0}", rsr.printerUpdated));
            Log(string.Format("readerUpdated {0}", rsr.readerUpdated));
            ShowResults(rsr);
        }

        /// <summary>
        /// Logs the level the service reports after the change.
        /// </summary>
        public void MySetCwsLogLevelComplete(CWSWrapper.SetCwsLogLevelResults rsr) {
            Log("----------- SetCwsLogLevel Complete ------------");
            Log(string.Format("Log level set to {0}", rsr.GetLogLevel));
            ShowResults(rsr);
        }

        public void MyPrintReceiptComplete(CWSWrapper.PrintReceiptResults scr)
        {
            Log("----------- PrintReceipt Complete ------------");
            ShowResults(scr);
        }

        /// <summary>
        /// Progress callback passed to every async call. It logs the event detail with its time
        /// stamp converted to local time.
        /// </summary>
        public void MyNotifyCWSEvent(CWSWrapper.CWSEvent cwsevent)
        {
            DateTime datecreated = CWSStringToDateTime(cwsevent.timeStamp);
            DateTime localtime = datecreated.ToLocalTime();
            Log(string.Format("MyNotifyCWSEvent {0} at {1}", cwsevent.statusDetails, localtime.ToString()));
        }

        /// <summary>
        /// Dispatcher wrapper so callback threads can update the port box.
        /// </summary>
        private void SetPort(string port)
        {
            this.Dispatcher.Invoke(() => {
                tb_Port.Text = port;
            });
        }

        /// <summary>
        /// Dispatcher wrapper for the transaction id box that continue and cancel read.
        /// </summary>
        private void SetTxnid(string txnid)
        {
            this.Dispatcher.Invoke(() => {
                tb_txnid.Text = txnid;
            });
        }

        private void SetDetails(string msg)
        {
            this.Dispatcher.Invoke(() => {
                ResponseTB.Text = msg;
            });
        }
        /// <summary>
        /// Dispatcher wrapper for the signature box that printReceipt_Click reads.
        /// </summary>
        private void SetBase64(string msg)
        {
            this.Dispatcher.Invoke(() => {
                tb_Base64.Text = msg;
            });
        }

        /// <summary>
        /// Skips null or empty values, so a result without a PAN keeps the last one shown instead
        /// of blanking it.
        /// </summary>
        private void SetMaskedPan(string pan)
        {
            if (null != pan && 0 < pan.Length)
            {

                this.Dispatcher.Invoke(() => {
                    tb_MaskedPan.Text = pan;
                });
            }
        }

        // Local Logging
        private void Log(string msg)
        {
            // Adds a numbered line to the log list on the UI thread, then selects it and scrolls
            // to it, so the newest entry stays in view.
            this.Dispatcher.Invoke(() =>
            {
                lb_Log.Items.Add(string.Format("{0} - {1}", m_logcnt++, msg));
                int count = lb_Log.Items.Count;
                lb_Log.SelectedIndex = (count-1);
                // ScrollIntoView follows the selection, so the list always shows the line that was
                // just added.
                lb_Log.ScrollIntoView(lb_Log.Items[(lb_Log.Items.Count - 1)]);
            });
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
        }

        /// <summary>
        /// Starts the wrapper with a log file path and a level value, then logs the wrapper's
        /// version. Every other operation needs this to have run first.
        /// </summary>
        private void Start_Click(object sender, RoutedEventArgs e)
        {
            m_CWS.Start("c:\\code\\cwswrapper.log", 4);
            Log("============ Start ============");
            Log(String.Format("CWSWrapper version {0}", m_CWS.GetVersion()));
        }

        private void Stop_Click(object sender, RoutedEventArgs e)
        {
            Log("============ Stop ============");
            // Stops the wrapper but keeps the object, so Start can be pressed again.
            m_CWS.Stop();
        }

        /// <summary>
        /// Same pattern as the other simple handlers: when async, start the call with a progress
        /// callback and a completion delegate; otherwise block on the UI thread and pass the result
        /// to the same handler.
        /// </summary>
        private void b_VerInfo_Click(object sender, RoutedEventArgs e)
        {
            Log("============ Version Info ============ ");
            ClearResults();
            if (true == IsAsync())
            {
                m_CWS.StartVersionInfo(new CWSWrapper.NotifyCWSEvent(MyNotifyCWSEvent),
                                       new CWSWrapper.VersionInfoComplete(MyVersionInfoComplete));
            }
            else
            {
                // The blocking form gets null for the progress callback, so no events are logged
                // while it waits.
                CWSWrapper.VersionInfoResults sr = m_CWS.VersionInfo(null);
                MyVersionInfoComplete(sr);
            }
        }

        /// <summary>
        /// Asks for reader details, async or blocking, and sends the result to
        /// MyCardReaderInfoComplete.
        /// </summary>
        private void ReaderInfo_Click(object sender, RoutedEventArgs e)
        {
            Log("============ Reader Info ============ ");
            ClearResults();
            if (true == IsAsync())
            {
                m_CWS.StartCardReaderInfo(new CWSWrapper.NotifyCWSEvent(MyNotifyCWSEvent),
                                        new CWSWrapper.CardReaderInfoComplete(MyCardReaderInfoComplete));
            }
            else
            {
                CWSWrapper.CardReaderInfoResults sr = m_CWS.CardReaderInfo(null);
                MyCardReaderInfoComplete(sr);
            }
        }

        /// <summary>
        /// The Status button asks for API info, whose handler also fills the port box.
        /// </summary>
        private void Status_Click(object sender, RoutedEventArgs e)
        {
            Log("============ Api Info ============ ");
            ClearResults();
            if (true == IsAsync())
            {
                m_CWS.StartApiInfo(new CWSWrapper.NotifyCWSEvent(MyNotifyCWSEvent),
                        new CWSWrapper.ApiInfoComplete(MyApiInfoComplete));
            }
            else
            {
                CWSWrapper.ApiInfoResults sr = m_CWS.ApiInfo(null);
                MyApiInfoComplete(sr);
            }
        }

        /// <summary>
        /// Opens the entry-type dialog, then reads a card with the chosen modes, async or on a
        /// worker thread.
        /// </summary>
        private void CardRead_Click(object sender, RoutedEventArgs e)
        {
            Log("============ CardRead ============");
            ClearResults();

            CardEntryTypes ce = new CardEntryTypes();
            ce.Owner = this;
            // ShowDialog is modal, so the selections below are read only after the dialog has
            // closed.
            ce.ShowDialog();

            string[] cetarr = ce.getCardEntryTypes();
            bool ok = ce.getOK();
            // When the dialog is not confirmed, nothing is sent.
            if (true == ok)
            {
                CWSWrapper.CardReadArgs crargs = new CWSWrapper.CardReadArgs();
                // When the dialog gives no modes, retrievalModes keeps the args object's default.
                if (null != cetarr)
                {
                    crargs.retrievalModes = cetarr;
                }
                if (true == IsAsync())
                {
                    bool ok2 = m_CWS.StartCardRead(crargs, new CWSWrapper.NotifyCWSEvent(MyNotifyCWSEvent),
                            new CWSWrapper.CardReadComplete(MyCardReadComplete));
                    // StartCardRead reports failure to start through its return value. The
                    // completion handler is not called in that case, so only this log line
                    // appears.
                    if (false == ok2)
                    {
                        Log("Failed to start card read");
                    }
                }
                else
                {
                    // The blocking read runs on its own thread, with a progress callback, so the
                    // window keeps processing while the card is awaited. Events and the result
                    // reach controls through Dispatcher.Invoke in Log and the setter helpers.
                    Thread t = new Thread(() =>
                    {
                        CWSWrapper.CardReadResults sr = m_CWS.CardRead(crargs, new CWSWrapper.NotifyCWSEvent(MyNotifyCWSEvent));
                        MyCardReadComplete(sr);
                    });
                    t.Start();
                }

            }
        }

        /// <summary>
        /// Sends the amount, currency and transaction type from the text boxes for confirmation on
        /// the device, with an optional reader reset.
        /// </summary>
        private void AmountConf_Click(object sender, RoutedEventArgs e)
        {
            string amt = tb_Amount.Text;
            string currency = tb_Currency.Text;
            string trantype = tb_ConfType.Text;
            string tenderType = tb_tenderType.Text;
            // An indeterminate checkbox counts as false.
            bool resetCardReader = cb_ResetCardReader.IsChecked.HasValue ? cb_ResetCardReader.IsChecked.Value : false;

            Log(string.Format("============ AmountConf amount {0} currency {1} Trantype {2} Tender {3} ============ ", amt, currency, trantype, tenderType));
            ClearResults();
            if (true == IsAsync())
            {
                m_CWS.StartAmountConf(amt, currency, trantype, resetCardReader, new CWSWrapper.NotifyCWSEvent(MyNotifyCWSEvent),
                                      new CWSWrapper.AmountConfComplete(MyAmountConfComplete));
            }
            else
            {
                CWSWrapper.AmountConfResults sr = m_CWS.AmountConf(amt, currency, trantype, resetCardReader, null);
                MyAmountConfComplete(sr);
            }
        }

        /// <summary>
        /// Uses the masked PAN most recently shown in tb_MaskedPan, which comes from a card read or
        /// a transaction.
        /// </summary>
        private void PinEntry_Click(object sender, RoutedEventArgs e)
        {
            string maskedPan = tb_MaskedPan.Text;
            Log(string.Format("============ PinEntry maskedPan {0} ============", maskedPan));
            ClearResults();
            if (true == IsAsync())
            {
                m_CWS.StartPinEntry(maskedPan, new CWSWrapper.NotifyCWSEvent(MyNotifyCWSEvent),
                                    new CWSWrapper.PinEntryComplete(MyPinEntryComplete));
            }
            else
            {
                CWSWrapper.PinEntryResults sr = m_CWS.PinEntry(maskedPan, null);
                MyPinEntryComplete(sr);
            }
        }

        /// <summary>
        /// Starts signature capture. The result fills tb_Base64 for the receipt.
        /// </summary>
        private void sigCapture_Click(object sender, RoutedEventArgs e)
        {
            Log(String.Format("============ SigCapture ============ "));
            ClearResults();
            if (true == IsAsync())
            {
                m_CWS.StartSigCapture(new CWSWrapper.NotifyCWSEvent(MyNotifyCWSEvent),
                                      new CWSWrapper.SigCaptureComplete(MySigCaptureComplete));
            }
            else
            {
                CWSWrapper.SigCaptureResults sr = m_CWS.SigCapture(null);
                MySigCaptureComplete(sr);
            }
        }

        /// <summary>
        /// Sends a device reboot, async or blocking, and shows the result through MyRebootComplete.
        /// </summary>
        private void reboot_Click(object sender, RoutedEventArgs e)
        {
            Log(String.Format("============ Reboot ============ "));
            ClearResults();
            if (true == IsAsync())
            {
                m_CWS.StartReboot(new CWSWrapper.NotifyCWSEvent(MyNotifyCWSEvent),
                                  new CWSWrapper.RebootComplete(MyRebootComplete));
            }
            else
            {
                CWSWrapper.RebootResults sr = m_CWS.Reboot(null);
                MyRebootComplete(sr);
            }
        }

        /// <summary>
        /// Sends a device reset, async or blocking, and shows the result through MyResetComplete.
        /// </summary>
        private void reset_Click(object sender, RoutedEventArgs e)
        {
            Log(String.Format("============ Reset ============ "));
            ClearResults();
            if (true == IsAsync())
            {
                m_CWS.StartReset(new CWSWrapper.NotifyCWSEvent(MyNotifyCWSEvent),
                                 new CWSWrapper.ResetComplete(MyResetComplete));
            }
            else
            {
                CWSWrapper.ResetResults sr = m_CWS.Reset(null);
                MyResetComplete(sr);
            }
        }

        /// <summary>
        /// Asks for connection and battery status, async or blocking, and shows it through
        /// MyDeviceStatusComplete.
        /// </summary>
        private void refreshStatus_Click(object sender, RoutedEventArgs e)
        {
            Log("============ Refresh Device Status ============ ");
            ClearResults();
            if (true == IsAsync())
            {
                m_CWS.StartDeviceStatus(new CWSWrapper.NotifyCWSEvent(MyNotifyCWSEvent),
                                        new CWSWrapper.DeviceStatusComplete(MyDeviceStatusComplete));
            }
            else
            {
                CWSWrapper.DeviceStatusResults sr = m_CWS.DeviceStatus(null);
                MyDeviceStatusComplete(sr);
            }
        }

        /// <summary>
        /// Cleans up JSON strings that should not demand quoted backslash or
        /// double-quote characters embedded with them. Call for each such
        /// field to be sent in the JSON-text message.
        /// </summary>
        /// <param name="tempIn"></param>
        /// <returns></returns>
        private string _CleanForJSON(string tempIn) {
            Regex rgx = new Regex("(\\)|(\")");
            return rgx.Replace(tempIn, @"\$0");
        }

        private string CleanForJSON(string inStr)
        {
            // Escapes backslashes before quotes. Otherwise the backslash added in front of each
            // quote would itself be doubled. Example: a"b\ becomes a\"b\\.
            return inStr.Replace("\\", "\\\\").Replace("\"", "\\\"");
        }

        /// <summary>
        /// Reads Resources\logo_CV.jpg next to the entry assembly and returns it as Base64. Any
        /// read failure gives null, which printReceipt_Click handles by leaving the logo out.
        /// </summary>
        private string LoadJPG()
        {
            string path = System.IO.Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
            path += "\\Resources\\logo_CV.jpg";
            string jpg64 = null;
            try
            {
                jpg64 = Convert.ToBase64String(System.IO.File.ReadAllBytes(path));
            }
            catch (System.Exception)
            {                    
            }
            return jpg64;
        }

        /// <summary>
        /// Builds a complete sample receipt from print control markers, the masked PAN, the amount,
        /// the stored tip and the stored signature, then prints it async or blocking.
        /// </summary>
        private void printReceipt_Click(object sender, RoutedEventArgs e)
        {
            Log(String.Format("============ Print Receipt ============ "));
            string formattedText = tb_FormattedText.Text;
            string base64 = tb_Base64.Text;

            // sample full print receipt
            formattedText = "";
            string jpeg64 = LoadJPG();
            // The receipt is one string: plain text with PrintControl markers between the pieces
            // for alignment, bold, large text, line breaks and embedded images.
            formattedText += CWSWrapper.PrintControl.NEWLINE;
            // The logo is placed between a pair of BASE64 markers only when it could be loaded.
            if (null != jpeg64)
            {
                formattedText += CWSWrapper.PrintControl.BASE64;
                formattedText += jpeg64;
                formattedText += CWSWrapper.PrintControl.BASE64;
                formattedText += CWSWrapper.PrintControl.NEWLINE;
            }
            formattedText += CWSWrapper.PrintControl.NEWLINE;
            formattedText += CWSWrapper.PrintControl.CENTER;
            formattedText += CWSWrapper.PrintControl.BOLD_ON;
            formattedText += "Joe's Pizza";
            formattedText += CWSWrapper.PrintControl.NEWLINE;
            formattedText += CWSWrapper.PrintControl.BOLD_OFF;
            formattedText += CWSWrapper.PrintControl.NEWLINE;
            formattedText += CWSWrapper.PrintControl.LEFT;
            formattedText += "Date: ";
            DateTime timestamp = DateTime.Now;
            // The date uses the current culture's default DateTime format.
            formattedText += timestamp.ToString();
            formattedText += CWSWrapper.PrintControl.NEWLINE;
            formattedText += CWSWrapper.PrintControl.NEWLINE;
            string maskedPan = tb_MaskedPan.Text;
            // Only the last four characters are printed after a fixed run of asterisks. A PAN
            // ending in "0010" prints as ************0010, shorter text is kept whole, and an
            // empty box prints only the asterisks.
            string lastFour = "************" + (maskedPan.Length >= 4 ? maskedPan.Substring(maskedPan.Length-4, 4) : maskedPan);
            formattedText += string.Format("Card Number: {0}", lastFour);
            formattedText += CWSWrapper.PrintControl.NEWLINE;
            formattedText += CWSWrapper.PrintControl.NEWLINE;
            formattedText += CWSWrapper.PrintControl.RIGHT;
            // tb_Amount holds minor units, so "5000" becomes 50.00; {0:C} then formats it with the
            // current culture's currency symbol, not with tb_Currency. Non-numeric text is logged
            // and nothing is printed.
            decimal total;
            if (false == decimal.TryParse(tb_Amount.Text, out total))
            {
                Log("No amount");
                return;
            }
            // Example: "5000" gives 50.00. A stored tip of "750" adds 7.50, for a printed total of
            // 57.50.
            total /= 100.0m;
            string subTot = string.Format("Subtotal: {0:C}", total);
            formattedText += subTot;
            // The tip line appears only when the last transaction returned a gratuity.
            if ( null != m_Tip)
            {
                formattedText += CWSWrapper.PrintControl.NEWLINE;
                decimal totip = (decimal.Parse(m_Tip) / 100.0m);
                string tip = string.Format("Tip: {0:C}", totip);
                formattedText += tip;
                total += totip;
            }
            formattedText += CWSWrapper.PrintControl.NEWLINE;
            formattedText += CWSWrapper.PrintControl.BIG_ON;
            subTot = string.Format("Total: {0:C}", total);
            formattedText += subTot;
            formattedText += CWSWrapper.PrintControl.BIG_OFF;
            formattedText += CWSWrapper.PrintControl.NEWLINE;
            formattedText += CWSWrapper.PrintControl.NEWLINE;
            formattedText += CWSWrapper.PrintControl.CENTER;
            formattedText += "-------------------------------";
            formattedText += CWSWrapper.PrintControl.NEWLINE;
            // A captured signature is placed between SIGBIN markers. Without one, a blank line
            // keeps the space between the two rules.
            if (null != base64 && 0 < base64.Length)
            {
                formattedText += CWSWrapper.PrintControl.SIGBIN;
                // The signature text is escaped for backslashes and quotes before it goes into the
                // receipt text.
                formattedText += CleanForJSON(base64);
                formattedText += CWSWrapper.PrintControl.SIGBIN;
            }
            else
            {
                formattedText += CWSWrapper.PrintControl.NEWLINE;
            }
            formattedText += CWSWrapper.PrintControl.NEWLINE;
            formattedText += "-------------------------------";
            formattedText += CWSWrapper.PrintControl.NEWLINE;
            formattedText += CWSWrapper.PrintControl.NEWLINE;
            formattedText += CWSWrapper.PrintControl.LEFT;
            formattedText += "Chris was here";
            formattedText += CWSWrapper.PrintControl.NEWLINE;

            ClearResults();
            if (true == IsAsync())
            {
                m_CWS.StartPrintReceipt(formattedText, null, new CWSWrapper.NotifyCWSEvent(MyNotifyCWSEvent),
                                    new CWSWrapper.PrintReceiptComplete(MyPrintReceiptComplete));
            }
            else
            {
                CWSWrapper.PrintReceiptResults sr = m_CWS.PrintReceipt(formattedText, null, null);
                MyPrintReceiptComplete(sr);
            }
        }

        /// <summary>
        /// Asks the wrapper to cancel a receipt print and logs a failure when the call returns
        /// false. It runs the same way whatever the async checkbox says.
        /// </summary>
        private void cancelPrint_Click(object sender, RoutedEventArgs e)
        {
            Log(String.Format("============ Cancel Print ============ "));
            if (!m_CWS.CancelPrintReceipt())
            {
                Log(String.Format("========== Cancel Print FAILED ========= "));
            }
        }

        /// <summary>
        /// Tells the wrapper to continue a receipt print and logs a failure when the call returns
        /// false.
        /// </summary>
        private void continuePrint_Click(object sender, RoutedEventArgs e)
        {
            Log(String.Format("============ Continue Print ============ "));
            if (!m_CWS.ContinuePrintReceipt())
            {
                Log(String.Format("========== Continue Print FAILED ========= "));
            }
        }

        /// <summary>
        /// Builds the transaction arguments from the amount, currency and type boxes plus fixed
        /// payment, entry-mode and signature settings, then starts the transaction async or
        /// blocking.
        /// </summary>
        private void Trans_Click(object sender, RoutedEventArgs e)
        {
            Log("============ Transaction Request: ============");

            string amt = tb_Amount.Text;
            string currency = tb_Currency.Text;
            string type = tb_ConfType.Text;
            Log(String.Format("-- OnTrans amount {0} currency {1} type {2}",
                              amt, currency, type));
            ClearResults();
            CWSWrapper.TransArgs ta = new CWSWrapper.TransArgs();
            // The currency text becomes a currency code through the wrapper, and the amount text
            // is passed on unchanged in minor units.
            CWSWrapper.Money m = new CWSWrapper.Money(CWSWrapper.Money.CurrencyCodefromString(currency), amt);
            ta.baseTransactionAmount = m;
            ta.type = type;
            // Cashback, its limit and DCC are fixed values here, not controlled by the form.
            ta.cashback = true;
            ta.cashbackLimit = 10000;
            ta.dcc = true;
            ta.allowedPaymentTypes = new string[] { "CREDIT",
                                                    "DEBIT" };
            ta.retrievalModes = new string[] { CWSWrapper.CardEntryType.MAGNETIC_STRIPE_SWIPE,
                                               CWSWrapper.CardEntryType.EMV_CONTACT,
                                               CWSWrapper.CardEntryType.MAGNETIC_STRIPE_CONTACTLESS };
            ta.signatureRuleTypes = new string[] { "NON_EMV_CREDIT_SIGNATURE_REQUIRED",
                                                   "NON_EMV_SIGNATURE_REQUIRED",
                                                   "NON_EMV_NO_SIGNATURE_REQUIRED",
                                                   "NON_EMV_TRANSACTION_AMOUNT_LIMIT_ON_SIGNATURE" };
            // The gratuity checkboxes only matter when the gratuity flow box is checked. An
            // indeterminate box counts as unchecked.
            if (true == cb_GratuityFlow.IsChecked)
            {
                // gratuity flow
                ta.gratuityFlowEnabled = true;
                if (true == cb_DefaultAmounts.IsChecked)
                {
                    // use default values
                    ta.gratuityQuickSelections = null;
                }
                else
                {
                    // use pre-filled quick selection
                    ta.gratuityQuickSelections = m_QuickSelection;
                }
                if (true == cb_Other.IsChecked)
                {
                    ta.gratuityCustomAmountEntryAllowed = true;
                }
                else
                {
                    ta.gratuityCustomAmountEntryAllowed = false;
                }
            }
            else
            {
                // not gratuity flow
                ta.gratuityFlowEnabled = false;
            }

            // Both paths end in MyTransComplete, which records the id, card data, signature and
            // tip for the later steps.
            if (true == IsAsync())
            {
                m_CWS.StartTransaction(ta, new CWSWrapper.NotifyCWSEvent(MyNotifyCWSEvent),
                                    new CWSWrapper.TransComplete(MyTransComplete));
            }
            else
            {
                CWSWrapper.TransResults tr = m_CWS.Transaction(ta, null);
                MyTransComplete(tr);
            }
        }

        /// <summary>
        /// Builds fixed host response data for continuing a transaction. Only the id changes, and
        /// it is wrapped in literal double quotes, so 42 becomes "42" including the quote
        /// characters.
        /// </summary>
        private CWSWrapper.EmvResponseData MakeUpResponseData(int txnid)
        {
            CWSWrapper.EmvResponseData erd = 
                new CWSWrapper.EmvResponseData
                {
                    transactionId = string.Format("\"{0}\"", txnid),
                    result = "0",
                    issuerResponse = "00",
                    arc = "00",
                    atc = "0027",
                    csn = "02",
                    issuerAuthData = "",
                    issuerScript = "",
                    responseCode = "AA",
                };
            return erd;
        }

        /// <summary>
        /// True only when the last transaction stored card data that has tlvData.
        /// </summary>
        private bool haveTlvData()
        {
            if (null != m_CardData)
            {
                if (null != m_CardData.tlvData)
                {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Continues the transaction whose id is in tb_txnid, answering with the fixed response
        /// data. The EMV or MSD path is picked from the stored card data.
        /// </summary>
        private void ContTrans_Click(object sender, RoutedEventArgs e)
        {
            Log("============ Continue Transaction ============");
            string txnid_str = tb_txnid.Text;
            int txnid_int = -1;
            // The length check makes empty text fail before parsing. Text that is not an int fails
            // TryParse, and both lead to the error box below.
            if (null != txnid_str && 0 < txnid_str.Length && int.TryParse(txnid_str, out txnid_int))
            {
                CWSWrapper.EmvResponseData erd = MakeUpResponseData(txnid_int);

                // Without TLV data from the last transaction, the MSD continuation is used; with
                // it, the EMV continuation.
                if (false == haveTlvData())
                {
                    if (true == IsAsync())
                    {
                        m_CWS.StartContinueMsdTransaction(txnid_int, erd, new CWSWrapper.NotifyCWSEvent(MyNotifyCWSEvent),
                                new CWSWrapper.TransComplete(MyTransComplete));
                    }
                    else
                    {
                        CWSWrapper.TransResults tr = m_CWS.ContinueMsdTransaction(txnid_int, erd, null);
                        MyTransComplete(tr);
                    }
                }
                else
                {
                    if (true == IsAsync())
                    {
                        m_CWS.StartContinueEmvTransaction(txnid_int, erd, new CWSWrapper.NotifyCWSEvent(MyNotifyCWSEvent),
                                new CWSWrapper.TransComplete(MyTransComplete));
                    }
                    else
                    {
                        CWSWrapper.TransResults tr = m_CWS.ContinueEmvTransaction(txnid_int, erd, null);
                        MyTransComplete(tr);
                    }
                }
            }
            else
            {
                MessageBox.Show("Invalid Transaction Id", "Error");
            }
        }

        /// <summary>
        /// Cancels the transaction whose id is in tb_txnid. It always uses the async call and
        /// reports through MyTransComplete; a missing or bad id is only logged.
        /// </summary>
        private void CancelTrans_Click(object sender, RoutedEventArgs e)
        {
            Log("============ Cancel Transaction ============");
            int txnid;
            if (false == int.TryParse(tb_txnid.Text, out txnid))
            {
                Log("No txnid");
                return;
            }
            m_CWS.StartCancelTransaction(txnid, new CWSWrapper.NotifyCWSEvent(MyNotifyCWSEvent),
                                    new CWSWrapper.TransComplete(MyTransComplete));
        }

        /// <summary>
        /// Cancels whatever operation is running and logs when the wrapper reports failure.
        /// </summary>
        private void cancel_Click(object sender, RoutedEventArgs e)
        {

            Log("============ Cancel Current ============");
            if (!m_CWS.Cancel())
            {
                Log("========== Cancel Current FAILED =========");
            }
        }

        /// <summary>
        /// Epoch used as the base for time stamp conversion and as the fallback value for
        /// unparsable stamps.
        /// </summary>
        private static readonly DateTime Jan1st1970 = new DateTime
        (1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// Converts a CWS time stamp (milliseconds since 1970 UTC, as text) to a UTC DateTime.
        /// Returns 1970-01-01 UTC if the text cannot be parsed.
        /// </summary>
        /// <param name="datelong"></param>
        /// <returns></returns>
        public static DateTime CWSStringToDateTime(string datelong)
        {
            // Catches parse errors for null, non-numeric or out-of-range text, and also any
            // overflow from the conversion itself.
            try
            {
                long js_long = long.Parse(datelong);

                return CWSLongToDateTime(js_long);
            }
            catch (Exception)
            {
            }
            // The epoch is the fallback, so callers always get a valid DateTime.
            return Jan1st1970;
        }

        /// <summary>
        /// Converts milliseconds since 1970 UTC to a UTC DateTime.
        /// </summary>
        /// <param name="javaLong"></param>
        /// <returns></returns>
        public static DateTime CWSLongToDateTime(long javaLong)
        {
            // get epoch value
            TimeSpan spanJavaLong = TimeSpan.FromMilliseconds(javaLong);
            DateTime dt = Jan1st1970;
            // Example: 86,400,000 milliseconds adds exactly one day to the epoch. The base is
            // already UTC, so ToUniversalTime leaves the value as it is.
            return dt.Add(spanJavaLong).ToUniversalTime();
        }

        /// <summary>
        /// Searches for printers with the blocking call on the UI thread, which the list-filling
        /// handler depends on.
        /// </summary>
        private void b_Printers_Click(object sender, RoutedEventArgs e)
        {
            CWSWrapper.PrinterSearchResults psr = m_CWS.PrinterSearch(null);
            MyPrinterSearchComplete(psr);
        }

        /// <summary>
        /// Builds the reader search arguments from the timeout box and two checkboxes, then
        /// searches with the blocking call on the UI thread, which the list-filling handler needs.
        /// </summary>
        private void b_Readers_Click(object sender, RoutedEventArgs e)
        {
            CWSWrapper.CardReaderSearchArgs searchArgs = new CWSWrapper.CardReaderSearchArgs();
            if (false == String.IsNullOrWhiteSpace(this.TimeoutTB.Text))
            {
                try
                {
                    // A blank timeout leaves the args default. Text that is not a number is logged
                    // and stops the search.
                    searchArgs.timeout = int.Parse(this.TimeoutTB.Text);
                }
                catch (System.Exception)
                {
                    Log("Couldn't convert this card reader timeout value into an int: " + this.TimeoutTB.Text);
                    return;
                }
            }

            // Indeterminate checkboxes leave the defaults; only checked or unchecked values are
            // copied.
            if (null != this.ConnectCB.IsChecked)
            {
                searchArgs.connect = (bool)this.ConnectCB.IsChecked;
            }

            if (null != this.UpdateIfNecessaryCB.IsChecked)
            {
                searchArgs.updateIfNecessary = (bool)this.UpdateIfNecessaryCB.IsChecked;
            }
                       
            CWSWrapper.ReaderSearchResults rsr = m_CWS.ReaderSearch(searchArgs, null);
            MyReaderSearchComplete(rsr);
        }

        /// <summary>
        /// Sends the selected printer, the selected reader and the port box as preferences, async
        /// or blocking.
        /// </summary>
        private void b_SetPrefs_Click(object sender, RoutedEventArgs e)
        {
            // With nothing selected, the literal "bad" is sent for the printer, and the same
            // applies to the reader below.
            string printername = "bad";
            if (null != cb_Printers.SelectedItem)
            {
                printername = cb_Printers.SelectedItem.ToString();
            }
            string readername = "bad";
            if(null != cb_Readers.SelectedItem)
            {
                readername = cb_Readers.SelectedItem.ToString();
            }

            int iport = 0;
            // Text that cannot be parsed leaves iport at 0, and 0 is sent as the port.
            Int32.TryParse(tb_Port.Text, out iport);

            if (true == IsAsync())
            {
                m_CWS.StartSetPrefs(printername, readername, iport, new CWSWrapper.NotifyCWSEvent(MyNotifyCWSEvent),
                                    new CWSWrapper.SetPrefsComplete(MySetPrefsComplete));
            }
            else
            {
                CWSWrapper.SetPrefsResults sr = m_CWS.SetPrefs(printername, readername, iport, null);
                MySetPrefsComplete(sr);
            }
        }

        /// <summary>
        /// Asks for printer info, async or blocking, and logs it through MyPrinterInfoComplete.
        /// </summary>
        private void printerStatus_Click(object sender, RoutedEventArgs e)
        {
            Log("============ Printer Info ============ ");
            ClearResults();
            if (true == IsAsync())
            {
                m_CWS.StartPrinterInfo(new CWSWrapper.NotifyCWSEvent(MyNotifyCWSEvent),
                        new CWSWrapper.PrinterInfoComplete(MyPrinterInfoComplete));
            }
            else
            {
                CWSWrapper.PrinterInfoResults sr = m_CWS.PrinterInfo(null);
                MyPrinterInfoComplete(sr);
            }
        }

        /// <summary>
        /// Asks for environment info, async or blocking, and logs it through
        /// MyEnvironmentInfoComplete.
        /// </summary>
        private void environmentInfo_Click(object sender, RoutedEventArgs e)
        {
            Log("============ Environment Info ============ ");
            ClearResults();
            if (true == IsAsync())
            {
                m_CWS.StartEnvironmentInfo(new CWSWrapper.NotifyCWSEvent(MyNotifyCWSEvent),
                        new CWSWrapper.EnvironmentInfoComplete(MyEnvironmentInfoComplete));
            }
            else
            {
                CWSWrapper.EnvironmentInfoResults sr = m_CWS.EnvironmentInfo(null);
                MyEnvironmentInfoComplete(sr);
            }
        }

        /// <summary>
        /// Logs the error text from the device configuration result, or "No error" when it is null
        /// or empty. It does not call ShowResults.
        /// </summary>
        private void MyDeviceConfigComplete(CWSWrapper.SetDeviceConfigResults crc)
        {
            Log("============ MyDeviceConfigComplete ============ ");
            string errStr = crc.Error;
            if (null != errStr && 0 < errStr.Length)
            {
                Log("Error: " + errStr);
            }
            else
            {
                Log("No error");
            }
        }

        /// <summary>
        /// Builds connection criteria from three checkbox groups and an optional host and port,
        /// then sends them with the async call whatever the async checkbox says.
        /// </summary>
        private void DeviceSettings_Click(object sender, RoutedEventArgs e)
        {
            CWSWrapper.DeviceConfigArgs dca = new CWSWrapper.DeviceConfigArgs();
            dca.connectionCriteria = new CWSWrapper.DeviceConnectionCriteria();

            string[] thePTs;
            // Setting crit.providerTypes to null means "all the interfaces".
            if (true == this.cb_providers_default.IsChecked)
            {
                thePTs = null;
            }
            else
            {
                // Each checkbox's Tag holds the value string that is sent for it.
                CheckBox[] allOtherPCs = { this.cb_rba_upp, this.cb_rua, this.cb_star };

                List<String> pTsToAdd = new List<String>();

                foreach (CheckBox theCB in allOtherPCs)
                {
                    if (true == theCB.IsChecked)
                    {
                        pTsToAdd.Add(theCB.Tag.ToString());
                    }
                }

                // With the default box cleared and no boxes checked, an empty array is sent, which
                // is not the same as null.
                thePTs = pTsToAdd.ToArray();
            }

            string[] theConTs;
            // Setting crit.connectionTypes to null means "all the interfaces".
            if (true == this.cb_connections_default.IsChecked)
            {
                theConTs = null;
            }
            else
            {
                CheckBox[] CTCBs = { this.cb_usb, this.cb_bt, this.cb_ip };

                List<String> cTToAdd = new List<String>();

                foreach (CheckBox theCB in CTCBs)
                {
                    if (true == theCB.IsChecked)
                    {
                        cTToAdd.Add(theCB.Tag.ToString());
                    }
                }

                theConTs = cTToAdd.ToArray();
            }

            string[] theDTs;
            // Setting crit.deviceTypes to null means "all the devices".
            if (true == this.cb_devices_default.IsChecked)
            {
                theDTs = null;
            }
            else
            {
                CheckBox[] DTCBs = { this.cb_card_reader, this.cb_printer };

                List<String> dTToAdd = new List<String>();

                foreach (CheckBox theCB in DTCBs)
                {
                    if (true == theCB.IsChecked)
                    {
                        dTToAdd.Add(theCB.Tag.ToString());
                    }
                }

                theDTs = dTToAdd.ToArray();
            }

            dca.connectionCriteria.providerTypes = thePTs;
            dca.connectionCriteria.connectionTypes = theConTs;
            dca.connectionCriteria.deviceTypes = theDTs;

            CWSWrapper.InetAddress theAddr = null;
            // Handle host IP addr entered in text box. Blank entry means no host scan.
            string host = this.tb_Host.Text;
            // Handle port entered in text box. Blank entry is "invalid port", must also be non-negative.
            string port = this.tb_Port.Text;
            // A blank port stays at -1, which later prevents an address from being built without
            // showing an error.
            int iport = -1;
            if (0 < port.Length)
            {
                try
                {
                    iport = Int32.Parse(port);
                }
                catch (System.Exception)
                {
                    iport = -1;
                }

                // Text that is not a number is also -1 here, so it shows the same error as a
                // negative port and nothing is sent.
                if (0 > iport)
                {
                    MessageBox.Show("Invalid port", "ERROR");
                    return;
                }
            }

            // If a host and a valid port are both specified, pass the address to CWS.
            if (0 < host.Length && 0 <= iport)
            {
                // Needs both a host and a port. A host with a blank port sends no address, and so
                // does a port with a blank host.
                theAddr = new CWSWrapper.InetAddress(host, iport,
                                CWSWrapper.InetAddress.EncryptionSchemefromString(this.cb_Encryption.SelectedItem.ToString()));
            }

            dca.connectionCriteria.inetAddress = theAddr;

            // The configuration call is always asynchronous, and MyDeviceConfigComplete reports
            // the outcome.
            m_CWS.StartSetDeviceConfig(dca, new CWSWrapper.NotifyCWSEvent(MyNotifyCWSEvent),
                                        new CWSWrapper.SetDeviceConfigComplete(MyDeviceConfigComplete));
        }

        /// <summary>
        /// Logs the error text of the reboot time change, or "No error".
        /// </summary>
        private void MySetRebootTimeComplete(CWSWrapper.SetDailyRebootTimeResults drt)
        {
            Log("============ MySetRebootTimeComplete ============ ");
            string errStr = drt.Error;
            if (null != errStr && 0 < errStr.Length)
            {
                Log("Error: " + errStr);
            }
            else
            {
                Log("No error");
            }
        }

        /// <summary>
        /// Reads the hour and minute boxes and sends them as the daily reboot time. Any failure
        /// while building the time leaves it null, and only an error is logged.
        /// </summary>
        private void SetDailyReboot_Click(object sender, RoutedEventArgs e)
        {
            CWSWrapper.Time reboot_time = null;
            try
            {
                reboot_time = new CWSWrapper.Time(int.Parse(this.tb_RebootTimeHour.Text), int.Parse(this.tb_RebootTimeMinute.Text));
            }
            catch (Exception)
            {
            }

            if (null != reboot_time)
            {
                // D2 pads to two digits, so hour 7 and minute 5 log as 07:05.
                Log("SetRebootTime: " + reboot_time.hour.ToString("D2") + ":" + reboot_time.minute.ToString("D2"));
                m_CWS.StartSetDailyRebootTime(reboot_time, new CWSWrapper.NotifyCWSEvent(MyNotifyCWSEvent),
                                    new CWSWrapper.SetDailyRebootTimeComplete(MySetRebootTimeComplete));
            }
            else
            {
                Log("Error: Missing/Invalid Reboot time");
            }
        }

        /// <summary>
        /// Sends a null time to the same call that sets the reboot time.
        /// </summary>
        private void ResetDailyReboot_Click(object sender, RoutedEventArgs e)
        {
            Log("ResetRebootTime");
            m_CWS.StartSetDailyRebootTime(null, new CWSWrapper.NotifyCWSEvent(MyNotifyCWSEvent),
                                new CWSWrapper.SetDailyRebootTimeComplete(MySetRebootTimeComplete));
        }

        /// <summary>
        /// Logs the stored daily reboot time. A null result returns early without calling
        /// ShowResults.
        /// </summary>
        private void MyGetRebootTimeComplete(CWSWrapper.GetDailyRebootTimeResults drt)
        {
            Log("============ MyGetRebootTimeComplete ============ ");
            if (null == drt)
            {
                Log("GetDailyRebootTimeResults not available");
                return;
            }
            else
            {
                CWSWrapper.Time reboot_time = drt.dailyRebootTimeData.rebootTime;                
                if (null != reboot_time)
                {
                    String hour = reboot_time.hour.ToString("D2");
                    String minute = reboot_time.minute.ToString("D2");
                    Log(string.Format("Reboot Time - {0}:{1}", hour, minute));
                }
                else
                {
                    Log("-- No RebootTime --");
                }
            }
            ShowResults(drt);
        }

        /// <summary>
        /// Asks for the daily reboot time with the async call whatever the async checkbox says.
        /// </summary>
        private void GetDailyReboot_Click(object sender, RoutedEventArgs e)
        {
            Log("GetRebootTime");
            m_CWS.StartGetDailyRebootTime(new CWSWrapper.NotifyCWSEvent(MyNotifyCWSEvent),
                            new CWSWrapper.GetDailyRebootTimeComplete(MyGetRebootTimeComplete));
        }

        /// <summary>
        /// An indeterminate default box counts as unchecked, so the individual boxes stay enabled.
        /// DeviceSettings_Click ignores them anyway while the default box is checked.
        /// </summary>
        private void cb_providers_default_Click(object sender, RoutedEventArgs e)
        {
            // if we set things to default, we disable the toggle.
            bool shouldBeEnabled = !(cb_providers_default.IsChecked ?? false);

            cb_rba_upp.IsEnabled = shouldBeEnabled;
            cb_rua.IsEnabled     = shouldBeEnabled;
            cb_star.IsEnabled    = shouldBeEnabled;
        }

        /// <summary>
        /// Same rule for the connection-type boxes: they are enabled only while the default box is
        /// cleared.
        /// </summary>
        private void cb_connections_default_Click(object sender, RoutedEventArgs e)
        {
            // if we set things to default, we disable the toggle.
            bool shouldBeEnabled = !(cb_connections_default.IsChecked ?? false);

            cb_usb.IsEnabled = shouldBeEnabled;
            cb_bt.IsEnabled  = shouldBeEnabled;
            cb_ip.IsEnabled  = shouldBeEnabled;
        }

        /// <summary>
        /// Same rule for the device-type boxes.
        /// </summary>
        private void cb_devices_default_Click(object sender, RoutedEventArgs e)
        {
            // if we set things to default, we disable the toggle.
            bool shouldBeEnabled = !(cb_devices_default.IsChecked ?? false);

            cb_card_reader.IsEnabled = shouldBeEnabled;
            cb_printer.IsEnabled = shouldBeEnabled;
        }

        /// <summary>
        /// Sends the selected log level's text to the service, async or blocking, and logs the
        /// level that comes back.
        /// </summary>
        private void setLogLevel_Click(object sender, RoutedEventArgs e) {
            string selectedLevel = this.cb_LogLevel.SelectedItem.ToString();

            if (true == IsAsync())
            {
                m_CWS.StartSetCwsLogLevel(selectedLevel, new CWSWrapper.NotifyCWSEvent(MyNotifyCWSEvent),
                                    new CWSWrapper.SetCwsLogLevelComplete(MySetCwsLogLevelComplete));
            }
            else
            {
                CWSWrapper.SetCwsLogLevelResults sr = m_CWS.SetCwsLogLevel(selectedLevel, null);
                MySetCwsLogLevelComplete(sr);
            }
        }
    }
}
