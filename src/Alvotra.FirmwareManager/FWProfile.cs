namespace Alvotra.FirmwareManager
{
    /// <summary>
    /// Values follow declaration order from UNDEFINED at 0; inserting or reordering members
    /// renumbers every later device.
    /// </summary>
    public enum DeviceType { UNDEFINED, CCR_CU, FREEDOM, CCR_HS, CCR_HS3, FREEDOM3, CCR_HS3T, IHUD, FREEDOM_HUD, FORCE, CCR_CU15, BLE_BLUENRG, BLE_UBLOX  };

    public enum ProductType
    {
        Unknown,
        CCR,
        FD,
        FD3,
        Force
    }

    public enum FirmwareMode
    {
        Unknown,
        Test,
        World
    }

    public enum CommunicationMethod
    {
        Unknown,
        Basic
    }

    public enum DelayType
    {
        ms, ticks, us
    }

    public enum MsgType
    {
        Unknown,
        Debug,
        Info,
        Warning,
        Error,
        Fatal
    }

    /// <summary>
    /// Status codes are explicit: failures count down from 255 and success is 200, all clear of the
    /// command range 100 to 110.
    /// </summary>
    public enum BProtocolState
    {
        BPROT_MSG_SUCCESS = 200,    /**< Prikaz uspesne proveden */
        BPROT_MSG_ERROR = 255,      /**< Chyba pri provadeni prikazu */
        BPROT_MSG_CRCERROR = 254,   /**< Chybne CRC */
        BPROT_MSG_FWCRCERROR = 253,  /**< Chybne CRC firmwaru rozbalovaneho v podsystemu */
        BPROT_MSG_HDRCRCERROR = 252  /**< Chybna hlavicka extra dat, preprava textu atd. */
    }

    /// <summary>
    /// Command codes are explicit and run from 100 to 110 without gaps, so a new command needs an
    /// unused number.
    /// </summary>
    public enum BProtocolCommandType
    {
        BPROT_MSG_STATUSINFO = 100,   /**< Prikaz dotazu na status FW v modulu */
        BPROT_MSG_WRITE_FINISH = 101, /**< Prikaz pro ukonceni zapisu firmwaru do FLASH modulu */
        BPROT_MSG_WRITE_PAGE = 102,   /**< Prikaz pro zapis stranky firmwaru do FLASH modulu */
        BPROT_MSG_READ_PAGE = 103,    /**< Prikaz pro cteni stranky firmwaru z FLASH modulu */
        BPROT_MSG_ERASE_FLASH = 104,  /**< Prikaz pro smazani FLASH pameti modulu */
        BPROT_MSG_RUNFW = 105,        /**< Prikaz pro spusteni FW v modulu */
        BPROT_MSG_LICENSE_FINISH = 106, /**< Prikaz pro ukonceni zapisu sriovych cisel */
        BPROT_MSG_WRITE_LICENSE = 107, /**< Prikaz pro zapis sriovych cisel do FLASH modulu */
        BPROT_MSG_READ_LICENSE = 108,  /**< Prikaz pro cteni sriovych cisel z FLASH modulu */
        BPROT_MSG_WRITE_START = 109, /**< Zahajeni zapisu FW z PC --> do modulu */
        BPROT_MSG_WRITE_PAGE_ENC = 110, /**< Prikaz pro zapis stranky firmwaru do FLASH modulu */
    }

    public enum LicenseType { UNDEFINED, FREEDOM_V1, OEM_DEEP6 }

    /// <summary>
    /// A default rsa_key holds null in both arrays until they are assigned.
    /// </summary>
    public struct rsa_key
    {
        public byte[] modulus;
        public byte[] pub;
    };

    public enum firmware_format { FW_FMT_IMAGE, FW_FMT_NRF };
    
    /// <summary>
    /// Numbers are explicit, so member order does not change the value of any subsystem.
    /// </summary>
    public enum firmware_subsystem
    {
        SUBSYSTEM_MAIN_FW = 0,
        SUBSYSTEM_BOOTLOADER = 1,
        SUBSYSTEM_BOOTUPDATER = 2,
        SUBSYSTEM_FONTS = 3,
        SUBSYSTEM_TEXTS = 4,
        SUBSYSTEM_PROTSTACK = 5,
    };

    public enum firmware_variant { FWV_RELEASE, FWV_CANDIDATE, FWV_BETA, FWV_ALFA };
    public enum firmware_compression { FW_COMPRESSION_NONE, FW_COMPRESSION_LZS };

}
