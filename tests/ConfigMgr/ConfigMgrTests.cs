/*
 * Sends an install response and an uninstall response through their DTO classes and back: one via
 * an XML string, the other via a UTF-8 stream. Each test then checks that the time, the errors and
 * every result's four fields return unchanged.
 */
using System;
using System.IO;
using System.Linq;
using Obrotro.Receiver.SelfService.ConfigMgr.Communication.Implementation.DTO;
using Obrotro.Receiver.SelfService.ConfigMgr.Communication.Interfaces;
using Xunit;

namespace Tests.ConfigMgr
{
    public class ConfigMgrTests
    {
        /// <summary>
        /// The time is marked UTC. If it were shifted to local time during serialization, the round
        /// trip would show a different value.
        /// </summary>
        private static readonly DateTime Time = new DateTime(2024, 5, 6, 7, 8, 9, DateTimeKind.Utc);

        [Fact]
        public void InstallResponseComesBackEqualFromXml()
        {
            // The second result's message holds quotes and a comma, and the error holds angle
            // brackets. These are characters XML must escape and still return unchanged.
            InstallResponse sent = new InstallResponse
                {
                    InstallResults = new[]
                        {
                            new InstallResult { Id = "a1", InternalId = "Store/A1", Status = InstallStatus.Success, Message = "" },
                            new InstallResult { Id = "a2", InternalId = "Store/A2", Status = InstallStatus.AuthFailure, Message = "sign in, \"again\"" }
                        },
                    Errors = new[] { "store <2> down" },
                    Time = Time
                };

            // This one chain builds the DTO, writes it to a string, parses the string and converts
            // it back to the domain type.
            InstallResponse read = InstallResponseDto.Deserialize(new InstallResponseDto(sent).SerializeToUTFLessXml()).ToInstallResponse();

            Assert.Equal(Time, read.Time);
            Assert.Equal(new[] { "store <2> down" }, read.Errors);
            // Results are compared as joined strings of their fields, in order. The check
            // therefore does not depend on how the result type implements equality.
            Assert.Equal(sent.InstallResults.Select(r => r.Id + "|" + r.InternalId + "|" + r.Status + "|" + r.Message),
                         read.InstallResults.Select(r => r.Id + "|" + r.InternalId + "|" + r.Status + "|" + r.Message));
        }

        [Fact]
        public void UninstallResponseComesBackEqualFromUtf8Stream()
        {
            UninstallResponse sent = new UninstallResponse
                {
                    UninstallResults = new[] { new UninstallResult { Id = "a1", InternalId = "Store/A1", Status = UninstallStatus.NotFound, Message = "gone" } },
                    Errors = new[] { "partial" },
                    Time = Time
                };

            MemoryStream stream = new MemoryStream();
            new UninstallResponseDto(sent).Serialize(stream);
            // Writing leaves the stream's position at its end. Without this reset, Deserialize
            // would start reading there and find nothing.
            stream.Position = 0;
            UninstallResponse read = UninstallResponseDto.Deserialize(stream).ToUninstallResponse();

            Assert.Equal(Time, read.Time);
            Assert.Equal(new[] { "partial" }, read.Errors);
            UninstallResult result = Assert.Single(read.UninstallResults);
            // Exactly one result must return. The status shows up by its name, NotFound, in the
            // joined string.
            Assert.Equal("a1|Store/A1|NotFound|gone", result.Id + "|" + result.InternalId + "|" + result.Status + "|" + result.Message);
        }
    }
}
