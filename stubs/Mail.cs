// Stand-in for the platform's e-mail (host): the mail account setting, users' contacts and the
// mail utility, which really sends over SMTP (System.Net.Mail) to the account's host and port.
// Not the product's code; only what src/ calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Text;
using Kingdee.BOS;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core.Msg;
using Kingdee.BOS.Orm.DataEntity;
using Newtonsoft.Json;

namespace Kingdee.BOS.Core.Msg
{
    public enum EmailSendType { Smtp }

    /// <summary>One mail to send and the account to send it with.</summary>
    public class EmailMessageInfo
    {
        public string From { get; set; }
        public string FromName { get; set; }
        public string SmtpHost { get; set; }
        public int SmtpPort { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        /// <summary>Whether Password is still enciphered; the stand-in keeps passwords plain.</summary>
        public bool PwdDecode { get; set; }
        public EmailSendType SendType { get; set; }
        /// <summary>More settings of the account, as JSON.</summary>
        public string Parameters { get; set; }
        public List<string> To { get; set; } = new List<string>();
        /// <summary>The receivers get a blind copy and do not see each other.</summary>
        public bool IsMailBCC { get; set; }
        public string Subject { get; set; }
        public string Body { get; set; }
        /// <summary>Files to attach, by full path.</summary>
        public List<string> Attachments { get; set; }
        /// <summary>Contents to attach, by file name.</summary>
        public Dictionary<string, Stream> AttachmentStream { get; set; }
    }
}

namespace Kingdee.BOS.Contracts
{
    public interface ISendMailService
    {
        /// <summary>The contacts of the users that can receive (not departed), in the order given.</summary>
        List<UserContactInfo> GetUserContacts(Context ctx, List<long> userIds);

        /// <summary>The account that the workflow's mails go out with; null when none is set.</summary>
        EmailMessageInfo GetEmailMessageInfoByWfVirtualByDB(Context ctx, long senderId, DynamicObject systemParameter);
    }
}

namespace Kingdee.BOS.Util
{
    public static class MailUtils
    {
        /// <summary>Sends the mail over SMTP; throws what the server or the network answers.</summary>
        public static void Sendmail(EmailMessageInfo info)
        {
            using (var mail = new MailMessage())
            {
                mail.From = new MailAddress(info.From, info.FromName ?? string.Empty, Encoding.UTF8);
                foreach (var address in (info.To ?? new List<string>()).Where(a => !string.IsNullOrWhiteSpace(a)))
                {
                    if (info.IsMailBCC) mail.Bcc.Add(address);
                    else mail.To.Add(address);
                }
                mail.Subject = info.Subject ?? string.Empty;
                mail.SubjectEncoding = Encoding.UTF8;
                mail.Body = info.Body ?? string.Empty;
                mail.BodyEncoding = Encoding.UTF8;
                mail.IsBodyHtml = true;
                foreach (var path in info.Attachments ?? new List<string>())
                {
                    mail.Attachments.Add(new Attachment(path));
                }
                foreach (var pair in info.AttachmentStream ?? new Dictionary<string, Stream>())
                {
                    mail.Attachments.Add(new Attachment(pair.Value, pair.Key));
                }
                using (var client = new SmtpClient(info.SmtpHost, info.SmtpPort))
                {
                    client.DeliveryMethod = SmtpDeliveryMethod.Network;
                    client.Timeout = global::Host.Mail.TimeoutMilliseconds;
                    if (!string.IsNullOrEmpty(info.UserName))
                    {
                        client.Credentials = new NetworkCredential(info.UserName, info.Password);
                    }
                    try
                    {
                        client.Send(mail);
                    }
                    catch (SmtpException ex) when (ex.InnerException != null)
                    {
                        // What the network answered (refused, unreachable ...) is named in the message.
                        throw new SmtpException(ex.StatusCode, ex.Message + " " + ex.InnerException.Message);
                    }
                }
                global::Host.Mail.Record(new global::Host.SentMail
                {
                    SmtpHost = info.SmtpHost,
                    SmtpPort = info.SmtpPort,
                    From = info.From,
                    To = mail.To.Select(a => a.Address).ToList(),
                    Bcc = mail.Bcc.Select(a => a.Address).ToList(),
                    Subject = mail.Subject,
                    Body = mail.Body,
                    Attachments = mail.Attachments.Select(a => a.Name).ToList(),
                });
            }
        }
    }

    public static class PathUtils
    {
        /// <summary>The full path of a file in a folder under the application's directory.</summary>
        public static string GetPhysicalPath(string folder, string fileName)
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, folder, fileName);
        }

        /// <summary>The name with each character that a file name cannot hold (on any system) replaced by '_'.</summary>
        public static string GetValidFileName(string fileName)
        {
            var invalid = Path.GetInvalidFileNameChars().Concat("\\/:*?\"<>|").ToArray();
            return new string((fileName ?? string.Empty).Select(c => invalid.Contains(c) ? '_' : c).ToArray());
        }
    }
}

namespace Kingdee.BOS.Core
{
    public static class KeyConst
    {
        /// <summary>The folder for temporary files (attachments, prints) under the application's directory.</summary>
        public const string TEMPFILEPATH = "TempFiles";
    }
}

namespace Kingdee.BOS.JSON
{
    public static class KDObjectConverter
    {
        public static string SerializeObject(object value) { return JsonConvert.SerializeObject(value); }
    }
}

namespace Host
{
    /// <summary>The mail account that the workflow's mails go out with.</summary>
    public class MailAccount
    {
        public string SmtpHost { get; set; } = "127.0.0.1";
        public int SmtpPort { get; set; } = 25;
        public string From { get; set; } = "workflow@localhost";
        public string FromName { get; set; }
        /// <summary>Set to log in to the server; left empty, the mail is sent without logging in.</summary>
        public string UserName { get; set; }
        public string Password { get; set; }
    }

    /// <summary>A mail that the SMTP server accepted.</summary>
    public class SentMail
    {
        public string SmtpHost { get; set; }
        public int SmtpPort { get; set; }
        public string From { get; set; }
        public List<string> To { get; set; }
        public List<string> Bcc { get; set; }
        public string Subject { get; set; }
        public string Body { get; set; }
        public List<string> Attachments { get; set; }

        public override string ToString()
        {
            return From + " -> " + string.Join(",", To.Concat(Bcc.Select(b => "bcc:" + b))) + " via " + SmtpHost + ":" + SmtpPort + ": " + Subject
                + (Attachments.Count > 0 ? " [" + string.Join(",", Attachments) + "]" : "");
        }
    }

    /// <summary>The host's e-mail: the account setting and the mails the server accepted.</summary>
    public static class Mail
    {
        /// <summary>The account setting; null means that no account is set up.</summary>
        public static MailAccount Account = new MailAccount();
        public static int TimeoutMilliseconds = 30000;
        public static readonly List<SentMail> Sent = new List<SentMail>();

        internal static void Record(SentMail mail)
        {
            lock (Sent) Sent.Add(mail);
        }
    }

    internal class SendMailService : ISendMailService
    {
        public List<UserContactInfo> GetUserContacts(Context ctx, List<long> userIds)
        {
            var contacts = new List<UserContactInfo>();
            foreach (var id in userIds.Distinct())
            {
                if (!Platform.Users.TryGetValue(id, out var user) || user.Forbidden) continue;
                contacts.Add(new UserContactInfo { Email = user.Email, Phone = user.Phone });
            }
            return contacts;
        }

        public EmailMessageInfo GetEmailMessageInfoByWfVirtualByDB(Context ctx, long senderId, DynamicObject systemParameter)
        {
            var account = Mail.Account;
            if (account == null) return null;
            return new EmailMessageInfo
            {
                SmtpHost = account.SmtpHost,
                SmtpPort = account.SmtpPort,
                From = account.From,
                FromName = account.FromName,
                UserName = account.UserName,
                Password = account.Password,
                SendType = EmailSendType.Smtp,
            };
        }
    }
}
