using System;
using System.Text;

namespace ALVORIA.CrmDataProvider.PerfectCoding
{
    /// <summary>
    /// Data of one request that a debugger and the host-based recipients share.
    /// </summary>
    public interface IDebugDataExtensionBase
    {
        int LogFileCounter { get; set; }

        StringBuilder DebugMessage { get; }

        Guid LocalRequestID { get; }
    }
}
