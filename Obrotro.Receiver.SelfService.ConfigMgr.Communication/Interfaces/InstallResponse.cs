using System;
using System.Collections.Generic;

namespace Obrotro.Receiver.SelfService.ConfigMgr.Communication.Interfaces
{
    /// <summary>
    /// Results of installing the applications, written back to the A&amp;d
    /// </summary>
    public class InstallResponse
    {
        public IEnumerable<InstallResult> InstallResults { get; set; }

        public IEnumerable<string> Errors { get; set; }

        public DateTime Time { get; set; }
    }
}
