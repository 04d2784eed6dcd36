/*
 * Each response is wrapped in its DTO, written out, read back through the DTO's static
 * Deserialize, and converted to the response type again. The printed fields show what survives
 * each round trip.
 */
using System;
using System.IO;
using Obrotro.Receiver.SelfService.ConfigMgr.Communication.Implementation.DTO;
using Obrotro.Receiver.SelfService.ConfigMgr.Communication.Interfaces;

namespace ConfigMgrExample
{
    /// <summary>
    /// Example: an install response goes to XML and back, an uninstall response to a UTF-8 stream and back.
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            InstallResponse install = new InstallResponse
                {
                    InstallResults = new[] { new InstallResult { Id = "app1", InternalId = "ScopeId/App_1", Status = InstallStatus.Success } },
                    Errors = new[] { "store2 unreachable" },
                    Time = DateTime.UtcNow
                };
            // The whole install response becomes one XML string, and Deserialize parses that same
            // string back.
            string xml = new InstallResponseDto(install).SerializeToUTFLessXml();
            Console.WriteLine(xml);
            foreach (InstallResult r in InstallResponseDto.Deserialize(xml).ToInstallResponse().InstallResults)
            {
                Console.WriteLine("read back: {0} {1} {2}", r.Id, r.InternalId, r.Status);
            }

            UninstallResponse uninstall = new UninstallResponse
                {
                    UninstallResults = new[] { new UninstallResult { Id = "app1", Status = UninstallStatus.NotFound, Message = "not installed" } },
                    Time = DateTime.UtcNow
                };
            using (MemoryStream stream = new MemoryStream())
            {
                new UninstallResponseDto(uninstall).Serialize(stream);
                // The stream must be rewound after writing; otherwise Deserialize would start
                // reading at the end, where there is no data.
                stream.Position = 0;
                foreach (UninstallResult r in UninstallResponseDto.Deserialize(stream).ToUninstallResponse().UninstallResults)
                {
                    Console.WriteLine("read back: {0} {1} {2}", r.Id, r.Status, r.Message);
                }
            }
        }
    }
}
