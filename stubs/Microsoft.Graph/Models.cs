// Stand-in for the Microsoft Graph v4 models: only the properties that the connector reads or
// writes, and the JSON settings that carry them in Graph's form.
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Microsoft.Graph
{
    /// <summary>
    /// Graph's JSON: camelCase names, enums as camelCase strings, nulls left out.
    /// </summary>
    public static class GraphJson
    {
        public static readonly JsonSerializerOptions Options = new JsonSerializerOptions(JsonSerializerDefaults.Web)
        {
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) }
        };
    }

    public enum BodyType { Text, Html }

    public enum Importance { Low, Normal, High }

    public class Message
    {
        public string Id { get; set; }
        public string Subject { get; set; }
        public ItemBody Body { get; set; }
        public Recipient Sender { get; set; }
        public IEnumerable<Recipient> ToRecipients { get; set; }
        public IEnumerable<Recipient> CcRecipients { get; set; }
        public IEnumerable<Recipient> BccRecipients { get; set; }
        public Importance? Importance { get; set; }
        public bool? IsRead { get; set; }
        public DateTimeOffset? ReceivedDateTime { get; set; }
        /// <summary>
        /// Holds only FileAttachment in this stub. In the Graph SDK the attachments page holds the
        /// Attachment base type, and FileAttachment is one kind of it.
        /// </summary>
        public MessageAttachmentsCollectionPage Attachments { get; set; }
        public MessageSingleValueExtendedPropertiesCollectionPage SingleValueExtendedProperties { get; set; }
    }

    public class ItemBody
    {
        public BodyType? ContentType { get; set; }
        public string Content { get; set; }
    }

    public class Recipient
    {
        public EmailAddress EmailAddress { get; set; }
    }

    /// <summary>
    /// Has no attendee type or response status here, though the Graph SDK's Attendee has them, so
    /// an attendee carries nothing but its email address.
    /// </summary>
    public class Attendee : Recipient
    {
    }

    public class EmailAddress
    {
        public string Address { get; set; }
        public string Name { get; set; }
    }

    public class FileAttachment
    {
        [JsonPropertyName("@odata.type")]
        public string ODataType { get; set; } = "#microsoft.graph.fileAttachment";
        public string Name { get; set; }
        public string ContentType { get; set; }
        public bool? IsInline { get; set; }
        public string ContentId { get; set; }
        public byte[] ContentBytes { get; set; }
    }

    public class MessageAttachmentsCollectionPage : List<FileAttachment>
    {
    }

    public class SingleValueLegacyExtendedProperty
    {
        public string Id { get; set; }
        public string Value { get; set; }
    }

    public class MessageSingleValueExtendedPropertiesCollectionPage : List<SingleValueLegacyExtendedProperty>
    {
    }

    public class MailFolder
    {
        public string Id { get; set; }
        public string DisplayName { get; set; }
        public string ParentFolderId { get; set; }
        public int? UnreadItemCount { get; set; }
    }

    public class Event
    {
        public string Id { get; set; }
        public string Subject { get; set; }
        public ItemBody Body { get; set; }
        public DateTimeTimeZone Start { get; set; }
        public DateTimeTimeZone End { get; set; }
        public Location Location { get; set; }
        public IEnumerable<Attendee> Attendees { get; set; }
    }

    public class Location
    {
        public string DisplayName { get; set; }
    }

    /// <summary>
    /// A wall-clock time and the time zone it is read in.
    /// </summary>
    public class DateTimeTimeZone
    {
        public string DateTime { get; set; }
        public string TimeZone { get; set; }
    }
}

namespace Microsoft.Graph.Extensions
{
    public static class DateTimeExtensions
    {
        public static DateTimeTimeZone ToDateTimeTimeZone(this DateTime dateTime, TimeZoneInfo timeZone)
        {
            return new DateTimeTimeZone { DateTime = dateTime.ToString("s"), TimeZone = timeZone.Id };
        }
    }
}
