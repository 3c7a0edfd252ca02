// Stand-in for the display vendor's SDK (a device SDK not served by any package registry): the enumerations
// DisplayManagerCore uses. The vendor's own numbering is not known; standard MCCS codes are used where one exists,
// the manufacturer range (0xE0 and up) for the rest, and sub-function names carry their value in hex.
namespace HP.ExternalDisplayControl.Enumerations
{
    public enum VCPMasterFunction
    {
        VCP_FEATURE_NOT_FOUND = -1,
        VCP_FEATURE_FACTORY_RESET = 0x04,
        VCP_FEATURE_LUMINANCE = 0x10,
        VCP_FEATURE_CONTRAST = 0x12,
        VCP_FEATURE_COLOR_PRESET = 0x14,
        VCP_FEATURE_CUSTOM_RED_GAIN = 0x16,
        VCP_FEATURE_CUSTOM_GREEN_GAIN = 0x18,
        VCP_FEATURE_CUSTOM_BLUE_GAIN = 0x1A,
        VCP_FEATURE_INPUT_SELECT = 0x60,
        VCP_FEATURE_SHARPNESS = 0x87,
        VCP_FEATURE_POWER_MODE = 0xD6,
        VCP_FEATURE_AUTO_BRIGHTNESS = 0xE0,
        VCP_FEATURE_DYNAMIC_CONTRAST = 0xE1,
        VCP_FEATURE_BLACK_STRETCH = 0xE2,
        VCP_FEATURE_HOT_PLUG_DETECTION = 0xE3,
        VCP_FEATURE_AUTO_SWITCH_INPUT = 0xE4,
        VCP_FEATURE_AUTO_SLEEP = 0xE5,
        VCP_FEATURE_RESPONSE_TIME = 0xE6,
        VCP_FEATURE_USBC_CONFIGURATION = 0xE7,
        VCP_FEATURE_AI_NOISE_CANCELLATION = 0xE8,
    }

    public enum VCPSubFunction
    {
        SUB_FUNCTION_NOT_FOUND = -1,
        SUB_FUNCTION_00_OFF = 0x00,
        SUB_FUNCTION_01_ON = 0x01,
        SUB_FUNCTION_02_OFF = 0x02,
        SUB_FUNCTION_04_OFF = 0x04,
        SUB_FUNCTION_08_ON = 0x08,
        SUB_FUNCTION_00_NORMAL = 0x00,
        SUB_FUNCTION_01_FAST = 0x01,
        SUB_FUNCTION_02_FASTEST = 0x02,
        SUB_FUNCTION_03_FORCED_NORMAL = 0x03,
        SUB_FUNCTION_04_FORCED_FAST = 0x04,
        SUB_FUNCTION_05_FORCED_FASTEST = 0x05,
        SUB_FUNCTION_06_EXTREME = 0x06,
        SUB_FUNCTION_01_USB3 = 0x01,
        SUB_FUNCTION_02_USB2 = 0x02,
        SUB_FUNCTION_0F_DISPLAYPORT_1 = 0x0F,
        SUB_FUNCTION_11_HDMI_1 = 0x11,
        SUB_FUNCTION_12_HDMI_2 = 0x12,
        SUB_FUNCTION_1B_USB_C = 0x1B,
        SUB_FUNCTION_0B_USER_1 = 0x0B,
        SUB_FUNCTION_17_DEFAULT = 0x17,
        SUB_FUNCTION_18_SRGB = 0x18,
        SUB_FUNCTION_22_P3_VK240pHDR = 0x22,
        SUB_FUNCTION_27_DCI_P3 = 0x27,
        SUB_FUNCTION_DC_ERR_VALUE = 0xFF,
    }

    public enum VCPErrorCode
    {
        ERROR_NONE,
        ERROR_VCP_READ_FAIL,
        ERROR_VCP_READ_TOO_SLOW,
        ERROR_VCP_WRITE_FAIL,
    }

    public enum ErrorCode
    {
        ERR_CODE_NO_ERROR,
        ERR_CODE_NOT_SUPPORTED,
    }

    public enum FOVType
    {
        Wide,
        Narrow,
        Medium,
    }

    public enum DeviceType
    {
        Display,
        Camera,
    }

    public enum ConnectionStatus
    {
        Connected,
        Disconnected,
    }
}
