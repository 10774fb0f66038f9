// Stand-in for the ATOL driver (libfptr10 .NET API), which talks to a cash register and is not on
// NuGet: the names AtolFptr10Service uses. The numbers are this stand-in's own.
namespace Atol.Drivers10.Fptr;

public static class Constants
{
    // Single settings (setSingleSetting)
    public const string LIBFPTR_SETTING_MODEL = "Model";
    public const string LIBFPTR_SETTING_PORT = "Port";
    public const string LIBFPTR_SETTING_IPADDRESS = "IPAddress";
    public const string LIBFPTR_SETTING_IPPORT = "IPPort";
    public const string LIBFPTR_SETTING_COM_FILE = "ComFile";
    public const string LIBFPTR_SETTING_BAUDRATE = "BaudRate";
    public const string LIBFPTR_SETTING_AUTO_MEASUREMENT_UNIT = "AutoMeasurementUnit";
    public const int LIBFPTR_MODEL_ATOL_AUTO = 500;
    public const int LIBFPTR_PORT_COM = 0;
    public const int LIBFPTR_PORT_USB = 1;
    public const int LIBFPTR_PORT_TCPIP = 2;

    // Errors
    public const int LIBFPTR_OK = 0;
    public const int LIBFPTR_ERROR_CONNECTION_DISABLED = 1;
    public const int LIBFPTR_ERROR_NO_CONNECTION = 2;
    public const int LIBFPTR_ERROR_NOT_SUPPORTED = 12;
    public const int LIBFPTR_ERROR_INVALID_PARAM = 13;
    public const int LIBFPTR_ERROR_NO_PAPER = 44;
    public const int LIBFPTR_ERROR_COVER_OPENED = 45;
    public const int LIBFPTR_ERROR_SHIFT_EXPIRED = 68;
    public const int LIBFPTR_ERROR_DENIED_IN_OPENED_SHIFT = 156;
    public const int LIBFPTR_ERROR_DENIED_IN_CLOSED_SHIFT = 157;
    public const int LIBFPTR_ERROR_DENIED_IN_OPENED_RECEIPT = 158;
    public const int LIBFPTR_ERROR_DENIED_IN_CLOSED_RECEIPT = 159;
    public const int LIBFPTR_ERROR_NOT_ENOUGH_MONEY = 160;
    public const int LIBFPTR_ERROR_NO_DOCUMENTS = 161;

    // Query types
    public const int LIBFPTR_PARAM_DATA_TYPE = 65000;
    public const int LIBFPTR_DT_STATUS = 0;
    public const int LIBFPTR_DT_POWER_SOURCE_STATE = 1;
    public const int LIBFPTR_DT_FATAL_STATUS = 2;
    public const int LIBFPTR_DT_SOFTLOCK_STATUS = 3;
    public const int LIBFPTR_PARAM_FN_DATA_TYPE = 65001;
    public const int LIBFPTR_FNDT_TAG_VALUE = 0;
    public const int LIBFPTR_FNDT_FN_INFO = 1;
    public const int LIBFPTR_FNDT_VALIDITY = 2;
    public const int LIBFPTR_FNDT_OFD_EXCHANGE_STATUS = 3;
    public const int LIBFPTR_FNDT_ERRORS = 4;
    public const int LIBFPTR_FNDT_ISM_EXCHANGE_STATUS = 5;
    public const int LIBFPTR_FNDT_ISM_ERRORS = 6;
    public const int LIBFPTR_FNDT_MARKING_MODE_STATUS = 7;

    // DT_STATUS
    public const int LIBFPTR_PARAM_MODEL_NAME = 65010;
    public const int LIBFPTR_PARAM_SERIAL_NUMBER = 65011;
    public const int LIBFPTR_PARAM_SHIFT_STATE = 65012;
    public const int LIBFPTR_SS_CLOSED = 0;
    public const int LIBFPTR_SS_OPENED = 1;
    public const int LIBFPTR_SS_EXPIRED = 2;
    public const int LIBFPTR_PARAM_SHIFT_NUMBER = 65013;
    public const int LIBFPTR_PARAM_SHIFT_OPENED_DATE_TIME = 65014;
    public const int LIBFPTR_PARAM_DATE_TIME = 65015;
    public const int LIBFPTR_PARAM_RECEIPT_PAPER_PRESENT = 65016;
    public const int LIBFPTR_PARAM_PAPER_NEAR_END = 65017;
    public const int LIBFPTR_PARAM_COVER_OPENED = 65018;
    public const int LIBFPTR_PARAM_BLOCKED = 65019;
    public const int LIBFPTR_PARAM_FISCAL = 65020;
    public const int LIBFPTR_PARAM_FN_FISCAL = 65021;
    public const int LIBFPTR_PARAM_FN_PRESENT = 65022;
    public const int LIBFPTR_PARAM_INVALID_FN = 65023;
    public const int LIBFPTR_PARAM_PRINTER_CONNECTION_LOST = 65024;
    public const int LIBFPTR_PARAM_PRINTER_ERROR = 65025;
    public const int LIBFPTR_PARAM_CUT_ERROR = 65026;
    public const int LIBFPTR_PARAM_PRINTER_OVERHEAT = 65027;
    public const int LIBFPTR_PARAM_DOCUMENT_OPENED = 65028;

    // DT_POWER_SOURCE_STATE
    public const int LIBFPTR_PARAM_USE_BATTERY = 65030;
    public const int LIBFPTR_PARAM_BATTERY_CHARGE = 65031;
    public const int LIBFPTR_PARAM_VOLTAGE = 65032;
    public const int LIBFPTR_PARAM_BATTERY_CHARGING = 65033;
    public const int LIBFPTR_PARAM_CAN_PRINT_WHILE_ON_BATTERY = 65034;
    public const int LIBFPTR_PARAM_RTC_BATTERY_VOLTAGE = 65035;
    public const int LIBFPTR_PARAM_POWER_SUPPLY_VOLTAGE = 65036;

    // DT_FATAL_STATUS
    public const int LIBFPTR_PARAM_RTC_FAULT = 65040;
    public const int LIBFPTR_PARAM_MEMORY_FAULT = 65041;
    public const int LIBFPTR_PARAM_NEED_REBOOT = 65042;
    public const int LIBFPTR_PARAM_FN_FROM_OTHER_KKT = 65043;

    // DT_SOFTLOCK_STATUS
    public const int LIBFPTR_PARAM_SOFTLOCK_BOUND = 65045;
    public const int LIBFPTR_PARAM_SOFTLOCK_LOCKED = 65046;
    public const int LIBFPTR_PARAM_SOFTLOCK_NAME = 65047;
    public const int LIBFPTR_PARAM_SOFTLOCK_DAYS_TO_CHECK = 65048;

    // FN queries
    public const int LIBFPTR_PARAM_TAG_NUMBER = 65050;
    public const int LIBFPTR_PARAM_TAG_VALUE = 65051;
    public const int LIBFPTR_PARAM_FN_STATE = 65052;
    public const int LIBFPTR_FNS_INITIAL = 0;
    public const int LIBFPTR_FNS_CONFIGURED = 1;
    public const int LIBFPTR_FNS_FISCAL_MODE = 3;
    public const int LIBFPTR_FNS_POSTFISCAL_MODE = 7;
    public const int LIBFPTR_FNS_ACCESS_ARCHIVE = 15;
    public const int LIBFPTR_PARAM_FN_FLAGS = 65053;
    public const int LIBFPTR_FNF_REPLACEMENT_REQUIRED = 0x01;
    public const int LIBFPTR_FNF_RESOURCE_EXHAUSTED = 0x02;
    public const int LIBFPTR_FNF_MEMORY_OVERFLOW = 0x04;
    public const int LIBFPTR_FNF_OFD_TIMEOUT = 0x08;
    public const int LIBFPTR_FNF_CRITICAL_ERROR = 0x80;
    public const int LIBFPTR_PARAM_FN_SERIAL_NUMBER = 65054;
    public const int LIBFPTR_PARAM_FN_DAYS_REMAIN = 65055;
    public const int LIBFPTR_PARAM_REGISTRATIONS_REMAIN = 65056;
    public const int LIBFPTR_PARAM_FN_DOCUMENTS_RESOURCE = 65057;
    public const int LIBFPTR_PARAM_DOCUMENTS_COUNT = 65058;
    public const int LIBFPTR_PARAM_DOCUMENT_NUMBER = 65059;
    public const int LIBFPTR_PARAM_LAST_SUCCESSFUL_OFD_CONNECTION_DATE_TIME = 65060;
    public const int LIBFPTR_PARAM_NETWORK_ERROR = 65061;
    public const int LIBFPTR_PARAM_NETWORK_ERROR_TEXT = 65062;
    public const int LIBFPTR_PARAM_OFD_ERROR = 65063;
    public const int LIBFPTR_PARAM_OFD_ERROR_TEXT = 65064;
    public const int LIBFPTR_PARAM_FN_ERROR = 65065;
    public const int LIBFPTR_PARAM_FN_ERROR_TEXT = 65066;
    public const int LIBFPTR_PARAM_MARKING_BLOCKED = 65067;
    public const int LIBFPTR_PARAM_NOTICE_MEMORY_PERCENT = 65068;
    public const int LIBFPTR_PARAM_NOTICE_COUNT = 65069;

    // Reports, receipts, settings
    public const int LIBFPTR_PARAM_REPORT_TYPE = 65070;
    public const int LIBFPTR_RT_CLOSE_SHIFT = 0;
    public const int LIBFPTR_RT_LAST_DOCUMENT = 1;
    public const int LIBFPTR_PARAM_PRINT_ZERO_SUMS = 65071;
    public const int LIBFPTR_PARAM_RECEIPT_TYPE = 65072;
    public const int LIBFPTR_RT_SELL_CORRECTION = 7;
    public const int LIBFPTR_RT_BUY_CORRECTION = 9;
    public const int LIBFPTR_RT_SELL_RETURN_CORRECTION = 8;
    public const int LIBFPTR_RT_BUY_RETURN_CORRECTION = 10;
    public const int LIBFPTR_PARAM_COMMODITY_NAME = 65073;
    public const int LIBFPTR_PARAM_PRICE = 65074;
    public const int LIBFPTR_PARAM_QUANTITY = 65075;
    public const int LIBFPTR_PARAM_TAX_TYPE = 65076;
    public const int LIBFPTR_TAX_VAT22 = 1;
    public const int LIBFPTR_TAX_VAT20 = 2;
    public const int LIBFPTR_TAX_VAT10 = 3;
    public const int LIBFPTR_TAX_VAT7 = 4;
    public const int LIBFPTR_TAX_VAT5 = 5;
    public const int LIBFPTR_TAX_VAT0 = 6;
    public const int LIBFPTR_TAX_NO = 7;
    public const int LIBFPTR_TAX_VAT122 = 8;
    public const int LIBFPTR_TAX_VAT120 = 9;
    public const int LIBFPTR_TAX_VAT110 = 10;
    public const int LIBFPTR_TAX_VAT107 = 11;
    public const int LIBFPTR_TAX_VAT105 = 12;
    public const int LIBFPTR_PARAM_PAYMENT_TYPE = 65077;
    public const int LIBFPTR_PT_CASH = 0;
    public const int LIBFPTR_PT_ELECTRONICALLY = 1;
    public const int LIBFPTR_PARAM_PAYMENT_SUM = 65078;
    public const int LIBFPTR_PARAM_SETTING_ID = 65079;
    public const int LIBFPTR_PARAM_SETTING_VALUE = 65080;
}
