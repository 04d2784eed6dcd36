/*
 * Mirrors an AvailableApplication as four XML attributes so XmlSerializer can carry it, converting
 * in both directions through the copying constructor and ToAvailableApplication. Every getter
 * turns a null field into an empty string, so a round trip through this type never yields null
 * text.
 */
using System;
using System.Xml.Serialization;

using Obrotro.Receiver.SelfService.ConfigMgr.Communication.Interfaces;

namespace Obrotro.Receiver.SelfService.ConfigMgr.Communication.Implementation.DTO
{
    [Serializable]
    public class AvailableApplicationDto
    {
        [XmlIgnore] private string id;

        [XmlAttribute(AttributeName = "id")]
        public string Id
        {
            // Because of the coalescing, the serializer writes id="" instead of leaving the
            // attribute out, and readers never see null.
            get { return id ?? ""; }
            set { id = value; }
        }

        [XmlIgnore]
        private string internalId;

        [XmlAttribute(AttributeName = "internalId")]
        public string InternalId
        {
            get { return internalId ?? ""; }
            set { internalId = value; }
        }

        [XmlIgnore]
        private string name;

        [XmlAttribute(AttributeName = "name")]
        public string Name
        {
            get { return name ?? ""; }
            set { name = value; }
        }

        [XmlIgnore] 
        private string description;

        [XmlAttribute( AttributeName = "description")]
        public string Description
        {
            get { return description ?? ""; }
            set { description = value; }
        }

        public AvailableApplicationDto()
        {
        }

        /// <summary>
        /// app must not be null; its values are copied through the setters, so a null is stored as
        /// is and only becomes empty when read.
        /// </summary>
        public AvailableApplicationDto(AvailableApplication app)
        {
            Id = app.Id;
            InternalId = app.InternalId;
            Name = app.Name;
            Description = app.Description;
        }

        public AvailableApplication ToAvailableApplication()
        {
            // Reads through the getters, so a null copied in earlier comes back as an empty
            // string.
            return new AvailableApplication
                       {
                           Description = Description,
                           Id = Id,
                           InternalId = InternalId,
                           Name = Name
                       };

        }
    }
}
