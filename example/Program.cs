// The back end's part, once: loads the connector through IMailClientProvider for one mailbox and
// runs each of its jobs on that mailbox.
// dotnet run --project example -- <mailbox address> <refresh token>
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using valmetra.Standard.Base.Enums;
using valmetra.Standard.Global.Entities.CRM;
using valmetra.Standard.Global.Entities.Mail;
using valmetra.Standard.MailServices.Common;
using valmetra.Standard.MailServices.FederatedExchange;

string address = args[0];
var config = new MailboxConfiguration
{
    SmtpAddress = address,
    // Expired at once, so the first request renews it with the refresh token.
    Configuration = JsonSerializer.Serialize(new FederatedExchangeAuthToken { RefreshToken = args[1], LastRefresh = DateTime.MinValue })
};
IMailClientProvider provider = new FederatedExchangeMailClientProvider();
IMailClient client = await provider.GetMailClient(null, config);
await client.Initialize();

Console.WriteLine("TestMailboxAccess: " + await client.TestMailboxAccess());

var sent = await client.SendMail(new Mail
{
    Subject = "Example " + DateTime.Now.ToString("T"),
    Body = "Sent by the example.",
    SenderMailbox = address,
    ToRecipient = { address },
    CcRecipient = { "cc@example.com" },
    Attachments = { new Attachment { FileName = "notes.txt", ContentType = "text/plain", Data = new MemoryStream(Encoding.UTF8.GetBytes("Some notes.")) } }
});
Console.WriteLine($"SendMail: Ok={sent.Ok} UID={sent.UID} {sent.ErrorMessage}");

var folders = (await client.LoadFolders(null)).OrderBy(folder => folder.Index).ToList();
Console.WriteLine("LoadFolders: " + string.Join(", ", folders.Select(folder => $"{folder.Name} ({folder.FolderType}, {folder.UnreadItemsCount} unread)")));
string inboxId = folders.First(folder => folder.FolderType == MailboxFolderType.Inbox).Id;

var inbox = await client.LoadFolderContent(inboxId, 10, 0, null, null, null);
Console.WriteLine($"LoadFolderContent: {inbox.Count} of {inbox.TotalCount} in the Inbox, newest \"{inbox[0].Title}\" from {inbox[0].From}");
string mailId = inbox[0].Id;

async System.Threading.Tasks.Task ShowMail(string job)
{
    var mail = (await client.LoadMail(new LoadMailRequest { UID = mailId, Type = LoadMailRequest.RequestType.Message })).Content;
    Console.WriteLine($"{job}: \"{mail.Title}\" to {mail.To}, cc {mail.Cc}, read {mail.IsRead}, {mail.AssignStatus}, link {mail.ConvertedEMailTenant}/{mail.ConvertedEMailCode}");
}

await ShowMail("LoadMail as Message");
var eml = await client.LoadMail(new LoadMailRequest { UID = mailId, Type = LoadMailRequest.RequestType.Eml });
Console.WriteLine($"LoadMail as Eml: {eml.EmlFile.Length} bytes, attachment included: {Encoding.UTF8.GetString(eml.EmlFile).Contains("notes.txt")}");
await client.SetMailRead(inboxId, mailId, true);
await ShowMail("SetMailRead");
await client.SetMailAssignmentState(inboxId, mailId, MailAssignStatus.assignedToContact);
await ShowMail("SetMailAssignmentState");
await client.LinkMail(inboxId, mailId, 1, 42);
await ShowMail("LinkMail");

var assigned = await client.LoadFolderContent(inboxId, 10, 0, new[] { MailAssignStatus.assignedToContact }, DateTime.Today, DateTime.Today);
Console.WriteLine($"LoadFolderContent assigned to a contact today: {assigned.TotalCount}, " + string.Join(", ", assigned.Select(mail => mail.Id == mailId ? "the mail above" : mail.Id)));

var sentCopy = await client.LoadSentMail(new LoadMailRequest { UID = sent.UID });
Console.WriteLine($"LoadSentMail: {sentCopy?.EmlFile.Length} bytes of EML from Sent Items");

await client.SendCalendarInvite(new Termin { Titel = "Example meeting", Notiz = "Agenda", Ort = "Room 1", DatumVon = DateTime.Now.AddDays(1), DatumBis = DateTime.Now.AddDays(1).AddHours(1) },
    new[] { new Attendee { EmailAddress = address, DisplayName = "Me" } });
inbox = await client.LoadFolderContent(inboxId, 1, 0, null, null, null);
Console.WriteLine($"SendCalendarInvite: the Inbox's newest is now \"{inbox[0].Title}\"");
Console.WriteLine($"Token written back to Mailboxes/{address}.json");
