using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using GraphServer;
using Microsoft.AspNetCore.Builder;
using valmetra.Standard.Base;
using valmetra.Standard.Base.Enums;
using valmetra.Standard.Global.Entities.CRM;
using valmetra.Standard.Global.Entities.Mail;
using valmetra.Standard.Global.Mail;
using valmetra.Standard.Global.Structures;
using valmetra.Standard.MailServices.Common;
using Xunit;

namespace valmetra.Standard.MailServices.FederatedExchange.Tests
{
    /// <summary>
    /// The stand-in server on a free loopback port, with the settings pointed at it.
    /// </summary>
    public class GraphServerFixture : IAsyncLifetime
    {
        private WebApplication _server;
        /// <summary>
        /// Counter behind NextSeed; Interlocked.Increment keeps the numbers distinct even when
        /// calls come from parallel threads.
        /// </summary>
        private int _seed;

        /// <summary>
        /// Hands out seed1, seed2 and so on, one per call for the life of the fixture; only seed1
        /// to seed50 are passed to the server as refresh tokens.
        /// </summary>
        public string NextSeed() => "seed" + Interlocked.Increment(ref _seed);

        public async Task InitializeAsync()
        {
            // Builds one argument pair such as --refresh-token seed7 for each of the 50 seeds.
            var seeds = Enumerable.Range(1, 50).SelectMany(seed => new[] { "--refresh-token", "seed" + seed });
            // Port 0 lets the operating system pick a free port, so runs never clash over a fixed
            // one.
            _server = GraphServerApp.Build(new[] { "--urls", "http://127.0.0.1:0" }.Concat(seeds).ToArray());
            await _server.StartAsync();
            // Set only after StartAsync, because only then does the server's URL list carry the
            // port actually bound instead of 0.
            Environment.SetEnvironmentVariable("FEDERATED_EXCHANGE_LOGIN_URL", _server.Urls.First());
            Environment.SetEnvironmentVariable("FEDERATED_EXCHANGE_GRAPH_URL", _server.Urls.First() + "/v1.0");
        }

        public Task DisposeAsync() => _server.StopAsync();
    }

    public class MailClientTests(GraphServerFixture server) : IClassFixture<GraphServerFixture>
    {
        /// <summary>
        /// The Configuration field holds the serialized token. The default LastRefresh is
        /// DateTime.MinValue, so the bearer token counts as long expired and the client's first
        /// call must renew it through the refresh token. ExpiresIn is 3600 seconds, the hour that
        /// the five-minute test below counts against.
        /// </summary>
        private static MailboxConfiguration Config(string refreshToken, DateTime lastRefresh = default, string bearerToken = null) => new MailboxConfiguration
        {
            SmtpAddress = Guid.NewGuid().ToString("N") + "@example.com",
            Configuration = JsonSerializer.Serialize(new FederatedExchangeAuthToken { RefreshToken = refreshToken, LastRefresh = lastRefresh, ExpiresIn = 3600, BearerToken = bearerToken })
        };

        /// <summary>
        /// After the client has renewed, this shows the bearer and refresh tokens it wrote back
        /// into the configuration.
        /// </summary>
        private static FederatedExchangeAuthToken Token(MailboxConfiguration config) => JsonSerializer.Deserialize<FederatedExchangeAuthToken>(config.Configuration);

        private static Task<IMailClient> Client(MailboxConfiguration config) => new FederatedExchangeMailClientProvider().GetMailClient(null, config);

        private async Task<(IMailClient Client, string Address, MailboxConfiguration Config)> Mailbox()
        {
            // A new seed per mailbox, so each starts from a refresh token that no other mailbox
            // has exchanged.
            var config = Config(server.NextSeed());
            return (await Client(config), config.SmtpAddress, config);
        }

        private async Task<(IMailClient Client, string Id, MailboxConfiguration Config)> MailboxWithOneMail()
        {
            var (client, address, config) = await Mailbox();
            // The mailbox mails itself and then takes the first inbox entry, which is the mail
            // just sent, since the inbox lists newest first.
            await client.SendMail(MailTo(address));
            return (client, (await Inbox(client)).First().Id, config);
        }

        private static HttpClient Graph(MailboxConfiguration config)
        {
            // The trailing slash makes relative paths such as messages resolve under the user's
            // path instead of replacing its last segment. The bearer token is there only once the
            // client has renewed it, so call this after the client has made a request.
            var http = new HttpClient { BaseAddress = new Uri($"{FederatedExchangeMailClientProvider.GraphUrl}/users/{config.SmtpAddress}/") };
            http.DefaultRequestHeaders.Add("Authorization", "Bearer " + Token(config).BearerToken);
            return http;
        }

        private static Mail MailTo(string address, string subject = "Hello") => new Mail { Subject = subject, Body = "Body", ToRecipient = { address } };

        /// <summary>
        /// Two mails to a page; the page index counts from 0, as the paging test shows.
        /// </summary>
        private static Task<PaginationList<MailboxContent>> Inbox(IMailClient client, int page = 0, MailAssignStatus[] statuses = null, DateTime? from = null, DateTime? to = null) =>
            client.LoadFolderContent("inbox", 2, page, statuses, from, to);

        private static async Task<MailboxContent> Load(IMailClient client, string id) => (await client.LoadMail(new LoadMailRequest { UID = id, Type = LoadMailRequest.RequestType.Message })).Content;

        /// <summary>
        /// Without a Type the request gives back the raw EML bytes rather than parsed content.
        /// </summary>
        private static async Task<string> Eml(IMailClient client, string id) => Encoding.UTF8.GetString((await client.LoadMail(new LoadMailRequest { UID = id })).EmlFile);

        [Fact]
        public async Task ProviderClients_TestTheirOwnMailbox_FalseWhenEmpty()
        {
            var (a, aAddress, _) = await Mailbox();
            var (b, _, _) = await Mailbox();
            // A's inbox is still empty, so the access test reports false; once B's mail has
            // arrived it reports true.
            Assert.False(await a.TestMailboxAccess());
            await b.SendMail(MailTo(aAddress));
            Assert.True(await a.TestMailboxAccess());
        }

        [Fact]
        public async Task SendMail_DeliversToEachRecipient()
        {
            var (a, aAddress, _) = await Mailbox();
            var (c, cAddress, _) = await Mailbox();
            var mail = MailTo("b@example.com");
            mail.CcRecipient.Add(cAddress);
            Assert.True((await a.SendMail(mail)).Ok);
            var received = (await Inbox(c)).Single();
            Assert.Equal(("Hello", aAddress, "b@example.com", cAddress), (received.Title, received.From, received.To, received.Cc));
        }

        [Fact]
        public async Task SendMail_InvalidRecipient_GivesAddressException()
        {
            // The failed send is reported in the result, with the address problem as an
            // AddressException, rather than thrown.
            var result = await (await Mailbox()).Client.SendMail(MailTo("not an address"));
            Assert.False(result.Ok);
            Assert.IsType<AddressException>(result.Exception);
        }

        [Fact]
        public async Task SendMail_LeavesOutAttachmentsWithoutFileName_AndNamesByTheFilePart()
        {
            var (client, address, _) = await Mailbox();
            var mail = MailTo(address);
            // No Name, so the file part of the path, report.txt, becomes the attachment name.
            mail.Attachments.Add(new Attachment { FileName = "/tmp/report.txt", Data = new MemoryStream(new byte[] { 1 }) });
            // Name wins over the file part: the attachment is named.bin, not data.bin.
            mail.Attachments.Add(new Attachment { FileName = "/tmp/data.bin", Name = "named.bin", Data = new MemoryStream(new byte[] { 2 }) });
            // A Name but no FileName, so this attachment is left out of the sent mail entirely.
            mail.Attachments.Add(new Attachment { Name = "unnamed.txt", Data = new MemoryStream(new byte[] { 3 }) });
            await client.SendMail(mail);
            string eml = await Eml(client, (await Inbox(client)).Single().Id);
            Assert.Contains("filename=report.txt", eml);
            Assert.Contains("filename=named.bin", eml);
            Assert.DoesNotContain("unnamed.txt", eml);
        }

        [Fact]
        public async Task LoadSentMail_FindsTheSentCopyByUid_NullForAnUnknownUid()
        {
            var client = (await Mailbox()).Client;
            var sent = await client.SendMail(MailTo("b@example.com", "Sent subject"));
            // The UID from SendMail's result finds the sent copy; a random GUID finds nothing and
            // gives null rather than throwing.
            Assert.Contains("Subject: Sent subject", Encoding.UTF8.GetString((await client.LoadSentMail(new LoadMailRequest { UID = sent.UID })).EmlFile));
            Assert.Null(await client.LoadSentMail(new LoadMailRequest { UID = Guid.NewGuid().ToString() }));
        }

        [Fact]
        public async Task LoadMail_AsEmlAndAsMessage()
        {
            var (client, id, config) = await MailboxWithOneMail();
            Assert.Contains("Subject: Hello", await Eml(client, id));
            var content = await Load(client, id);
            Assert.Equal(("Hello", "Body", config.SmtpAddress, false), (content.Title, content.Body, content.To, content.IsRead));

            // A draft has no sender yet.
            using var http = Graph(config);
            // Posted straight to the server, so it is created as a draft without going through the
            // client's SendMail.
            var draft = new { subject = "Draft", body = new { content = "" }, toRecipients = new object[0], ccRecipients = new object[0] };
            var draftId = (await (await http.PostAsJsonAsync("messages", draft)).Content.ReadFromJsonAsync<JsonElement>()).GetProperty("id").GetString();
            Assert.Null((await Load(client, draftId)).From);
            // Both the single load and the folder listing must cope with the missing sender;
            // Single holds because the mail sent earlier went to the inbox, leaving only this
            // draft.
            Assert.Null((await client.LoadFolderContent("drafts", 9, 0, null, null, null)).Single().From);
        }

        [Fact]
        public async Task LoadFolders_ReadsEveryPage_AndMarksTheWellKnownFolders()
        {
            // ToDictionary throws on a duplicate name, so each folder must come back exactly once
            // across all pages. Inbox sorts first with index -2 and Sent Items next with -1, while
            // Drafts, Deleted Items and other folders stay at 0.
            var folders = (await (await Mailbox()).Client.LoadFolders(null)).ToDictionary(folder => folder.Name, folder => (folder.FolderType, folder.Index));
            Assert.Equal((MailboxFolderType.Standard, 0), folders["Archive"]);
            Assert.Equal((MailboxFolderType.Inbox, -2), folders["Inbox"]);
            Assert.Equal((MailboxFolderType.Sent, -1), folders["Sent Items"]);
            Assert.Equal((MailboxFolderType.Draft, 0), folders["Drafts"]);
            Assert.Equal((MailboxFolderType.Deleted, 0), folders["Deleted Items"]);
        }

        [Fact]
        public async Task LoadFolderContent_GivesOnePageNewestFirst_WithTheTotalCount()
        {
            var (client, address, _) = await Mailbox();
            foreach (var subject in new[] { "first", "second", "third" })
                await client.SendMail(MailTo(address, subject));
            // Three mails at two per page, newest first: page 0 holds third and second, page 1
            // holds only first, and TotalCount still counts all three.
            var page = await Inbox(client, 1);
            Assert.Equal((1, 3, "first"), (page.Page, page.TotalCount, page.Single().Title));
        }

        [Fact]
        public async Task LoadFolderContent_FiltersByAssignmentStatusAndDate()
        {
            var (client, address, _) = await Mailbox();
            foreach (var status in new[] { "none", "unassigned", "assignedToContact", "assignedToProject" })
            {
                await client.SendMail(MailTo(address, status));
                // Each subject that parses as a MailAssignStatus becomes the status of the mail
                // just sent, which is the newest in the inbox.
                if (Enum.TryParse(status, out MailAssignStatus value))
                    await client.SetMailAssignmentState("inbox", (await Inbox(client)).First().Id, value);
            }
            async Task<string> Titles(DateTime? from, DateTime? to, params MailAssignStatus[] statuses) =>
                string.Join(",", (await client.LoadFolderContent("inbox", 9, 0, statuses, from, to)).Select(mail => mail.Title).Order());

            // The none mail comes back under unassigned, together with the mail set to unassigned.
            Assert.Equal("none,unassigned", await Titles(null, null, MailAssignStatus.unassigned));
            // dateTo takes in its whole day; the date bounds hold for every status.
            Assert.Equal("assignedToContact,assignedToProject", await Titles(DateTime.Today, DateTime.Today, MailAssignStatus.assignedToContact, MailAssignStatus.assignedToProject));
            // A start date of tomorrow leaves out every mail sent today, whatever its status.
            Assert.Equal("", await Titles(DateTime.Today.AddDays(1), null, MailAssignStatus.assignedToContact, MailAssignStatus.assignedToProject));
        }

        [Fact]
        public async Task SetMailRead_MarksTheMailRead()
        {
            var (client, id, _) = await MailboxWithOneMail();
            // The flag is checked through a fresh load rather than taken from the call's result.
            await client.SetMailRead("inbox", id, true);
            Assert.True((await Load(client, id)).IsRead);
        }

        [Fact]
        public async Task SetMailAssignmentState_OverwritesTheStatus()
        {
            var (client, id, _) = await MailboxWithOneMail();
            // The status is set twice, and only the later value may be read back.
            await client.SetMailAssignmentState("inbox", id, MailAssignStatus.assignedToProject);
            await client.SetMailAssignmentState("inbox", id, MailAssignStatus.assignedToContact);
            Assert.Equal(MailAssignStatus.assignedToContact, (await Load(client, id)).AssignStatus);
        }

        [Fact]
        public async Task LinkMail_IsReadOnlyAsAPair()
        {
            var (client, id, config) = await MailboxWithOneMail();
            using var http = Graph(config);
            // Sets only the tenant property, straight on the server; with only that half of the
            // pair present, the load must report no tenant at all.
            var tenantOnly = new { singleValueExtendedProperties = new[] { new { id = "String {20b5c09f-7cad-44c6-1111-222be1a08546} Name ValmetraMailMandant", value = "3" } } };
            (await http.PatchAsJsonAsync("messages/" + id, tenantOnly)).EnsureSuccessStatusCode();
            Assert.Null((await Load(client, id)).ConvertedEMailTenant);

            // LinkMail writes tenant 3 and code 42 together, and both come back.
            await client.LinkMail("inbox", id, 3, 42);
            var content = await Load(client, id);
            Assert.Equal((3, 42), (content.ConvertedEMailTenant, content.ConvertedEMailCode));
        }

        [Fact]
        public async Task SendCalendarInvite_PutsTheInvitationIntoTheAttendeesInbox()
        {
            var (a, aAddress, _) = await Mailbox();
            var (b, bAddress, _) = await Mailbox();
            var meeting = new Termin { Titel = "Planning", Notiz = "Agenda", DatumVon = DateTime.Now, DatumBis = DateTime.Now.AddHours(1) };
            // The invitation must show up in B's inbox as an ordinary mail, whose title, body and
            // sender are compared with the meeting and A's address.
            await a.SendCalendarInvite(meeting, new[] { new Attendee { EmailAddress = bAddress } });
            var invitation = (await Inbox(b)).Single();
            Assert.Equal(("Planning", "Agenda", aAddress), (invitation.Title, invitation.Body, invitation.From));
        }

        [Fact]
        public async Task TokenRenewal_WritesBackAConfigurationThatWorks_AndRefusesTheExchangedToken()
        {
            string seed = server.NextSeed();
            var config = Config(seed);
            // The first use renews the seed token and writes the configuration to
            // Mailboxes/<address>.json, relative to the working directory.
            await (await Client(config)).LoadFolders(null);
            var written = JsonSerializer.Deserialize<MailboxConfiguration>(File.ReadAllText($"Mailboxes/{config.SmtpAddress}.json"));
            // A new client built from the refresh token that was written back works, so renewal
            // hands back a usable refresh token.
            Assert.NotEmpty(await (await Client(Config(Token(written).RefreshToken))).LoadFolders(null));
            // The seed was exchanged in the first renewal and is now refused, which LoadFolders
            // surfaces as AuthException.
            await Assert.ThrowsAsync<AuthException>(async () => await (await Client(Config(seed))).LoadFolders(null));
        }

        [Fact]
        public async Task Token_IsReusedWhileFiveMinutesRemain_AndRenewedBelow()
        {
            var (client, _, config) = await Mailbox();
            await client.LoadFolders(null);
            // With ExpiresIn at 3600, a LastRefresh 54 minutes back leaves 6 minutes, so the next
            // call reuses the bearer token and never touches the unknown refresh token. A
            // LastRefresh 56 minutes back leaves 4 minutes, so the client renews and writes a new
            // refresh token into that configuration.
            var token = Token(config);
            // An unknown refresh token fails any renewal.
            await (await Client(Config("unknown", DateTime.Now.AddMinutes(-54), token.BearerToken))).LoadFolders(null);
            var renewed = Config(token.RefreshToken, DateTime.Now.AddMinutes(-56), token.BearerToken);
            await (await Client(renewed)).LoadFolders(null);
            Assert.NotEqual(token.RefreshToken, Token(renewed).RefreshToken);
        }

        [Fact]
        public async Task FailedRenewal_ThrowsAuthException_SoTestMailboxAccessIsFalseAndSendMailNotOk()
        {
            // The default LastRefresh forces a renewal on first use, and the unknown refresh token
            // makes that renewal fail.
            var client = await Client(Config("unknown"));
            await Assert.ThrowsAsync<AuthException>(() => client.LoadFolders(null));
            // TestMailboxAccess turns the same failure into false, and SendMail returns it in its
            // result instead of throwing.
            Assert.False(await client.TestMailboxAccess());
            Assert.IsType<AuthException>((await client.SendMail(MailTo("b@example.com"))).Exception);
        }
    }
}
