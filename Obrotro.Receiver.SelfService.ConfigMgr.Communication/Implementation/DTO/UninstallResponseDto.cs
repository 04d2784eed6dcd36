/*
 * Carries an uninstall response as XML, holding UninstallResultDto entries, an error list and a
 * timestamp, and converting to and from UninstallResponse. Serialization and deserialization
 * delegate to XmlSerializerEx in string and stream forms. TimeString holds the timestamp text, and
 * Time parses or formats it on each access.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Serialization;
using Obrotro.Receiver.SelfService.ConfigMgr.Communication.Interfaces;

namespace Obrotro.Receiver.SelfService.ConfigMgr.Communication.Implementation.DTO
{
    [Serializable]
    [XmlRoot(ElementName = "uninstallResponse")]
    public class UninstallResponseDto
    {
        /// <summary>
        /// XmlArray with XmlArrayItem nests the results as application elements inside a single
        /// applications element; errors likewise become error elements inside one errors element.
        /// </summary>
        [XmlArray(ElementName = "applications")]
        [XmlArrayItem(ElementName = "application")]
        public List<UninstallResultDto> UninstallResults { get; set; }

        [XmlArray(ElementName = "errors")]
        [XmlArrayItem(ElementName = "error")]
        public List<string> Errors { get; set; }

        /// <summary>
        /// Unlike the install response, Time is not set here, so a document with no time attribute
        /// leaves TimeString null and Time reads DateTime.MinValue.
        /// </summary>
        public UninstallResponseDto()
        {                                        
            UninstallResults = new List<UninstallResultDto>();
            Errors = new List<string>();
        }

        public UninstallResponseDto(UninstallResponse uninstallResponse)
        {
            if (uninstallResponse == null)
            {
                throw new ArgumentNullException("uninstallResponse");
            }

            // Null lists become empty, so ToUninstallResponse can enumerate both lists without
            // checks; each result entry must be non-null.
            IEnumerable<UninstallResult> results = uninstallResponse.UninstallResults ?? new UninstallResult[0];
            IEnumerable<string> errors = uninstallResponse.Errors ?? new string[0];

            UninstallResults = results.Select(a => new UninstallResultDto(a)).ToList();
            // Null error strings are stored as empty strings.
            Errors = errors.Select(e => e ?? "").ToList();

            // Goes through the Time setter, which formats the value into TimeString.
            Time = uninstallResponse.Time;
        }

        public UninstallResponse ToUninstallResponse()
        {
            // Builds new lists, so the returned object shares no list with this DTO.
            return new UninstallResponse
                       {
                           UninstallResults = UninstallResults.Select( a => a.ToUninstallResultDto()).ToList(),
                           Errors = Errors.ToList(),
                           Time = Time
                       };
        }

        public string SerializeToUTFLessXml()
        {
            return XmlSerializerEx.SerializeWithoutUTFEncoding(this);
        }

        public static UninstallResponseDto Deserialize(string s)
        {
            return XmlSerializerEx.Deserialize<UninstallResponseDto>(s);
        }

        public void Serialize(System.IO.Stream stream)
        {
            XmlSerializerEx.SerialiseToUTF8Stream(this, stream);
        }

        public static UninstallResponseDto Deserialize(System.IO.Stream s)
        {
            return XmlSerializerEx.Deserialize<UninstallResponseDto>(s);
        }

        [XmlAttribute(AttributeName = "time")]
        public String TimeString { get; set; }

        [XmlIgnore]
        public DateTime Time
        {
            get
            {
                DateTime result;
                // Only the exact u pattern parses; any other text, null included, yields
                // DateTime.MinValue.
                return DateTime.TryParseExact(TimeString, "u", CultureInfo.InvariantCulture,
                                              System.Globalization.DateTimeStyles.None, out result)
                           ? result
                           : DateTime.MinValue;
            }
            // Example: 13:45:30.500 becomes 13:45:30 with a trailing Z, so sub-second precision is
            // lost and no UTC conversion takes place.
            set { TimeString = String.Format("{0:u}", value); }
        }
    }

    [Serializable]
    public class UninstallResultDto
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
        /// Serialized as the member name, such as NotFound.
        /// </summary>
        [XmlAttribute(AttributeName = "status")]
        public UninstallStatus Status { get; set; }

        [XmlIgnore] private string message;

        [XmlAttribute(AttributeName = "message")]
        public string Message
        {
            get { return message ?? ""; }
            set { message = value; }
        }

        public UninstallResultDto()
        {
        }

        /// <summary>
        /// result must not be null; values are copied unchanged, and null strings are coalesced
        /// only when read.
        /// </summary>
        public UninstallResultDto(UninstallResult result)
        {
            Id = result.Id;
            InternalId = result.InternalId;
            Status = result.Status;
            Message = result.Message;
        }

        public UninstallResult ToUninstallResultDto()
        {
            return new UninstallResult
                       {
                           Id = Id,
                           InternalId = InternalId,
                           Status = Status,
                           Message = Message
                       };
        }
    }
}
