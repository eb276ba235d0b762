using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using valmetra.Standard.Base.Enums;
using valmetra.Standard.Global.Entities.CRM;
using valmetra.Standard.Global.Entities.Mail;
using valmetra.Standard.Global.Mail;
using valmetra.Standard.Global.Structures;

namespace valmetra.Standard.MailServices.Common
{
    /// <summary>
    /// A mail connector as the back end loads it: it names itself by Id and builds one client per
    /// mailbox.
    /// </summary>
    public interface IMailClientProvider
    {
        Guid Id { get; }
        bool SupportsCalendarBasic { get; }
        bool SupportsCalendarInvites { get; }
        Task<IMailClient> GetMailClient(IMailClientConfig clientConfig, MailboxConfiguration mailboxConfiguration);
        Task<IMailClientConfig> GetMailClientConfig();
    }

    /// <summary>
    /// Connector-specific settings that the back end hands to GetMailClient.
    /// </summary>
    public interface IMailClientConfig
    {
    }

    /// <summary>
    /// The jobs a connector does on its one mailbox.
    /// </summary>
    public interface IMailClient
    {
        bool Initialized { get; }
        Task Initialize();
        Task<LoadMailResult> LoadSentMail(LoadMailRequest loadMailRequest);
        Task<LoadMailResult> LoadMail(LoadMailRequest loadMailRequest);
        Task<SendMailResult> SendMail(Mail mail);
        Task<IEnumerable<MailboxFolder>> LoadFolders(object smthIGuess);
        Task<object> SendCalendarInvite(Termin invite, IEnumerable<Attendee> attendees);
        Task<PaginationList<MailboxContent>> LoadFolderContent(string folderId, int pagesize, int page, IEnumerable<MailAssignStatus> assignStatusFilter, DateTime? dateFromFilter, DateTime? dateToFilter);
        Task SetMailRead(string mailFolderId, string mailId, bool read);
        Task SetMailAssignmentState(string mailFolderId, string mailId, MailAssignStatus state);
        Task LinkMail(string mailFolderId, string mailId, int mandant, int mailCode);
        Task<bool> TestMailboxAccess();
    }

    /// <summary>
    /// A mail to send; recipients are plain addresses.
    /// </summary>
    public class Mail
    {
        public enum BodyFormat { Text, Html }
        public enum PriorityLevel { Low, Normal, High }

        public string Subject { get; set; }
        public string Body { get; set; }
        public BodyFormat BodyTextFormat { get; set; }
        public string SenderMailbox { get; set; }
        public List<string> ToRecipient { get; set; } = new List<string>();
        public List<string> CcRecipient { get; set; } = new List<string>();
        public List<string> BccRecipient { get; set; } = new List<string>();
        public PriorityLevel Priority { get; set; } = PriorityLevel.Normal;
        public List<Attachment> Attachments { get; set; } = new List<Attachment>();
    }

    public class Attachment
    {
        public string FileName { get; set; }
        public string Name { get; set; }
        public Stream Data { get; set; }
        public bool IsInline { get; set; }
        public string ContentId { get; set; }
        public string ContentType { get; set; }
    }

    public class Attendee
    {
        public string EmailAddress { get; set; }
        public string DisplayName { get; set; }
    }

    public class LoadMailRequest
    {
        public enum RequestType { Eml, Message }

        public string UID { get; set; }
        public RequestType Type { get; set; }
    }

    /// <summary>
    /// Holds the raw EML for an Eml request or the parsed content for a Message request.
    /// </summary>
    public class LoadMailResult
    {
        public byte[] EmlFile { get; set; }
        public MailboxContent Content { get; set; }
    }

    public class SendMailResult
    {
        public string UID { get; set; }
        public bool Ok { get; set; }
        public Exception Exception { get; set; }
        public string ErrorMessage { get; set; }
    }

    /// <summary>
    /// Thrown for a recipient address that the mail service refuses.
    /// </summary>
    public class AddressException : Exception
    {
        public AddressException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
