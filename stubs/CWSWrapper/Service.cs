// Plain stand-in of the CWS service and its devices (the real ones can't be had here): one card reader,
// one receipt printer and one test card. It answers each call from the request and its own small
// state; nothing is contacted. The printer appends each receipt, as plain text lines, to receipts.txt
// in the folder of the log file that CWS.Start was given.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace CWSWrapper
{
    internal class Service
    {
        private class Device
        {
            public string Name, DeviceType, ProviderType, ConnectionType;

            public Device(string name, string deviceType, string providerType, string connectionType)
            {
                Name = name;
                DeviceType = deviceType;
                ProviderType = providerType;
                ConnectionType = connectionType;
            }
        }

        private const string CwsVersion = "1.0.0", ReaderModel = "SR-100";
        private const int ReceiptWidth = 32;
        private static readonly string[] ProviderTypes = { "RBA", "RUA", "STAR" };
        private static readonly string[] ConnectionTypes = { "USB", "BLUETOOTH", "INET" };
        private static readonly string[] DeviceTypes = { "CARD_READER", "PRINTER" };
        private static readonly Device Reader = new Device("Stand-in Card Reader", "CARD_READER", "RBA", "USB");
        private static readonly Device Printer = new Device("Stand-in Receipt Printer", "PRINTER", "STAR", "USB");
        private static readonly string[] EntryModes = { CardEntryType.MAGNETIC_STRIPE_SWIPE, CardEntryType.EMV_CONTACT, CardEntryType.MANUALLY_ENTERED };
        private static readonly VersionInfo[] Components =
        {
            new VersionInfo { name = "csdk", version = "1.0.0" },
            new VersionInfo { name = "cardReaderApp", version = "1.0.0" }
        };

        // The test card, and the PIN that its holder enters.
        private const string Pan = "4111111111111111", FirstName = "JOHN", LastName = "DOE", Expiry = "3012", ServiceCode = "101";
        private const string TestPin = "1234";

        // A 16x6 PNG: the stand-in pad's signature.
        private const string SignaturePng = "iVBORw0KGgoAAAANSUhEUgAAABAAAAAGAQAAAADiByNKAAAAGUlEQVR42mNgYGBIkGCYoMLQ4cTA3gjkAQAWVwJ/GZ4KSAAAAABJRU5ErkJggg==";
        private static readonly Dictionary<string, string> DefaultGratuity = new Dictionary<string, string> { { "type", "PERCENTAGE" }, { "value", "15" } };

        private readonly string m_ReceiptFile;
        private int m_Port = 9000;
        private string m_PreferredPrinter, m_PreferredReader, m_ConnectedReader;
        private DeviceConnectionCriteria m_Criteria;
        private int m_Swipes, m_Reboots, m_PinEntries, m_LastTransactionId;
        private Time m_RebootTime;
        private readonly Dictionary<int, TransactionData> m_Pending = new Dictionary<int, TransactionData>();

        internal Service(string folder)
        {
            m_ReceiptFile = Path.Combine(folder, "receipts.txt");
        }

        internal ApiInfoResults ApiInfo()
        {
            return new ApiInfoResults
            {
                CWSInfo = Info(),
                csdkInfo = Components,
                CardReaderInfo = null == m_ConnectedReader ? null : ReaderInfo(m_ConnectedReader),
                preferredReader = m_PreferredReader,
                preferredPrinter = m_PreferredPrinter
            };
        }

        internal VersionInfoResults VersionInfo(string wrapperVersion)
        {
            return new VersionInfoResults
            {
                wrapperVersion = wrapperVersion,
                CWSInfo = Info(),
                csdkInfo = Components,
                ConConInfo = new ConConInfo { version = CwsVersion }
            };
        }

        internal EnvironmentInfoResults EnvironmentInfo()
        {
            return new EnvironmentInfoResults
            {
                CWSInfo = new VersionInfo { name = "CWS", version = CwsVersion },
                ComSdkInfo = new ComSdkInfo
                {
                    componentVersions = Components,
                    runtimeInformation = new[]
                    {
                        new RuntimeInfo { name = "os", value = RuntimeInformation.OSDescription },
                        new RuntimeInfo { name = "architecture", value = RuntimeInformation.OSArchitecture.ToString() },
                        new RuntimeInfo { name = "runtime", value = RuntimeInformation.FrameworkDescription },
                        new RuntimeInfo { name = "processors", value = Environment.ProcessorCount.ToString() }
                    }
                }
            };
        }

        internal SetCwsLogLevelResults SetCwsLogLevel(string level)
        {
            if (!Enum.GetNames(typeof(LogLevel)).Contains(level))
            {
                throw new ArgumentException("unknown log level: " + level);
            }
            return new SetCwsLogLevelResults { GetLogLevel = level };
        }

        internal PrinterSearchResults PrinterSearch()
        {
            return new PrinterSearchResults
            {
                printerData = Found("PRINTER").Select(d => new PrinterData { deviceName = d.Name, online = true }).ToArray()
            };
        }

        internal ReaderSearchResults ReaderSearch(CardReaderSearchArgs args)
        {
            if (0 > args.timeout)
            {
                throw new ArgumentException("negative timeout: " + args.timeout);
            }
            string[] readers = Found("CARD_READER").Select(d => d.Name).ToArray();
            if (args.connect && 0 < readers.Length)
            {
                m_ConnectedReader = readers[0];
            }
            return new ReaderSearchResults { readers = readers };
        }

        internal SetPrefsResults SetPrefs(string printer, string reader, int port)
        {
            SetPrefsResults results = new SetPrefsResults
            {
                printerUpdated = Found("PRINTER").Exists(d => d.Name == printer),
                readerUpdated = Found("CARD_READER").Exists(d => d.Name == reader)
            };
            if (results.printerUpdated)
            {
                m_PreferredPrinter = printer;
            }
            if (results.readerUpdated)
            {
                m_PreferredReader = reader;
            }
            if (0 < port)
            {
                m_Port = port;
            }
            return results;
        }

        /// <summary>Keeps the criteria of later searches; a null list means all.</summary>
        internal SetDeviceConfigResults SetDeviceConfig(DeviceConfigArgs args)
        {
            DeviceConnectionCriteria criteria = args.connectionCriteria;
            CheckTypes(criteria.providerTypes, ProviderTypes, "provider");
            CheckTypes(criteria.connectionTypes, ConnectionTypes, "connection");
            CheckTypes(criteria.deviceTypes, DeviceTypes, "device");
            m_Criteria = criteria;
            return new SetDeviceConfigResults();
        }

        internal PrinterInfoResults PrinterInfo()
        {
            string name = CurrentPrinter();
            return new PrinterInfoResults
            {
                PrinterInfo = null == name ? null : new PrinterInfo { printerName = name, online = true }
            };
        }

        internal DeviceStatusResults DeviceStatus()
        {
            return new DeviceStatusResults
            {
                DeviceStatusData = new DeviceStatusData
                {
                    connectionStatus = null == m_ConnectedReader ? "DISCONNECTED" : "CONNECTED",
                    model = ReaderModel
                }
            };
        }

        internal CardReaderInfoResults CardReaderInfo()
        {
            return new CardReaderInfoResults { CardReaderInfo = ReaderInfo(m_ConnectedReader ?? Reader.Name) };
        }

        internal RebootResults Reboot(Call call)
        {
            call.Wait("REBOOTING");
            m_Reboots++;
            return new RebootResults();
        }

        /// <summary>Resets the reader, which ends any pending transaction.</summary>
        internal ResetResults Reset(Call call)
        {
            call.Step("RESETTING");
            m_Pending.Clear();
            return new ResetResults();
        }

        internal SetDailyRebootTimeResults SetDailyRebootTime(Time time)
        {
            m_RebootTime = time;
            return new SetDailyRebootTimeResults();
        }

        internal GetDailyRebootTimeResults GetDailyRebootTime()
        {
            return new GetDailyRebootTimeResults { dailyRebootTimeData = new DailyRebootTimeData { rebootTime = m_RebootTime } };
        }

        internal CardReadResults CardRead(Call call, CardReadArgs args)
        {
            return new CardReadResults { CardData = ReadCard(call, args.retrievalModes) };
        }

        internal PinEntryResults PinEntry(Call call, string maskedPan)
        {
            if (string.IsNullOrEmpty(maskedPan))
            {
                throw new ArgumentException("no masked PAN");
            }
            call.Wait("ENTER_PIN");
            m_PinEntries++;
            return new PinEntryResults
            {
                PinData = new PinData { ksn = "FFFF9876543210" + m_PinEntries.ToString("X6"), pin = PinBlock(maskedPan), encryptionMethod = "NONE" }
            };
        }

        internal AmountConfResults AmountConf(Call call, string amount, string currency, string type, bool reset)
        {
            int minorUnits = MinorUnits(amount);
            if (reset)
            {
                Reset(call);
            }
            call.Wait("CONFIRM_AMOUNT");
            return new AmountConfResults
            {
                AmountConfirmationData = new AmountConfirmationData
                {
                    confirmed = true,
                    totalInMinorUnits = minorUnits,
                    currencyCode = currency,
                    transactionType = type
                }
            };
        }

        internal SigCaptureResults SigCapture(Call call)
        {
            call.Wait("SIGN_ON_PAD");
            return new SigCaptureResults { SignatureData = Signature() };
        }

        /// <summary>Reads the card and leaves the transaction pending, for a continue or a cancel.</summary>
        internal TransResults Transaction(Call call, TransArgs args)
        {
            int amount = MinorUnits(args.baseTransactionAmount.amount);
            string currency = args.baseTransactionAmount.currencyCode.ToString();
            int id = ++m_LastTransactionId;
            CardData card = ReadCard(call, args.retrievalModes);
            bool emv = CardEntryType.EMV_CONTACT == card.source;
            if (emv)
            {
                // Amount authorised (9F02) and transaction type (9C: 20 a refund, else 00).
                card.tlvData = "9F0206" + amount.ToString("D12") + "9C01" + ("REFUND" == args.type ? "20" : "00");
            }
            TransactionData data = new TransactionData { id = id, needAuthorization = true, cardData = card };
            if (args.gratuityFlowEnabled)
            {
                // The customer takes the first quick selection.
                Dictionary<string, string> selection = null == args.gratuityQuickSelections ? DefaultGratuity : args.gratuityQuickSelections.selection1;
                call.Wait("SELECT_GRATUITY");
                long value = long.Parse(selection["value"], CultureInfo.InvariantCulture);
                long tip = "PERCENTAGE" == selection["type"] ? (amount * value + 50) / 100 : value;
                data.gratuityAmount = new GratuityAmount { value = tip.ToString(CultureInfo.InvariantCulture), currencyCode = currency };
            }
            string[] rules = args.signatureRuleTypes ?? new string[0];
            if (!emv && (rules.Contains("NON_EMV_SIGNATURE_REQUIRED") || rules.Contains("NON_EMV_CREDIT_SIGNATURE_REQUIRED")))
            {
                call.Wait("SIGN_ON_PAD");
                data.signatureData = Signature();
            }
            m_Pending[id] = data;
            return new TransResults { TransactionData = data };
        }

        /// <summary>Ends a pending transaction of the given kind: approved on issuer response 00.</summary>
        internal TransResults ContinueTransaction(int id, EmvResponseData response, bool emv)
        {
            if (emv != (CardEntryType.EMV_CONTACT == Pending(id).cardData.source))
            {
                throw new ArgumentException("transaction " + id + " is not " + (emv ? "EMV" : "magnetic stripe"));
            }
            return EndTransaction(id, true, "00" == response.issuerResponse ? "APPROVED" : "DECLINED");
        }

        internal TransResults CancelTransaction(int id)
        {
            return EndTransaction(id, false, "CANCELLED");
        }

        /// <summary>Prints after one step, which Cancel Print ends as cancelled and Continue Print cuts short.</summary>
        internal PrintReceiptResults PrintReceipt(Call call, string text, string printer)
        {
            string name = printer ?? CurrentPrinter();
            if (!Found("PRINTER").Exists(d => d.Name == name))
            {
                throw new ArgumentException("no printer " + name);
            }
            List<string> lines = Render(text);
            call.Printing = true;
            call.Wait("PRINTING");
            File.AppendAllLines(m_ReceiptFile, lines);
            return new PrintReceiptResults();
        }

        /// <summary>The preferred printer, else the first that a search lists; null when none.</summary>
        private string CurrentPrinter()
        {
            return m_PreferredPrinter ?? Found("PRINTER").Select(d => d.Name).FirstOrDefault();
        }

        private TransactionData Pending(int id)
        {
            TransactionData pending;
            if (!m_Pending.TryGetValue(id, out pending))
            {
                throw new ArgumentException("no pending transaction " + id);
            }
            return pending;
        }

        /// <summary>The pending transaction's data, ended with that outcome.</summary>
        private TransResults EndTransaction(int id, bool completed, string result)
        {
            TransactionData pending = Pending(id);
            m_Pending.Remove(id);
            return new TransResults
            {
                TransactionData = new TransactionData
                {
                    id = id,
                    completed = completed,
                    cardData = pending.cardData,
                    signatureData = pending.signatureData,
                    gratuityAmount = pending.gratuityAmount,
                    outcome = new Outcome { result = result }
                }
            };
        }

        private CWSInfo Info()
        {
            return new CWSInfo
            {
                port = m_Port,
                cwsVersion = CwsVersion,
                jvmSpecificationVersion = Environment.Version.ToString(),
                jvmImplementationVersion = RuntimeInformation.FrameworkDescription,
                osName = RuntimeInformation.OSDescription,
                osArch = RuntimeInformation.OSArchitecture.ToString(),
                osVersion = Environment.OSVersion.Version.ToString()
            };
        }

        private CardReaderInfo ReaderInfo(string name)
        {
            return new CardReaderInfo
            {
                name = name,
                model = ReaderModel,
                manufacturer = "Stand-in",
                manufactureDate = "2024-01-01",
                serialNumber = "SR100-0001",
                paymentAppName = "stand-in payment app",
                paymentAppVersion = "1.0.0",
                securityModuleVersion = "1.0.0",
                sdkVersion = "1.0.0",
                osVersion = "1.0.0",
                elavonConfigVersion = "1.0.0",
                countMsrSwipes = m_Swipes,
                countReboots = m_Reboots,
                emvCardReader = true,
                entryModes = (string[])EntryModes.Clone(),
                options = new[] { "PIN_ENTRY", "SIGNATURE_CAPTURE" }
            };
        }

        /// <summary>The devices of that type that fit the criteria last set; an address set there adds a reader.</summary>
        private List<Device> Found(string deviceType)
        {
            List<Device> devices = new List<Device> { Reader, Printer };
            DeviceConnectionCriteria criteria = m_Criteria ?? new DeviceConnectionCriteria();
            if (null != criteria.inetAddress)
            {
                devices.Add(new Device(criteria.inetAddress.host + ":" + criteria.inetAddress.port, "CARD_READER", "RBA", "INET"));
            }
            return devices.FindAll(d => d.DeviceType == deviceType
                                        && (null == criteria.deviceTypes || criteria.deviceTypes.Contains(d.DeviceType))
                                        && (null == criteria.providerTypes || criteria.providerTypes.Contains(d.ProviderType))
                                        && (null == criteria.connectionTypes || criteria.connectionTypes.Contains(d.ConnectionType)));
        }

        private static void CheckTypes(string[] types, string[] known, string what)
        {
            if (null == types)
            {
                return;
            }
            if (0 == types.Length)
            {
                throw new ArgumentException("no " + what + " type given");
            }
            foreach (string type in types)
            {
                if (!known.Contains(type))
                {
                    throw new ArgumentException("unknown " + what + " type: " + type);
                }
            }
        }

        /// <summary>The test card, through the first of the modes asked for that the reader takes.</summary>
        private CardData ReadCard(Call call, string[] modes)
        {
            string mode = null == modes ? EntryModes[0] : modes.FirstOrDefault(m => EntryModes.Contains(m));
            if (null == mode)
            {
                throw new ArgumentException("the reader takes none of the entry modes asked for");
            }
            call.Wait(CardEntryType.MANUALLY_ENTERED == mode ? "ENTER_CARD_NUMBER" : "PRESENT_CARD");
            CardData card = new CardData
            {
                firstName = FirstName,
                lastName = LastName,
                expirationDate = Expiry,
                maskedPan = Pan.Substring(0, 6) + new string('*', Pan.Length - 10) + Pan.Substring(Pan.Length - 4),
                source = mode
            };
            if (CardEntryType.MAGNETIC_STRIPE_SWIPE == mode)
            {
                m_Swipes++;
                card.encryptedTrack1Data = "%B" + Pan + "^" + LastName + "/" + FirstName + "^" + Expiry + ServiceCode + "?";
                card.encryptedTrack2Data = ";" + Pan + "=" + Expiry + ServiceCode + "?";
                card.trackDataFormat = "ISO";
                card.cardEncryptionFormat = "NONE";
                card.serviceCode = ServiceCode;
            }
            return card;
        }

        private static int MinorUnits(string amount)
        {
            int minorUnits;
            if (!int.TryParse(amount, NumberStyles.None, CultureInfo.InvariantCulture, out minorUnits))
            {
                throw new ArgumentException("amount is not in whole minor units: " + amount);
            }
            return minorUnits;
        }

        /// <summary>An ISO 9564 format 0 PIN block of the test PIN, in the clear; masked digits count as 0.</summary>
        private static string PinBlock(string maskedPan)
        {
            string digits = new string(maskedPan.Select(ch => char.IsDigit(ch) ? ch : '0').ToArray()).PadLeft(13, '0');
            string panField = "0000" + digits.Substring(digits.Length - 13, 12);
            string pinField = ("0" + TestPin.Length + TestPin).PadRight(16, 'F');
            return string.Concat(pinField.Zip(panField, (p, a) => (Convert.ToInt32(p.ToString(), 16) ^ Convert.ToInt32(a.ToString(), 16)).ToString("X")));
        }

        private static SignatureData Signature()
        {
            return new SignatureData { signatureBitmap = new signatureBitmap { format = "PNG", data = SignaturePng } };
        }

        /// <summary>
        /// The receipt markup as plain text lines: alignment pads each line, bold and big have no
        /// place in plain text, and an image or signature block prints as one line saying what it holds.
        /// </summary>
        private static List<string> Render(string markup)
        {
            string[] codes = { PrintControl.NEWLINE, PrintControl.LEFT, PrintControl.CENTER, PrintControl.RIGHT, PrintControl.BOLD_ON,
                               PrintControl.BOLD_OFF, PrintControl.BIG_ON, PrintControl.BIG_OFF, PrintControl.BASE64, PrintControl.SIGBIN };
            List<string> lines = new List<string>();
            StringBuilder line = new StringBuilder();
            string align = PrintControl.LEFT;
            int i = 0;
            while (i < markup.Length)
            {
                string code = codes.FirstOrDefault(k => 0 == string.CompareOrdinal(markup, i, k, 0, k.Length));
                int hex;
                if (PrintControl.NEWLINE == code)
                {
                    lines.Add(Align(line.ToString(), align));
                    line.Clear();
                }
                else if (PrintControl.BASE64 == code || PrintControl.SIGBIN == code)
                {
                    int end = markup.IndexOf(code, i + code.Length, StringComparison.Ordinal);
                    if (0 > end)
                    {
                        throw new ArgumentException("a block is not closed");
                    }
                    int bytes = Convert.FromBase64String(markup.Substring(i + code.Length, end - i - code.Length)).Length;
                    line.AppendFormat("[{0}, {1} bytes]", PrintControl.BASE64 == code ? "image" : "signature", bytes);
                    i = end;
                }
                else if (PrintControl.LEFT == code || PrintControl.CENTER == code || PrintControl.RIGHT == code)
                {
                    align = code;
                }
                else if (null == code && '~' == markup[i] && i + 3 <= markup.Length
                         && int.TryParse(markup.Substring(i + 1, 2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out hex))
                {
                    line.Append((char)hex);
                    code = markup.Substring(i, 3);
                }
                else if (null == code)
                {
                    line.Append(markup[i]);
                }
                i += null == code ? 1 : code.Length;
            }
            if (0 < line.Length)
            {
                lines.Add(Align(line.ToString(), align));
            }
            return lines;
        }

        private static string Align(string text, string align)
        {
            int pad = Math.Max(0, ReceiptWidth - text.Length);
            return new string(' ', PrintControl.CENTER == align ? pad / 2 : PrintControl.RIGHT == align ? pad : 0) + text;
        }
    }
}
