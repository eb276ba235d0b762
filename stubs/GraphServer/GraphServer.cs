// Stand-in for the Microsoft Graph mail service and the sign-in token endpoint that the connector
// talks to: one in-memory store, written from the connector's calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Graph;
using MimeKit;

namespace GraphServer
{
    internal class Folder
    {
        public string Id { get; } = Guid.NewGuid().ToString("N");
        public string Name { get; init; }
        public string WellKnownName { get; init; }
        public List<Message> Messages { get; } = new List<Message>();
    }

    /// <summary>
    /// One mailbox, made on first use with the top-level folders below its root.
    /// </summary>
    internal class Mailbox
    {
        public string RootId { get; } = Guid.NewGuid().ToString("N");
        public List<Event> Events { get; } = new List<Event>();
        public List<Folder> Folders { get; } = new[] { "Inbox", "Drafts", "Sent Items", "Deleted Items", "Junk Email", "Outbox", "Archive" }
            .Select(name => new Folder { Name = name, WellKnownName = name.Replace(" ", "").ToLowerInvariant() }).ToList();

        public Folder Folder(string idOrWellKnownName)
        {
            return Folders.FirstOrDefault(folder => folder.Id == idOrWellKnownName || folder.WellKnownName.Equals(idOrWellKnownName, StringComparison.OrdinalIgnoreCase));
        }
    }

    public static class GraphServerApp
    {
        private const int FolderPageSize = 5;

        public static void Main(string[] args) => Build(args).Run();

        /// <summary>
        /// Builds the server; each "--refresh-token &lt;seed&gt;" argument is a refresh token that
        /// the token endpoint takes once.
        /// </summary>
        public static WebApplication Build(string[] args)
        {
            var refreshTokens = new HashSet<string>(args.Where((arg, index) => index > 0 && args[index - 1] == "--refresh-token"));
            var accessTokens = new Dictionary<string, DateTimeOffset>();
            var mailboxes = new Dictionary<string, Mailbox>(StringComparer.OrdinalIgnoreCase);
            Mailbox MailboxOf(string address) => mailboxes.TryGetValue(address, out var mailbox) ? mailbox : mailboxes[address] = new Mailbox();

            var app = WebApplication.CreateBuilder(args).Build();
            var gate = new SemaphoreSlim(1);
            // One request at a time works on the store; Graph requests need a current access token.
            app.Use(async (context, next) =>
            {
                await gate.WaitAsync();
                try
                {
                    string authorization = context.Request.Headers.Authorization.ToString();
                    if (context.Request.Path.StartsWithSegments("/v1.0") && !(authorization.StartsWith("Bearer ")
                        && accessTokens.TryGetValue(authorization["Bearer ".Length..], out var expiry) && expiry > DateTimeOffset.UtcNow))
                        await Error(401, "InvalidAuthenticationToken", "Access token is empty or invalid.").ExecuteAsync(context);
                    else
                        await next();
                }
                finally
                {
                    gate.Release();
                }
            });

            app.MapPost("/{tenant}/oauth2/v2.0/token", async (HttpRequest request) =>
            {
                var form = await request.ReadFormAsync();
                if (form["grant_type"] != "refresh_token" || !refreshTokens.Remove(form["refresh_token"].ToString()))
                    return Results.Json(new { error = "invalid_grant", error_description = "The refresh token is unknown or already used." }, statusCode: 400);
                string accessToken = Guid.NewGuid().ToString("N"), refreshToken = Guid.NewGuid().ToString("N");
                accessTokens[accessToken] = DateTimeOffset.UtcNow.AddHours(1);
                refreshTokens.Add(refreshToken);
                return Results.Json(new { token_type = "Bearer", access_token = accessToken, expires_in = 3600, refresh_token = refreshToken });
            });

            var user = app.MapGroup("/v1.0/users/{address}");

            user.MapGet("/mailFolders", (string address, HttpRequest request) =>
            {
                var mailbox = MailboxOf(address);
                int skip = Number(request, "$skip", 0);
                var page = new Dictionary<string, object> { ["value"] = mailbox.Folders.Skip(skip).Take(FolderPageSize).Select(folder => View(mailbox, folder)) };
                if (skip + FolderPageSize < mailbox.Folders.Count)
                    page["@odata.nextLink"] = $"{request.Scheme}://{request.Host}{request.Path}?$skip={skip + FolderPageSize}";
                return Json(page);
            });

            user.MapGet("/mailFolders/{folderId}", (string address, string folderId) =>
            {
                var mailbox = MailboxOf(address);
                var folder = mailbox.Folder(folderId);
                return folder == null ? NotFound() : Json(View(mailbox, folder));
            });

            user.MapGet("/messages", (string address, HttpRequest request) =>
                List(MailboxOf(address).Folders.SelectMany(folder => folder.Messages), request));

            user.MapGet("/mailFolders/{folderId}/messages", (string address, string folderId, HttpRequest request) =>
            {
                var folder = MailboxOf(address).Folder(folderId);
                return folder == null ? NotFound() : List(folder.Messages, request);
            });

            user.MapGet("/messages/{id}", (string address, string id, HttpRequest request) =>
            {
                var message = Find(MailboxOf(address), id);
                return message == null ? NotFound() : Json(View(message, request));
            });

            // Sets isRead and adds or replaces, by id, the extended properties that the patch names.
            user.MapPatch("/messages/{id}", async (string address, string id, HttpRequest request) =>
            {
                var patch = await Read<Message>(request);
                var message = Find(MailboxOf(address), id);
                if (message == null)
                    return NotFound();
                message.IsRead = patch.IsRead ?? message.IsRead;
                foreach (var property in patch.SingleValueExtendedProperties ?? new MessageSingleValueExtendedPropertiesCollectionPage())
                {
                    message.SingleValueExtendedProperties ??= new MessageSingleValueExtendedPropertiesCollectionPage();
                    message.SingleValueExtendedProperties.RemoveAll(stored => stored.Id.Equals(property.Id, StringComparison.OrdinalIgnoreCase));
                    message.SingleValueExtendedProperties.Add(property);
                }
                return Json(View(message, request));
            });

            user.MapGet("/messages/{id}/$value", (string address, string id) =>
            {
                var message = Find(MailboxOf(address), id);
                return message == null ? NotFound() : Results.Bytes(Mime(message), "message/rfc822");
            });

            // Creates a draft in Drafts; it has no sender until one is given.
            user.MapPost("/messages", async (string address, HttpRequest request) =>
                Results.Json(Deliver(MailboxOf(address), await Read<Message>(request), true, "drafts"), GraphJson.Options, statusCode: 201));

            user.MapPost("/sendMail", async (string address, HttpRequest request) =>
            {
                var sendMail = await Read<SendMailBody>(request);
                var message = sendMail.Message;
                var recipients = new[] { message.ToRecipients, message.CcRecipients, message.BccRecipients }
                    .SelectMany(list => list ?? Enumerable.Empty<Recipient>()).ToList();
                if (recipients.Any(recipient => !MailAddress.TryCreate(recipient.EmailAddress?.Address, out _)))
                    return Error(400, "ErrorInvalidRecipients", "At least one recipient is not valid.");
                if (message.Sender?.EmailAddress?.Address == null)
                    message.Sender = new Recipient { EmailAddress = new EmailAddress { Address = address } };
                foreach (var recipient in recipients)
                    Deliver(MailboxOf(recipient.EmailAddress.Address), message, false).SingleValueExtendedProperties = null;
                // Graph saves to Sent Items when saveToSentItems is omitted, but here only an
                // explicit true does, so a request without the flag leaves no copy in the sender's
                // mailbox.
                if (sendMail.SaveToSentItems == true)
                    Deliver(MailboxOf(address), message, true, "sentitems");
                return Results.StatusCode(202);
            });

            // Keeps the event and puts an invitation from the organizer into each attendee's Inbox.
            user.MapPost("/events", async (string address, HttpRequest request) =>
            {
                var calendarEvent = await Read<Event>(request);
                calendarEvent.Id = Guid.NewGuid().ToString("N");
                MailboxOf(address).Events.Add(calendarEvent);
                // Graph sends attendees a meeting request that they can accept or decline, but
                // this stub delivers a plain message with the event's subject and body instead.
                var invitation = new Message
                {
                    Subject = calendarEvent.Subject,
                    Body = calendarEvent.Body,
                    Sender = new Recipient { EmailAddress = new EmailAddress { Address = address } },
                    ToRecipients = calendarEvent.Attendees,
                    CcRecipients = new List<Recipient>()
                };
                foreach (var attendee in calendarEvent.Attendees ?? Enumerable.Empty<Attendee>())
                    Deliver(MailboxOf(attendee.EmailAddress.Address), invitation, false);
                return Results.Json(calendarEvent, GraphJson.Options, statusCode: 201);
            });

            return app;
        }

        private record SendMailBody(Message Message, bool? SaveToSentItems);

        private static async Task<T> Read<T>(HttpRequest request) => await request.ReadFromJsonAsync<T>(GraphJson.Options);

        private static int Number(HttpRequest request, string option, int fallback) => int.TryParse(request.Query[option], out int value) ? value : fallback;

        private static IResult Json(object value) => Results.Json(value, GraphJson.Options);

        private static IResult Error(int status, string code, string message) => Results.Json(new { error = new { code, message } }, statusCode: status);

        private static IResult NotFound() => Error(404, "ErrorItemNotFound", "The specified object was not found in the store.");

        private static Message Find(Mailbox mailbox, string id)
        {
            return mailbox.Folders.SelectMany(folder => folder.Messages).FirstOrDefault(message => message.Id == id);
        }

        private static Message Copy(Message message) => JsonSerializer.Deserialize<Message>(JsonSerializer.Serialize(message, GraphJson.Options), GraphJson.Options);

        /// <summary>
        /// Stores a new copy of the message, received now, in the mailbox's folder.
        /// </summary>
        private static Message Deliver(Mailbox mailbox, Message message, bool isRead, string folder = "inbox")
        {
            var copy = Copy(message);
            copy.Id = Guid.NewGuid().ToString("N");
            copy.IsRead = isRead;
            copy.ReceivedDateTime = DateTimeOffset.UtcNow;
            mailbox.Folder(folder).Messages.Add(copy);
            return copy;
        }

        private static MailFolder View(Mailbox mailbox, Folder folder)
        {
            // Graph's mail folder also carries totalItemCount and childFolderCount, but this view
            // fills only the id, name, parent and unread count.
            return new MailFolder { Id = folder.Id, DisplayName = folder.Name, ParentFolderId = mailbox.RootId, UnreadItemCount = folder.Messages.Count(message => message.IsRead != true) };
        }

        /// <summary>
        /// The message as Graph answers it: no attachments, and only the extended properties that
        /// $expand names.
        /// </summary>
        private static Message View(Message message, HttpRequest request)
        {
            var view = Copy(message);
            view.Attachments = null;
            string expand = request.Query["$expand"];
            var ids = expand == null ? new List<string>() : Regex.Matches(expand, "'((?:[^']|'')*)'").Select(match => match.Groups[1].Value.Replace("''", "'")).ToList();
            view.SingleValueExtendedProperties?.RemoveAll(property => !ids.Contains(property.Id, StringComparer.OrdinalIgnoreCase));
            return view;
        }

        /// <summary>
        /// Newest first, with $filter, $skip, $top and $count=true.
        /// </summary>
        private static IResult List(IEnumerable<Message> messages, HttpRequest request)
        {
            string filter = request.Query["$filter"];
            var matches = messages.Where(filter == null ? (message => true) : MessageFilter.Parse(filter)).OrderByDescending(message => message.ReceivedDateTime).ToList();
            // Unlike Graph, no @odata.nextLink is added even when more messages match, so paging
            // works only through an explicit $skip.
            var page = new Dictionary<string, object> { ["value"] = matches.Skip(Number(request, "$skip", 0)).Take(Number(request, "$top", 10)).Select(message => View(message, request)) };
            if (request.Query["$count"] == "true")
                page["@odata.count"] = matches.Count;
            return Json(page);
        }

        private static byte[] Mime(Message message)
        {
            IEnumerable<MailboxAddress> Addresses(IEnumerable<Recipient> recipients) =>
                (recipients ?? Enumerable.Empty<Recipient>()).Select(recipient => MailboxAddress.Parse(recipient.EmailAddress.Address));

            var mime = new MimeMessage { Subject = message.Subject ?? "", Date = message.ReceivedDateTime ?? DateTimeOffset.UtcNow };
            mime.From.AddRange(Addresses(message.Sender == null ? null : new[] { message.Sender }));
            mime.To.AddRange(Addresses(message.ToRecipients));
            mime.Cc.AddRange(Addresses(message.CcRecipients));
            var body = new BodyBuilder();
            if (message.Body?.ContentType == BodyType.Html)
                body.HtmlBody = message.Body.Content;
            else
                body.TextBody = message.Body?.Content ?? "";
            foreach (var attachment in message.Attachments ?? new MessageAttachmentsCollectionPage())
                body.Attachments.Add(new MimePart(ContentType.Parse(attachment.ContentType ?? "application/octet-stream"))
                {
                    FileName = attachment.Name,
                    Content = new MimeContent(new MemoryStream(attachment.ContentBytes)),
                    ContentTransferEncoding = ContentEncoding.Base64
                });
            mime.Body = body.ToMessageBody();
            using var stream = new MemoryStream();
            mime.WriteTo(stream);
            return stream.ToArray();
        }
    }
}
