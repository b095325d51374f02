using System.Text; using System.Collections;
using Alvotra.FirmwareManager;

namespace Alvotra.FirmwareManager.Core.Communication
{
    /// <summary>
    /// Multiple Upload Types. Splits firmware upload operation
    /// into multiple phases in multiple COMs
    /// </summary>
    public enum LibertyMultipleUploadType
    {
        /// <summary>
        /// Off is value 0, so an uninitialised field of this type leaves multiple upload disabled.
        /// </summary>
        Off,/**<MultipleUpload Disabled. Only 1 handset is uploaded*/
        OneHandset, /**<Upload MP of 1 handset only*/
        All /**<Upload MP of both handsets*/
    }
}
