// The back end's part, once: loads the connector through IMailClientProvider for one mailbox and
// runs each of its jobs there. dotnet run --project example -- <mailbox address> <refresh token>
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

// The mailbox address comes first and the refresh token second, and with fewer than two arguments
// the indexing throws IndexOutOfRangeException.
string address = args[0];
var config = new MailboxConfiguration
{
    SmtpAddress = address,
    // Expired at once, so the first request renews it with the refresh token.
    Configuration = JsonSerializer.Serialize(new FederatedExchangeAuthToken { RefreshToken = args[1] })
};
IMailClient client = await new FederatedExchangeMailClientProvider().GetMailClient(null, config);
await client.Initialize();
Console.WriteLine("TestMailboxAccess: " + await client.TestMailboxAccess());

var sent = await client.SendMail(new Mail
{
    Subject = "Example " + DateTime.Now.ToString("T"),
    Body = "Sent by the example.",
    ToRecipient = { address },
    CcRecipient = { "cc@example.com" },
    Attachments = { new Attachment { FileName = "notes.txt", Data = new MemoryStream(Encoding.UTF8.GetBytes("Notes")) } }
});
Console.WriteLine($"SendMail: Ok={sent.Ok} UID={sent.UID} {sent.ErrorMessage}");

// Sorting by Index puts the folders into the order the connector assigns, whatever order
// LoadFolders returns them in.
var folders = (await client.LoadFolders(null)).OrderBy(folder => folder.Index).ToList();
Console.WriteLine("LoadFolders: " + string.Join(", ", folders.Select(folder => $"{folder.Name} ({folder.FolderType}, {folder.UnreadItemsCount} unread)")));
// First throws InvalidOperationException when no folder has the Inbox type.
string inboxId = folders.First(folder => folder.FolderType == MailboxFolderType.Inbox).Id;
// Page size 10 and page 0, with no status or date filter; the next line reads inbox[0], which
// throws ArgumentOutOfRangeException on an empty Inbox.
var inbox = await client.LoadFolderContent(inboxId, 10, 0, null, null, null);
Console.WriteLine($"LoadFolderContent: {inbox.Count} of {inbox.TotalCount}, newest \"{inbox[0].Title}\" from {inbox[0].From}");
string mailId = inbox[0].Id;

// Reloads the same mail each time, so every job's output shows the state after the change just
// made.
async System.Threading.Tasks.Task Show(string job)
{
    var mail = (await client.LoadMail(new LoadMailRequest { UID = mailId, Type = LoadMailRequest.RequestType.Message })).Content;
    Console.WriteLine($"{job}: \"{mail.Title}\" to {mail.To}, cc {mail.Cc}, read {mail.IsRead}, {mail.AssignStatus}, link {mail.ConvertedEMailTenant}/{mail.ConvertedEMailCode}");
}
await Show("LoadMail as Message");
// Type is left at its default, Eml, the first enum member, so the result carries EmlFile rather
// than Content.
Console.WriteLine($"LoadMail as Eml: {(await client.LoadMail(new LoadMailRequest { UID = mailId })).EmlFile.Length} bytes");
await client.SetMailRead(inboxId, mailId, true);
await Show("SetMailRead");
await client.SetMailAssignmentState(inboxId, mailId, MailAssignStatus.assignedToContact);
await Show("SetMailAssignmentState");
await client.LinkMail(inboxId, mailId, 1, 42);
await Show("LinkMail");

// Filters on the status that SetMailAssignmentState just set, and passes DateTime.Today, today's
// midnight, as both date bounds.
var assigned = await client.LoadFolderContent(inboxId, 10, 0, new[] { MailAssignStatus.assignedToContact }, DateTime.Today, DateTime.Today);
Console.WriteLine($"LoadFolderContent assigned to a contact today: {assigned.TotalCount}");
// The UID comes from the SendMail result; the null-conditional prints an empty count when
// LoadSentMail returns null.
Console.WriteLine($"LoadSentMail: {(await client.LoadSentMail(new LoadMailRequest { UID = sent.UID }))?.EmlFile.Length} bytes");

// A one-hour meeting starting at this time tomorrow, with the mailbox itself as the only attendee.
await client.SendCalendarInvite(new Termin { Titel = "Meeting", Notiz = "Agenda", Ort = "Room 1", DatumVon = DateTime.Now.AddDays(1), DatumBis = DateTime.Now.AddDays(1).AddHours(1) },
    new[] { new Attendee { EmailAddress = address } });
Console.WriteLine($"SendCalendarInvite: the Inbox's newest is \"{(await client.LoadFolderContent(inboxId, 1, 0, null, null, null))[0].Title}\"");
// Nothing here writes the file; MailboxConfiguration.UpdateAsync is what saves the entity to that
// path.
Console.WriteLine($"Token written back to Mailboxes/{address}.json");
