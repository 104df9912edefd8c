/*
 * Sends a mail through System.Net.Mail with the SMTP settings kept in the host's config tree
 * (EnovaMailConfig). The sender, server and port must be set before SendMail.
 */
using System.IO;
using System.Net;
using System.Net.Mail;
using Soneta.Business;

namespace DorbeNor.Enova.ImportZLA
{
    public class EnovaMail
    {
        /// <summary>
        /// The Add methods build up this one message and SendMail sends it. Attachment streams are
        /// read only when Send runs, so the caller must keep them open and positioned until then.
        /// </summary>
        private readonly MailMessage message = new MailMessage();
        private readonly EnovaMailConfig config;

        public EnovaMail(Session session)
        {
            // Only the config object is kept here. Nadawca, Serwer and the other settings are read
            // through its getters inside SendMail, so a change saved after construction still
            // applies.
            config = new EnovaMailConfig(session);
        }

        /// <summary>One address or several separated by commas.</summary>
        public void AddTo(string to) => message.To.Add(to);

        public void AddSubject(string subject) => message.Subject = subject;

        public void AddAttachment(Stream stream, string name) => message.Attachments.Add(new Attachment(stream, name));

        public void AddBody(string body) => message.Body = body;

        public void SendMail()
        {
            // MailAddress throws when Nadawca is unset (null) or not a valid address, so nothing
            // is sent without a sender.
            message.From = new MailAddress(config.Nadawca);
            using var client = new SmtpClient(config.Serwer, config.Port) { EnableSsl = config.Ssl };
            // Without a user name the mail goes out unauthenticated and Haslo is not used.
            if (!string.IsNullOrEmpty(config.Uzytkownik))
            {
                client.Credentials = new NetworkCredential(config.Uzytkownik, config.Haslo);
            }
            // Send blocks until the server takes the message and throws SmtpException on failure.
            // The message is not cleared, so calling SendMail again sends it again to the same
            // recipients.
            client.Send(message);
        }
    }

    public class EnovaMailConfig : EnovaConfig
    {
        public EnovaMailConfig(ISessionable sessionable) : base(sessionable, "DorbeNor", "Mail")
        {
        }

        public string Serwer
        {
            get => GetValue<string>(nameof(Serwer), null);
            set => SetValue(nameof(Serwer), value);
        }

        public int Port
        {
            // Port 25 is the standard SMTP port and is used until a port has been saved.
            get => GetValue(nameof(Port), 25);
            set => SetValue(nameof(Port), value);
        }

        public bool Ssl
        {
            get => GetValue(nameof(Ssl), false);
            set => SetValue(nameof(Ssl), value);
        }

        public string Nadawca
        {
            get => GetValue<string>(nameof(Nadawca), null);
            set => SetValue(nameof(Nadawca), value);
        }

        public string Uzytkownik
        {
            get => GetValue<string>(nameof(Uzytkownik), null);
            set => SetValue(nameof(Uzytkownik), value);
        }

        public string Haslo
        {
            get => GetValue<string>(nameof(Haslo), null);
            set => SetValue(nameof(Haslo), value);
        }
    }
}
