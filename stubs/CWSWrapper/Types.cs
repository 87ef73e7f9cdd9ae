// Replacement of the CWSWrapper library (the real one can't be had here): the types that CWSApp
// uses, as plain data. The work is done in CWS.cs; the stand-in service and devices are in Service.cs.
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace CWSWrapper
{
    public delegate void NotifyCWSEvent(CWSEvent cwsevent);
    public delegate void ApiInfoComplete(ApiInfoResults results);
    public delegate void VersionInfoComplete(VersionInfoResults results);
    public delegate void EnvironmentInfoComplete(EnvironmentInfoResults results);
    public delegate void SetCwsLogLevelComplete(SetCwsLogLevelResults results);
    public delegate void SetPrefsComplete(SetPrefsResults results);
    public delegate void SetDeviceConfigComplete(SetDeviceConfigResults results);
    public delegate void PrinterInfoComplete(PrinterInfoResults results);
    public delegate void DeviceStatusComplete(DeviceStatusResults results);
    public delegate void CardReaderInfoComplete(CardReaderInfoResults results);
    public delegate void RebootComplete(RebootResults results);
    public delegate void ResetComplete(ResetResults results);
    public delegate void SetDailyRebootTimeComplete(SetDailyRebootTimeResults results);
    public delegate void GetDailyRebootTimeComplete(GetDailyRebootTimeResults results);
    public delegate void CardReadComplete(CardReadResults results);
    public delegate void PinEntryComplete(PinEntryResults results);
    public delegate void AmountConfComplete(AmountConfResults results);
    public delegate void SigCaptureComplete(SigCaptureResults results);
    public delegate void TransComplete(TransResults results);
    public delegate void PrintReceiptComplete(PrintReceiptResults results);

    public enum LogLevel { INFO, DEBUG }

    public enum EncryptionScheme { NONE, MAG_TEK_AES }

    public enum CurrencyCode { USD, CAD, EUR, GBP }

    public static class CardEntryType
    {
        public const string MANUALLY_ENTERED = "MANUALLY_ENTERED";
        public const string MAGNETIC_STRIPE_SWIPE = "MAGNETIC_STRIPE_SWIPE";
        public const string EMV_CONTACT = "EMV_CONTACT";
        public const string MAGNETIC_STRIPE_CONTACTLESS = "MAGNETIC_STRIPE_CONTACTLESS";
    }

    /// <summary>Receipt markup: each code is made of ~XX hex escapes.</summary>
    public static class PrintControl
    {
        public const string NEWLINE = "~0A";
        public const string LEFT = "~1B~61~30";
        public const string CENTER = "~1B~61~31";
        public const string RIGHT = "~1B~61~32";
        public const string BOLD_ON = "~1B~45~31";
        public const string BOLD_OFF = "~1B~45~30";
        public const string BIG_ON = "~1D~21~11";
        public const string BIG_OFF = "~1D~21~00";
        public const string BASE64 = "~1C~42";
        public const string SIGBIN = "~1C~53";
    }

    public class CWSEvent
    {
        public string statusDetails;
        public string timeStamp;
    }

    public class Money
    {
        public CurrencyCode currencyCode;
        public string amount;

        public Money(CurrencyCode currencyCode, string amount)
        {
            this.currencyCode = currencyCode;
            this.amount = amount;
        }

        public static CurrencyCode CurrencyCodefromString(string text)
        {
            return (CurrencyCode)Enum.Parse(typeof(CurrencyCode), text);
        }
    }

    public class InetAddress
    {
        public string host;
        public int port;
        public EncryptionScheme encryptionScheme;

        public InetAddress(string host, int port, EncryptionScheme encryptionScheme)
        {
            this.host = host;
            this.port = port;
            this.encryptionScheme = encryptionScheme;
        }

        public static EncryptionScheme EncryptionSchemefromString(string text)
        {
            return (EncryptionScheme)Enum.Parse(typeof(EncryptionScheme), text);
        }
    }

    public class Time
    {
        public int hour;
        public int minute;

        public Time(int hour, int minute)
        {
            if (hour < 0 || hour > 23) throw new ArgumentOutOfRangeException("hour");
            if (minute < 0 || minute > 59) throw new ArgumentOutOfRangeException("minute");
            this.hour = hour;
            this.minute = minute;
        }
    }

    public class VersionInfo { public string name; public string version; }
    public class RuntimeInfo { public string name; public string value; }
    public class ConConInfo { public string version; }

    public class ComSdkInfo
    {
        public VersionInfo[] componentVersions;
        public RuntimeInfo[] runtimeInformation;
    }

    public class CWSInfo
    {
        public int port;
        public string cwsVersion;
        public string jvmSpecificationVersion;
        public string jvmImplementationVersion;
        public string osName;
        public string osArch;
        public string osVersion;
    }

    public class CardReaderInfo
    {
        public string name, model, manufacturer, manufactureDate, serialNumber;
        public string paymentAppName, paymentAppVersion, securityModuleVersion, sdkVersion, osVersion;
        public string elavonConfigVersion;
        public int countMsrSwipes, countBadTrack1Reads, countBadTrack2Reads, countBadTrack3Reads, countReboots;
        public bool emvCardReader;
        public string[] entryModes;
        public string[] options;
    }

    public class PrinterInfo { public string printerName; public bool online; }
    public class PrinterData { public string deviceName; public bool online; }

    public class DeviceStatusData
    {
        public string connectionStatus;
        public string batteryChargeLevelState;
        public int batteryChargeLevel;
        public string batteryChargingState;
        public string model;
    }

    public class DailyRebootTimeData { public Time rebootTime; }

    public class CardData
    {
        public string lastName, firstName, expirationDate, maskedPan, source, ksn, serviceCode;
        public string encryptedTrack1Data, encryptedTrack2Data, encryptedCombineTrack1Data;
        public string trackDataFormat, cardEncryptionFormat, tlvData;
    }

    public class PinData { public string ksn; public string pin; public string encryptionMethod; }

    public class AmountConfirmationData
    {
        public bool confirmed;
        public int totalInMinorUnits;
        public string currencyCode;
        public string transactionType;
    }

    public class signatureBitmap { public string format; public string data; }

    public class SignatureData
    {
        public string format;
        public string data;
        public signatureBitmap signatureBitmap;
    }

    public class GratuityAmount { public string value; public string currencyCode; }

    public class Outcome
    {
        public string result, tsi, issuerScriptResults, error;
        public bool reversal;
    }

    public class TransactionData
    {
        public int id;
        public bool completed;
        public bool needAuthorization;
        public CardData cardData;
        public Outcome outcome;
        public SignatureData signatureData;
        public GratuityAmount gratuityAmount;
    }

    public class QuickSelection
    {
        public Dictionary<string, string> selection1, selection2, selection3;
    }

    public class CardReadArgs { public string[] retrievalModes; }

    public class CardReaderSearchArgs
    {
        public int timeout;
        public bool connect;
        public bool updateIfNecessary;
    }

    public class DeviceConnectionCriteria
    {
        public string[] providerTypes, connectionTypes, deviceTypes;
        public InetAddress inetAddress;
    }

    public class DeviceConfigArgs { public DeviceConnectionCriteria connectionCriteria; }

    public class TransArgs
    {
        public Money baseTransactionAmount;
        public string type;
        public bool cashback;
        public int cashbackLimit;
        public bool dcc;
        public string[] allowedPaymentTypes, retrievalModes, signatureRuleTypes;
        public bool gratuityFlowEnabled;
        public QuickSelection gratuityQuickSelections;
        public bool gratuityCustomAmountEntryAllowed;
    }

    public class EmvResponseData
    {
        public string transactionId, result, issuerResponse, arc, atc, csn, issuerAuthData, issuerScript, responseCode;
    }

    /// <summary>What every call returns; RawJSON is the data of the result, without these members.</summary>
    public abstract class AResults
    {
        [JsonIgnore] public CWSEvent[] CWSEvents;
        [JsonIgnore] public string StatusDetails;
        [JsonIgnore] public bool Completed;
        [JsonIgnore] public string Error;
        [JsonIgnore] public string RawJSON;
    }

    public class ApiInfoResults : AResults
    {
        public CWSInfo CWSInfo;
        public VersionInfo[] csdkInfo;
        public CardReaderInfo CardReaderInfo;
        public string preferredReader, preferredPrinter;
    }

    public class VersionInfoResults : AResults
    {
        public string wrapperVersion;
        public CWSInfo CWSInfo;
        public VersionInfo[] csdkInfo;
        public ConConInfo ConConInfo;
    }

    public class EnvironmentInfoResults : AResults
    {
        public VersionInfo CWSInfo;
        public ComSdkInfo ComSdkInfo;
    }

    public class SetCwsLogLevelResults : AResults { public string GetLogLevel; }
    public class PrinterSearchResults : AResults { public PrinterData[] printerData; }
    public class ReaderSearchResults : AResults { public string[] readers; }
    public class SetPrefsResults : AResults { public bool printerUpdated, readerUpdated; }
    public class SetDeviceConfigResults : AResults { }
    public class PrinterInfoResults : AResults { public PrinterInfo PrinterInfo; }
    public class DeviceStatusResults : AResults { public DeviceStatusData DeviceStatusData; }
    public class CardReaderInfoResults : AResults { public CardReaderInfo CardReaderInfo; }
    public class RebootResults : AResults { }
    public class ResetResults : AResults { }
    public class SetDailyRebootTimeResults : AResults { }
    public class GetDailyRebootTimeResults : AResults { public DailyRebootTimeData dailyRebootTimeData = new DailyRebootTimeData(); }
    public class CardReadResults : AResults { public CardData CardData; }
    public class PinEntryResults : AResults { public PinData PinData; }
    public class AmountConfResults : AResults { public AmountConfirmationData AmountConfirmationData; }
    public class SigCaptureResults : AResults { public SignatureData SignatureData; }
    public class TransResults : AResults { public TransactionData TransactionData; }
    public class PrintReceiptResults : AResults { }
    public class UpdateKeysResults : AResults { public string ResponseData; }
}
