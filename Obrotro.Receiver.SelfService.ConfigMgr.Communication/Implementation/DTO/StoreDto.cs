/*
 * Carries one store's id, StoreStatus and message as XML attributes, converting from a Store
 * through the constructor and back through ToStore, with null strings read as empty.
 */
using System;
using System.Xml.Serialization;
using Obrotro.Receiver.SelfService.ConfigMgr.Communication.Interfaces;

namespace Obrotro.Receiver.SelfService.ConfigMgr.Communication.Implementation.DTO
{
    [Serializable]
    public class StoreDto
    {
        public StoreDto()
        {
        }

        /// <summary>
        /// s must not be null; Status is copied as an enum and written to XML as its member name.
        /// </summary>
        public StoreDto(Store s)
        {
            Id = s.Id;
            Status = s.Status;
            Message = s.Message;
        }

        [XmlIgnore]
        private string id;

        [XmlAttribute(AttributeName = "id")]
        public string Id
        {
            get { return id ?? ""; }
            set { id = value; }
        }

        [XmlAttribute(AttributeName = "status")]
        public StoreStatus Status { get; set; }

        [XmlIgnore]
        private string message;

        [XmlAttribute(AttributeName = "message")]
        public string Message
        {
            get { return message ?? ""; }
            set { message = value; }
        }

        /// <summary>
        /// Values come through the getters, so a null Id or Message comes back as an empty string.
        /// </summary>
        public Store ToStore()
        {
            return new Store
                       {
                           Id = Id,
                           Status = Status,
                           Message = Message
                       };
        }

    }
}
