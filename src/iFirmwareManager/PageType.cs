/*
 * Names twenty-five pages, each with an explicit integer from 0 to 24, so any page can be stored
 * or compared as a number.
 */
namespace iFirmwareManager
{
  public enum PageType
  {
    /// <summary>
    /// StartPage is 0, so it is the value of default(PageType) and of any unset PageType field.
    /// </summary>
    StartPage = 0,
    CheckManagerUpdate = 1,
    DownloadManager = 2,
    ChooseCurrentProduct = 3,
    ChooseAction = 4,
    ChooseFirmwareVersion = 5,
    ChooseLicense = 6,
    ChooseOutputFile = 7,
    DownloadFirmware = 8,
    CheckSerialPort = 9,
    ConnectDevice = 10,
    ShowFwVersion = 11,
    UploadFirmware = 12,
    ConnectLiberty1 = 13,
    ConnectLiberty2 = 14,
    ShowFwVersionLiberty = 15,
    UploadLiberty = 16,
    ShowLicense = 17,
    ShowLicense2 = 18,
    ReadLicense = 19,
    UploadLicense = 20,
    UploadLibertySecondSideInit = 21,
    ShowBootloaderVersionLiberty = 22,
    UploadLibertyAll = 23,
    UploadBootloaderLibertyAll = 24
  }
}
