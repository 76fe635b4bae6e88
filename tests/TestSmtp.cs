using System;
using Host;
using netDumbster.smtp;

namespace Workflow.Tests
{
    /// <summary>One SMTP receiver on a free local port for all tests; the mail account points at it.</summary>
    internal static class TestSmtp
    {
        private static readonly Lazy<SimpleSmtpServer> Lazy = new Lazy<SimpleSmtpServer>(() =>
        {
            var server = SimpleSmtpServer.Start();
            Mail.Account.SmtpPort = server.Configuration.Port;
            return server;
        });

        public static SimpleSmtpServer Server { get { return Lazy.Value; } }
    }
}
