/*
 * Carries an install response between processes as XML, holding InstallResultDto entries, an error
 * list and a timestamp, and converting to and from InstallResponse. Writing goes through
 * SerializeToUTFLessXml or Serialize and reading through the static Deserialize overloads, all of
 * which delegate to XmlSerializerEx. The timestamp exists only as the text in TimeString, and Time
 * parses or formats that text on each access.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using Obrotro.Receiver.SelfService.ConfigMgr.Communication.Interfaces;

namespace Obrotro.Receiver.SelfService.ConfigMgr.Communication.Implementation.DTO
{
    [Serializable]
    [XmlRoot(ElementName = "installResponse")]
    public class
        InstallResponseDto
    {
        /// <summary>
        /// XmlElement on a list writes each result as its own repeated applications element
        /// directly under the root, with no wrapping element; the errors list below follows the
        /// same pattern.
        /// </summary>
        [XmlElement(ElementName = "applications")]
        public List<InstallResultDto> InstallResults { get; set; }

        [XmlElement(ElementName = "errors")]
        public List<string> Errors { get; set; }

        public InstallResponseDto()
        {
            // XmlSerializer calls this constructor before it reads attributes, so a document with
            // no time attribute keeps the current UTC time rather than MinValue.
            Time = DateTime.UtcNow;
            InstallResults = new List<InstallResultDto>();
            Errors = new List<string>();
        }

        public InstallResponseDto(InstallResponse installResponse)
        {
            if (installResponse == null)
            {
                throw new ArgumentNullException("installResponse");
            }

            // Null lists from the domain object become empty, so the DTO lists are never null;
            // each entry must itself be non-null.
            IEnumerable<InstallResult> installResults = installResponse.InstallResults ?? new InstallResult[0];
            IEnumerable<string> errors = installResponse.Errors ?? new string[0];

            InstallResults = installResults.Select(a => new InstallResultDto(a)).ToList();

            // Null error strings become empty strings, so readers never get a null entry.
            Errors = errors.Select(e => e ?? "").ToList();

            Time = installResponse.Time;
        }

        public InstallResponse ToInstallResponse()
        {
            // Errors.ToList() copies the list, so later edits on either side do not affect the
            // other.
            return new InstallResponse
                       {
                           InstallResults = InstallResults.Select(a => a.ToInstallResultDto()).ToList(),
                           Errors = Errors.ToList(),
                           Time = Time
                       };
        }

        public string SerializeToUTFLessXml()
        {
            return XmlSerializerEx.SerializeWithoutUTFEncoding(this);
        }

        public static InstallResponseDto Deserialize(string s)
        {
            return XmlSerializerEx.Deserialize<InstallResponseDto>(s);
        }

        public void Serialize(System.IO.Stream stream)
        {
            XmlSerializerEx.SerialiseToUTF8Stream(this, stream);
        }

        public static InstallResponseDto Deserialize(System.IO.Stream s)
        {
            return XmlSerializerEx.Deserialize<InstallResponseDto>(s);
        }

        [XmlAttribute(AttributeName = "time")]
        public String TimeString { get; set; }

        [XmlIgnore]
        public DateTime Time
        {
            get
            {
                DateTime result;
                // A null, empty or badly formatted TimeString makes the parse fail, and Time then
                // reads DateTime.MinValue.
                return DateTime.TryParseExact(TimeString, "u", System.Globalization.CultureInfo.InvariantCulture,
                                              System.Globalization.DateTimeStyles.None, out result)
                           ? result
                           : DateTime.MinValue;
            }
            // The u format keeps whole seconds and appends a literal Z without converting to UTC,
            // so milliseconds are lost and a local time is labelled Z.
            set { TimeString = String.Format("{0:u}", value); }
        }
    }

    [Serializable]
    public class InstallResultDto
    {
        [XmlIgnore] private string id;

        [XmlAttribute(AttributeName = "id")]
        public string Id
        {
            get { return id ?? ""; }
            set { id = value; }
        }

        [XmlIgnore] private string internalId;

        [XmlAttribute(AttributeName = "internalId")]
        public string InternalId
        {
            get { return internalId ?? ""; }
            set { internalId = value; }
        }

        /// <summary>
        /// Written as the enum member name, so renaming an InstallStatus member changes the XML.
        /// </summary>
        [XmlAttribute(AttributeName = "status")]
        public InstallStatus Status { get; set; }

        [XmlIgnore] private string message;

        [XmlAttribute(AttributeName = "message")]
        public string Message
        {
            get { return message ?? ""; }
            set { message = value; }
        }

        public InstallResultDto()
        {
        }

        public InstallResultDto(InstallResult result)
        {
            Id = result.Id;
            InternalId = result.InternalId;
            Status = result.Status;
            Message = result.Message;
        }

        public InstallResult ToInstallResultDto()
        {
            return new InstallResult
                       {
                           Id = Id,
                           InternalId = InternalId,
                           Status = Status,
                           Message = Message
                       };
        }
    }
}
