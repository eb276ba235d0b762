using System;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using valmetra.Standard.Global.Entities.Base;

namespace valmetra.Standard.Global.Entities.Base
{
    /// <summary>
    /// Who a change is made for.
    /// </summary>
    public class RequestInfos
    {
        public int BenutzerCode { get; set; }
    }
}

namespace valmetra.Standard.Global.Entities.Mail
{
    /// <summary>
    /// One mailbox bound to a connector; Configuration holds the connector's own settings.
    /// </summary>
    public class MailboxConfiguration
    {
        public string SmtpAddress { get; set; }
        public string Configuration { get; set; }
        public int BenutzerCode { get; set; }

        /// <summary>
        /// Saves the entity as JSON in Mailboxes/&lt;SmtpAddress&gt;.json under the working
        /// directory.
        /// </summary>
        public async Task UpdateAsync(RequestInfos requestInfos)
        {
            Directory.CreateDirectory("Mailboxes");
            await File.WriteAllTextAsync(Path.Combine("Mailboxes", SmtpAddress + ".json"), JsonSerializer.Serialize(this));
        }
    }
}

namespace valmetra.Standard.Global.Entities.CRM
{
    /// <summary>
    /// An appointment.
    /// </summary>
    public class Termin
    {
        public string Titel { get; set; }
        public string Notiz { get; set; }
        public DateTime DatumVon { get; set; }
        public DateTime DatumBis { get; set; }
        public string Ort { get; set; }
    }
}
