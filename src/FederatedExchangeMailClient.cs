/*
 * Gives the program read, send and folder access to one mailbox through the Microsoft Graph SDK.
 * Every request is addressed to the user keyed by the mailbox's SMTP address. Graph Message
 * objects are mapped to and from the program's mail types. Per-message data the program needs (a
 * sent-mail UID, an assignment status and a tenant/code link) is stored as named single-value
 * extended properties on the Graph message. SendMail, SetMailAssignmentState and LinkMail write
 * these properties, and LoadSentMail, LoadMail and LoadFolderContent read them back or filter on
 * them.
 */
using Microsoft.Graph;
using Microsoft.Graph.Extensions;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using valmetra.Standard.Base.Enums;
using valmetra.Standard.Global.Entities.CRM;
using valmetra.Standard.Global.Entities.Mail;
using valmetra.Standard.Global.Extensions;
using valmetra.Standard.Global.Mail;
using valmetra.Standard.Global.Structures;
using valmetra.Standard.MailServices.Common;

namespace valmetra.Standard.MailServices.FederatedExchange
{
    /// <summary>
    /// The constructor builds the authenticated Graph client, while Initialize only sets a flag. No
    /// method here checks Initialized before calling Graph.
    /// </summary>
    public class FederatedExchangeMailClient : IMailClient
    {
        private MailboxConfiguration _mailboxConfiguration;
        /// <summary>
        /// This Graph client is shared by every method; its base URL and authentication provider
        /// are fixed in the constructor.
        /// </summary>
        private GraphServiceClient _client;
        /// <summary>
        /// Each Graph request uses this SMTP address as the user key, so every call targets this
        /// one mailbox.
        /// </summary>
        private string _smtpAdress;
        /// <summary>
        /// Each identifier string below follows Graph's syntax for a named extended property: the
        /// value type, the property-set GUID in braces, then "Name" and the property name. The same
        /// string is used when writing a property and when matching it in $filter and $expand, so a
        /// change must be made only here to stay consistent.
        /// </summary>
        private static readonly Guid _sentEmailExtendedPropertySetId = new Guid("{20B5C09F-7CAD-44c6-1111-222BE1A08544}");
        private static readonly string _sentEmailExtendedPropertySetIdentifierString = "String {" + _sentEmailExtendedPropertySetId.ToString() + "} Name ValmetraSentEmailId";

        private static readonly Guid _assingedEmailExtendedPropertySetId = new Guid("{20B5C09F-7CAD-44c6-1111-222BE1A08545}");
        /// <summary>
        /// This property is integer-typed and holds the numeric MailAssignStatus value as a string.
        /// LoadFolderContent depends on that when it casts the value to Edm.Int32 in filters.
        /// </summary>
        private static readonly string _assingedEmailExtendedPropertySetIdentifierString = "Integer {" + _assingedEmailExtendedPropertySetId.ToString() + "} Name ValmetraAssignEmailState";

        private static readonly Guid _linkedMailMandantExtendedPropertySetId = new Guid("{20B5C09F-7CAD-44c6-1111-222BE1A08546}");
        /// <summary>
        /// The mandant and code properties are read back as a pair. A message counts as linked only
        /// when both are present.
        /// </summary>
        private static readonly string _linkedMailMandantExtendedPropertySetIdentifierString = "String {" + _linkedMailMandantExtendedPropertySetId.ToString() + "} Name ValmetraMailMandant";

        private static readonly Guid _linkedMailCodeExtendedPropertySetId = new Guid("{20B5C09F-7CAD-44c6-1111-222BE1A08547}");
        private static readonly string _linkedMailCodeExtendedPropertySetIdentifierString = "String {" + _linkedMailCodeExtendedPropertySetId.ToString() + "} Name ValmetraMailCode";

        public bool Initialized { get => _initialized; }

        private bool _initialized = false;

        /// <summary>
        /// The authentication provider is built from the mailbox configuration and client id, and
        /// the Graph base URL comes from the provider class.
        /// </summary>
        public FederatedExchangeMailClient(MailboxConfiguration mailbox, string clientId)
        {
            _mailboxConfiguration = mailbox;
            FederatedExchangeAuthenticationProvider authProvider = new FederatedExchangeAuthenticationProvider(_mailboxConfiguration, clientId);
            _client = new GraphServiceClient(FederatedExchangeMailClientProvider.GraphUrl, authProvider);
            _smtpAdress = mailbox.SmtpAddress;
        }

        /// <summary>
        /// Does no network work; it marks the instance initialized and completes synchronously.
        /// </summary>
        public Task Initialize()
        {
            _initialized = true;
            return Task.CompletedTask;
        }

        /// <summary>
        /// Finds the stored copy of a mail sent by SendMail by matching the UID that SendMail
        /// stamped on it, then downloads its raw MIME content. Returns null, not an empty result,
        /// when no message carries that UID.
        /// </summary>
        public async Task<LoadMailResult> LoadSentMail(LoadMailRequest loadMailRequest)
        {
            LoadMailResult result = new LoadMailResult();
            // Single quotes in the UID are doubled to keep the OData literal valid, so a'b becomes
            // 'a''b'. A null UID yields the empty literal ''. Only Id is selected because the
            // content is fetched by a second request.
            var messages = await _client.Users[_smtpAdress].Messages
                .Request()
                .Filter("singleValueExtendedProperties/Any(ep: ep/id eq '" + _sentEmailExtendedPropertySetIdentifierString + "' and ep/value eq '" + loadMailRequest.UID?.Replace("'", "''") + "')")
                .Select(m => new { Id = m.Id })
                .GetAsync();
            // If several messages carry the same UID, only the first one returned is used.
            Message message = messages.FirstOrDefault();
            if (message == null)
                return null;

            // ResponseContentRead makes the SDK read the whole response before handing back the
            // stream.
            var emlStream = await _client.Users[_smtpAdress].Messages[message.Id].Content
                .Request()
                .GetAsync(CancellationToken.None, HttpCompletionOption.ResponseContentRead);

            // A MemoryStream is turned into bytes with ToArray, which returns its whole buffer
            // regardless of position. Any other stream is copied from its current position into a
            // new buffer.
            var emlMemoryStream = emlStream as MemoryStream ?? new MemoryStream();
            if (!(emlStream is MemoryStream))
            {
                emlStream.CopyTo(emlMemoryStream);
            }
            result.EmlFile = emlMemoryStream.ToArray();
            return result;
        }

        /// <summary>
        /// Fills only the part of the result that was requested: EmlFile for Eml, Content for
        /// Message. Any other request type returns an empty LoadMailResult. Here UID is used
        /// directly as the Graph message id, unlike the property match in LoadSentMail.
        /// </summary>
        public async Task<LoadMailResult> LoadMail(LoadMailRequest loadMailRequest)
        {
            LoadMailResult result = new LoadMailResult();
            if (loadMailRequest.Type == LoadMailRequest.RequestType.Eml)
            {
                var emlStream = await _client.Users[_smtpAdress].Messages[loadMailRequest.UID].Content
                    .Request()
                    .GetAsync(CancellationToken.None, HttpCompletionOption.ResponseContentRead);

                var emlMemoryStream = emlStream as MemoryStream ?? new MemoryStream();
                if (!(emlStream is MemoryStream))
                {
                    emlStream.CopyTo(emlMemoryStream);
                }
                result.EmlFile = emlMemoryStream.ToArray();
            }

            if (loadMailRequest.Type == LoadMailRequest.RequestType.Message)
            {
                // The filtered $expand limits the returned extended properties to the three this
                // class reads.
                Message message = await _client.Users[_smtpAdress].Messages[loadMailRequest.UID]
                    .Request()
                    .Expand("singleValueExtendedProperties($filter=id eq '" + _assingedEmailExtendedPropertySetIdentifierString + "' or " +
                        "id eq '" + _linkedMailMandantExtendedPropertySetIdentifierString + "' or " +
                        "id eq '" + _linkedMailCodeExtendedPropertySetIdentifierString + "')")
                    .GetAsync();

                var assignedProp = message.SingleValueExtendedProperties?.FirstOrDefault(prop => prop.Id == _assingedEmailExtendedPropertySetIdentifierString);
                var linkedMailMandantProp = message.SingleValueExtendedProperties?.FirstOrDefault(prop => prop.Id == _linkedMailMandantExtendedPropertySetIdentifierString);
                var linkedMailCodeProp = message.SingleValueExtendedProperties?.FirstOrDefault(prop => prop.Id == _linkedMailCodeExtendedPropertySetIdentifierString);

                // A missing property, or an integer matching none of the three cases, leaves the
                // status unassigned. A non-numeric stored value makes Convert.ToInt32 throw.
                MailAssignStatus assignStatus = MailAssignStatus.unassigned;
                if (assignedProp != null)
                {
                    switch (Convert.ToInt32(assignedProp.Value))
                    {
                        case (int)MailAssignStatus.unassigned:
                            assignStatus = MailAssignStatus.unassigned;
                            break;
                        case (int)MailAssignStatus.assignedToContact:
                            assignStatus = MailAssignStatus.assignedToContact;
                            break;
                        case (int)MailAssignStatus.assignedToProject:
                            assignStatus = MailAssignStatus.assignedToProject;
                            break;
                    }
                }

                // Multiple To and Cc addresses are joined with ';' and no spaces. Date is the
                // received time converted to UTC. IsRead is false when Graph omits it.
                result.Content = new MailboxContent
                {
                    Id = message.Id,
                    IsRead = message.IsRead.GetValueOrDefault(),
                    Title = message.Subject,
                    Body = message.Body.Content,
                    Date = message.ReceivedDateTime.Value.UtcDateTime,
                    From = message.Sender?.EmailAddress.Address,
                    To = string.Join(";", message.ToRecipients.Select(to => to.EmailAddress.Address)),
                    Cc = string.Join(";", message.CcRecipients.Select(cc => cc.EmailAddress.Address)),
                    AssignStatus = assignStatus
                };

                // Tenant and code are set only when both properties exist, so a message with just
                // one of them is treated as unlinked.
                if (linkedMailMandantProp != null && linkedMailCodeProp != null)
                {
                    result.Content.ConvertedEMailTenant = Convert.ToInt32(linkedMailMandantProp.Value);
                    result.Content.ConvertedEMailCode = Convert.ToInt32(linkedMailCodeProp.Value);
                }
            }
            return result;
        }

        /// <summary>
        /// Builds a Graph message from the program's Mail, stamps it with a fresh GUID as UID and
        /// sends it with a copy saved to Sent Items, so LoadSentMail can later find that copy. Send
        /// failures are reported through the result instead of being thrown.
        /// </summary>
        public async Task<SendMailResult> SendMail(Common.Mail mail)
        {
            SendMailResult result = new SendMailResult();
            Message message = new Message
            {
                Body = new ItemBody
                {
                    ContentType = mail.BodyTextFormat == Common.Mail.BodyFormat.Html ? BodyType.Html : BodyType.Text,
                    Content = mail.Body
                },
                Sender = new Recipient
                {
                    EmailAddress = new EmailAddress
                    {
                        Address = mail.SenderMailbox
                    }
                },
                Subject = mail.Subject,
                ToRecipients = mail.ToRecipient.Select(recipient => new Recipient { EmailAddress = new EmailAddress { Address = recipient } }),
                CcRecipients = mail.CcRecipient.Select(recipient => new Recipient { EmailAddress = new EmailAddress { Address = recipient } }),
                BccRecipients = mail.BccRecipient.Select(recipient => new Recipient { EmailAddress = new EmailAddress { Address = recipient } })
            };

            // A priority outside the three handled cases leaves Importance unset.
            switch (mail.Priority)
            {
                case Common.Mail.PriorityLevel.Low:
                    message.Importance = Importance.Low;
                    break;
                case Common.Mail.PriorityLevel.Normal:
                    message.Importance = Importance.Normal;
                    break;
                case Common.Mail.PriorityLevel.High:
                    message.Importance = Importance.High;
                    break;
            }

            // The attachment collection is created only when at least one attachment will be
            // added. Attachments with a blank FileName are skipped entirely, even if they carry
            // data.
            if (mail.Attachments.Any(x => !string.IsNullOrWhiteSpace(x.FileName)))
                message.Attachments = new MessageAttachmentsCollectionPage();

            foreach (Common.Attachment attachement in mail.Attachments.Where(x => !string.IsNullOrWhiteSpace(x.FileName)))
            {
                // When Name is empty, the attachment is named after the last segment of FileName,
                // so reports/q1.pdf gives q1.pdf.
                var attName = string.IsNullOrEmpty(attachement.Name) ? Path.GetFileName(attachement.FileName) : attachement.Name;
                byte[] data;
                // ToArray takes the entire MemoryStream buffer, while any other stream is read
                // from its current position to the end.
                if (attachement.Data is MemoryStream dataMemoryStream)
                {
                    data = dataMemoryStream.ToArray();
                }
                else
                {
                    using (MemoryStream tempStream = new MemoryStream())
                    {
                        await attachement.Data.CopyToAsync(tempStream);
                        data = tempStream.ToArray();
                    }
                }
                message.Attachments.Add(new FileAttachment
                {
                    Name = attName,
                    ContentBytes = data,
                    IsInline = attachement.IsInline,
                    ContentId = attachement.ContentId,
                    ContentType = attachement.ContentType
                });
            }
            // The UID is created before sending and is returned even when sending fails.
            result.UID = Guid.NewGuid().ToString();
            if (message.SingleValueExtendedProperties == null)
                message.SingleValueExtendedProperties = new MessageSingleValueExtendedPropertiesCollectionPage();
            message.SingleValueExtendedProperties.Add(new SingleValueLegacyExtendedProperty
            {
                Id = _sentEmailExtendedPropertySetIdentifierString,
                Value = result.UID
            });
            // Ok starts as true and is cleared only in the catch block.
            result.Ok = true;
            try
            {
                // Passing true as saveToSentItems keeps a sent copy, and that copy carries the UID
                // property LoadSentMail searches for.
                await _client.Users[_smtpAdress].SendMail(message, true).Request().PostAsync();
            }
            catch (Exception ex)
            {
                // Graph's ErrorInvalidRecipients code becomes an AddressException that keeps the
                // original as its inner exception, letting callers tell bad addresses apart. Any
                // other exception is returned unchanged.
                if (ex is ServiceException serviceEx && serviceEx.Error.Code.Equals("ErrorInvalidRecipients", StringComparison.CurrentCultureIgnoreCase))
                {
                    ex = new AddressException("One of the recipients is malformed", ex);
                }
                result.Exception = ex;
                result.ErrorMessage = ex.Message;
                result.Ok = false;
            }
            return result;
        }

        /// <summary>
        /// Lists the mailbox's mail folders across all result pages. It then asks Graph for the
        /// Drafts, Sent Items, Inbox and Deleted Items folders and tags the matching listed entries
        /// with their folder type.
        /// </summary>
        public async Task<IEnumerable<MailboxFolder>> LoadFolders(object smthIGuess)
        {
            var response = await _client.Users[_smtpAdress].MailFolders
                .Request()
                .GetAsync();

            var result = new List<MailboxFolder>();
            // Follows NextPageRequest until Graph reports no further page, so result collects
            // every folder the listing returns.
            while (true)
            {
                // A missing UnreadItemCount becomes -1. Every folder starts as Standard with Index
                // 0.
                result.AddRange(response.Select(item => new MailboxFolder
                {
                    Id = item.Id,
                    ParentId = item.ParentFolderId,
                    Index = 0,
                    UnreadItemsCount = item.UnreadItemCount ?? -1,
                    Name = item.DisplayName,
                    FolderType = MailboxFolderType.Standard
                }));
                if (response.NextPageRequest == null)
                {
                    break;
                }
                response = await response.NextPageRequest.GetAsync();
            }

            // The four well-known-folder requests run concurrently. Each continuation changes a
            // folder only if that id was in the listing; otherwise nothing changes. A failed
            // request makes res.Result throw inside its continuation, and the WhenAll below then
            // surfaces that failure.
            var draftFolderRequest = _client.Users[_smtpAdress].MailFolders.Drafts.Request().GetAsync().ContinueWith(res =>
            {
                if (result.Any(folder => folder.Id == res.Result.Id))
                    result.First(folder => folder.Id == res.Result.Id).FolderType = MailboxFolderType.Draft;
            });

            var sentItemsFolderRequest = _client.Users[_smtpAdress].MailFolders.SentItems.Request().GetAsync().ContinueWith(res =>
            {
                if (result.Any(folder => folder.Id == res.Result.Id))
                {
                    MailboxFolder current = result.First(folder => folder.Id == res.Result.Id);
                    current.FolderType = MailboxFolderType.Sent;
                    // Inbox gets Index -2 and Sent Items -1, so ordered by Index, Inbox comes
                    // before Sent Items and both come before every other folder at 0.
                    current.Index = -1;
                }
            });

            var inboxFolderRequest = _client.Users[_smtpAdress].MailFolders.Inbox.Request().GetAsync().ContinueWith(res =>
            {
                if (result.Any(folder => folder.Id == res.Result.Id))
                {
                    MailboxFolder current = result.First(folder => folder.Id == res.Result.Id);
                    current.FolderType = MailboxFolderType.Inbox;
                    current.Index = -2;
                }
            });

            var deletedFolderRequest = _client.Users[_smtpAdress].MailFolders.DeletedItems.Request().GetAsync().ContinueWith(res =>
            {
                if (result.Any(folder => folder.Id == res.Result.Id))
                    result.First(folder => folder.Id == res.Result.Id).FolderType = MailboxFolderType.Deleted;
            });

            // Awaiting all four continuations ensures every type and index is applied before the
            // list is returned.
            await Task.WhenAll(draftFolderRequest, sentItemsFolderRequest, inboxFolderRequest, deletedFolderRequest);

            return result;
        }

        /// <summary>
        /// Creates an event in this mailbox's calendar from the appointment and the given
        /// attendees, with a plain-text body. Start and end are converted to Graph's
        /// DateTimeTimeZone using the server's local time zone. The method always returns null.
        /// </summary>
        public async Task<object> SendCalendarInvite(Termin invite, IEnumerable<Common.Attendee> attendees)
        {
            Event invitePart = new Event
            {
                Subject = invite.Titel,
                Body = new ItemBody
                {
                    ContentType = BodyType.Text,
                    Content = invite.Notiz
                },
                Start = invite.DatumVon.ToDateTimeTimeZone(TimeZoneInfo.Local),
                End = invite.DatumBis.ToDateTimeTimeZone(TimeZoneInfo.Local),
                Location = new Location
                {
                    DisplayName = invite.Ort
                },
                Attendees = attendees.Select(teilnehmer => new Microsoft.Graph.Attendee
                {
                    EmailAddress = new EmailAddress
                    {
                        Address = teilnehmer.EmailAddress,
                        Name = teilnehmer.DisplayName
                    }
                })
            };
            await _client.Users[_smtpAdress].Events
                .Request()
                .AddAsync(invitePart);

            return null;
        }

        /// <summary>
        /// Returns one zero-based page of a folder's messages, optionally filtered by assignment
        /// status and received date, together with the total match count. With pagesize 25 and page
        /// 2, the request uses Top 25 and Skip 50, so it returns messages 51 to 75.
        /// </summary>
        public async Task<PaginationList<MailboxContent>> LoadFolderContent(string folderId, int pagesize, int page, IEnumerable<MailAssignStatus> assignStatusFilter, DateTime? dateFromFilter, DateTime? dateToFilter)
        {
            List<string> filters = new List<string>();

            if (assignStatusFilter != null && assignStatusFilter.Any())
            {
                List<string> statusFilters = new List<string>();
                foreach (var assignStatus in assignStatusFilter)
                {
                    // Unassigned must also match messages that never received the property. It is
                    // therefore written as NOT (has assignedToProject OR has assignedToContact)
                    // rather than as an equality test.
                    if (assignStatus == MailAssignStatus.unassigned)
                        statusFilters.Add("NOT (singleValueExtendedProperties/Any(ep: ep/id eq '" + _assingedEmailExtendedPropertySetIdentifierString + "' and cast(ep/value, Edm.Int32) eq " + ((int)MailAssignStatus.assignedToProject).ToString() + ") OR " +
                            "singleValueExtendedProperties/Any(ep: ep/id eq '" + _assingedEmailExtendedPropertySetIdentifierString + "' and cast(ep/value, Edm.Int32) eq " + ((int)MailAssignStatus.assignedToContact).ToString() + "))");
                    else
                        statusFilters.Add("singleValueExtendedProperties/Any(ep: ep/id eq '" + _assingedEmailExtendedPropertySetIdentifierString + "' and cast(ep/value, Edm.Int32) eq " + ((int)assignStatus).ToString() + ")");
                }
                // The chosen statuses are OR-ed inside one parenthesised group, and that group is
                // AND-ed with the date conditions. For example, {unassigned, assignedToContact}
                // with a from date gives (NOT(...) OR any(... eq contact)) AND receivedDateTime ge
                // ….
                filters.Add("(" + string.Join(" OR ", statusFilters) + ")");
            }

            if (dateFromFilter.HasValue)
                filters.Add("receivedDateTime ge " + dateFromFilter.Value.ToIso());

            // The upper bound is exclusive and moved one day later, so a dateToFilter given at
            // midnight includes that whole day.
            if (dateToFilter.HasValue)
                filters.Add("receivedDateTime lt " + dateToFilter.Value.AddDays(1).ToIso());

            // $count=true together with the ConsistencyLevel: eventual header asks Graph to put
            // the total match count in @odata.count, which the pagination result needs.
            IMailFolderMessagesCollectionRequest request = _client.Users[_smtpAdress].MailFolders[folderId].Messages
                .Request(new QueryOption[] { new QueryOption("$count", "true") })
                .Header("ConsistencyLevel", "eventual")
                .Expand("singleValueExtendedProperties($filter=id eq '" + _assingedEmailExtendedPropertySetIdentifierString + "' or " +
                    "id eq '" + _linkedMailMandantExtendedPropertySetIdentifierString + "' or " +
                    "id eq '" + _linkedMailCodeExtendedPropertySetIdentifierString + "')")
                .Top(pagesize)
                .Skip(pagesize * page);
            // The conditions are joined with AND and URI-escaped before being set as the request's
            // filter.
            if(filters.Any())
                request.Filter(Uri.EscapeUriString(string.Join(" AND ", filters)));

            var pageResult = await request.GetAsync();
            List<MailboxContent> content = new List<MailboxContent>();
            // Each message is mapped the same way as in LoadMail, including the default status and
            // the rule that the link needs both properties.
            foreach (Message message in pageResult)
            {
                var assignedProp = message.SingleValueExtendedProperties?.FirstOrDefault(prop => prop.Id == _assingedEmailExtendedPropertySetIdentifierString);
                var linkedMailMandantProp = message.SingleValueExtendedProperties?.FirstOrDefault(prop => prop.Id == _linkedMailMandantExtendedPropertySetIdentifierString);
                var linkedMailCodeProp = message.SingleValueExtendedProperties?.FirstOrDefault(prop => prop.Id == _linkedMailCodeExtendedPropertySetIdentifierString);

                MailAssignStatus assignStatus = MailAssignStatus.unassigned;
                if(assignedProp != null)
                {
                    switch(Convert.ToInt32(assignedProp.Value))
                    {
                        case (int)MailAssignStatus.unassigned:
                            assignStatus = MailAssignStatus.unassigned;
                            break;
                        case (int)MailAssignStatus.assignedToContact:
                            assignStatus = MailAssignStatus.assignedToContact;
                            break;
                        case (int)MailAssignStatus.assignedToProject:
                            assignStatus = MailAssignStatus.assignedToProject;
                            break;
                    }
                }

                MailboxContent entryOverview = new MailboxContent
                {
                    Id = message.Id,
                    IsRead = message.IsRead.GetValueOrDefault(),
                    Title = message.Subject,
                    Body = message.Body.Content,
                    Date = message.ReceivedDateTime.Value.UtcDateTime,
                    From = message.Sender?.EmailAddress.Address,
                    To = string.Join(";", message.ToRecipients.Select(to => to.EmailAddress.Address)),
                    Cc = string.Join(";", message.CcRecipients.Select(cc => cc.EmailAddress.Address)),
                    AssignStatus = assignStatus
                };

                if(linkedMailMandantProp != null && linkedMailCodeProp != null)
                {
                    entryOverview.ConvertedEMailTenant = Convert.ToInt32(linkedMailMandantProp.Value);
                    entryOverview.ConvertedEMailCode = Convert.ToInt32(linkedMailCodeProp.Value);
                }

                content.Add(entryOverview);
            }

            // Graph returns the count as a System.Text.Json JsonElement in AdditionalData, so it
            // is unboxed and read with GetInt32.
            object totalItemCount = 0;
            if (pageResult.AdditionalData != null)
                pageResult.AdditionalData.TryGetValue("@odata.count", out totalItemCount);

            return new PaginationList<MailboxContent>(content, page, ((System.Text.Json.JsonElement)totalItemCount).GetInt32());
        }

        /// <summary>
        /// Sends a patch that carries only IsRead, so no other message field is included in the
        /// update.
        /// </summary>
        public async Task SetMailRead(string mailFolderId, string mailId, bool read)
        {
            await _client.Users[_smtpAdress].Messages[mailId].Request()
                .UpdateAsync(new Message { Id = mailId, IsRead = read });
        }

        /// <summary>
        /// Writes the status as the decimal string of its enum value into the integer property that
        /// LoadMail reads and LoadFolderContent filters on. The patch contains only that property.
        /// </summary>
        public async Task SetMailAssignmentState(string mailFolderId, string mailId, MailAssignStatus state)
        {
            Message message = new Message { Id = mailId };
            message.SingleValueExtendedProperties = new MessageSingleValueExtendedPropertiesCollectionPage();
            message.SingleValueExtendedProperties.Add(new SingleValueLegacyExtendedProperty
            {
                Id = _assingedEmailExtendedPropertySetIdentifierString,
                Value = ((int)state).ToString()
            });
            await _client.Users[_smtpAdress].Messages[mailId].Request().UpdateAsync(message);
        }

        /// <summary>
        /// Writes tenant and code in one update so that readers, which require both properties, see
        /// the complete link this call sets.
        /// </summary>
        public async Task LinkMail(string mailFolderId, string mailId, int mandant, int mailCode)
        {
            Message message = new Message { Id = mailId };
            message.SingleValueExtendedProperties = new MessageSingleValueExtendedPropertiesCollectionPage();
            message.SingleValueExtendedProperties.Add(new SingleValueLegacyExtendedProperty
            {
                Id = _linkedMailMandantExtendedPropertySetIdentifierString,
                Value = mandant.ToString()
            });
            message.SingleValueExtendedProperties.Add(new SingleValueLegacyExtendedProperty
            {
                Id = _linkedMailCodeExtendedPropertySetIdentifierString,
                Value = mailCode.ToString()
            });
            await _client.Users[_smtpAdress].Messages[mailId].Request().UpdateAsync(message);
        }

        /// <summary>
        /// Checks access by fetching at most one message id. Any exception returns false, and so
        /// does a mailbox with no messages.
        /// </summary>
        public async Task<bool> TestMailboxAccess()
        {
            try
            {
                var result = await _client.Users[_smtpAdress].Messages
                    .Request()
                    .Select(msg => new { msg.Id })
                    .Top(1)
                    .GetAsync();

                return result.Any();
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
