using System.Collections.Generic;

namespace Obrotro.Receiver.SelfService.ConfigMgr.Communication.Interfaces
{
    /// <summary>
    /// Interface for the communication between the A&amp;d and the ConfigMgr COM server.
    /// </summary>
    public interface IConfigMgrCommunication
    {
        /// <summary>
        /// True if the COM server for the user console is available for use.
        /// </summary>
        bool IsConfigMgrClientInstalled();

        /// <summary>
        /// Check if the C:communication files can be placed in a certain location.
        /// Note: in a 64bit system the 32bit user console will also require storage in the 32 bit user area of the registry
        /// to facilitate verification of storage between itself and the 64 bit version of the A&amp;d for performing elevated
        /// pass through actions. In this instance both locatuions must be available.
        /// </summary>
        /// <returns>True if the client COM server can be searched for.</returns>
        bool IsUserCommunicationStorageAvailable();

        /// <summary>
        /// Read the serialised enumeration response.
        /// </summary>
        EnumerationResponse ReadEnumerationResponse();

        /// <summary>
        /// Write the EnumerationResponse to the communications token created by the client.
        /// </summary>
        void WriteEnumerationResponse(EnumerationResponse enumerationResponse);

        /// <summary>
        /// Write the list of applications to install to the communications token created by the client.
        /// </summary>
        void WriteApplicationsToInstall(IEnumerable<string> toInstall);

        /// <summary>
        /// Called by the client COM server to read the applications to be installed
        /// </summary>
        /// <returns>The list of apps to install</returns>
        IEnumerable<string> ReadApplicationsToInstall();

        /// <summary>
        /// Write the results of the install operation to file for reading back by the A&amp;d
        /// </summary>
        /// <param name="installResponse">The results of installing the applications</param>
        void WriteInstallResponse(InstallResponse installResponse);

        /// <summary>
        /// Called by the communication class in the 32 bit handler to read the install results file.
        /// </summary>
        InstallResponse ReadInstallResponse();

       /// <summary>
       /// Write the list of applications to un-install to the communications token created by the client.
       /// </summary>
        void WriteApplicationsToUninstall(IEnumerable<string> toUninstall);

        /// <summary>
        /// Called by the client COM server to read the applications to be uninstalled
        /// </summary>
        /// <returns>The list of apps to uninstall</returns>
        IEnumerable<string> ReadApplicationsToUninstall();

        /// <summary>
        /// Write the results of the uninstall operation to file for reading back by the A&amp;d
        /// </summary>
        void WriteUninstallResponse(UninstallResponse uninstallResponse);

        /// <summary>
        /// Called by the communication class in the 32 bit handler to read the uninstall results file.
        /// </summary>
        UninstallResponse ReadUninstallResponse();
    }
}
