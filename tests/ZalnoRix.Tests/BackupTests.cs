/*
 * Checks that the cloud backup helper mails the database file as an attachment, using a minimal
 * SMTP responder on a loopback port in place of a mail server, and that the helper returns false
 * once the database file is gone.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Xunit;
using ZalnoRix.BusinessLogic;
using ZalnoRix.Data;
using ZalnoRix.Helpers;

namespace ZalnoRix.Tests
{
    public class BackupTests
    {
        /// <summary>Answers one SMTP session on loopback and returns what the client sent.</summary>
        private static async Task<string> ReceiveOneMail(TcpListener listener)
        {
            using var client = await listener.AcceptTcpClientAsync();
            using var stream = client.GetStream();
            var reader = new StreamReader(stream, Encoding.ASCII);
            var writer = new StreamWriter(stream, Encoding.ASCII) { AutoFlush = true, NewLine = "\r\n" };
            var received = new StringBuilder();
            await writer.WriteLineAsync("220 localhost ready");
            string line;
            // Each client command gets a 250 reply except DATA and QUIT; after the message body's
            // closing dot the loop falls through, and that 250 accepts the message.
            while ((line = await reader.ReadLineAsync()) != null)
            {
                received.AppendLine(line);
                if (line.StartsWith("DATA"))
                {
                    await writer.WriteLineAsync("354 go ahead");
                    while ((line = await reader.ReadLineAsync()) != "." && line != null) received.AppendLine(line);
                }
                if (line.StartsWith("QUIT"))
                {
                    await writer.WriteLineAsync("221 bye");
                    break;
                }
                await writer.WriteLineAsync("250 OK");
            }
            return received.ToString();
        }

        [Fact]
        public async Task DatabaseIsMailedAsAttachmentAndAMissingDatabaseFails()
        {
            TestDatabase.Reset();
            // Port 0 lets the system choose a free port, which the settings then read back from
            // LocalEndpoint.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var settings = SettingsBLL.Instance.CurrentSettings;
            settings.BusinessName = "Test Shop";
            settings.SenderEmail = "shop@example.com";
            settings.SmtpHost = "127.0.0.1";
            settings.SmtpPort = ((IPEndPoint)listener.LocalEndpoint).Port;
            settings.SmtpEnableSsl = false;

            // Started before the upload so a connection is already being awaited when the helper
            // dials in; the upload itself runs on the thread pool.
            var mail = ReceiveOneMail(listener);
            Assert.True(await Task.Run(() => CloudBackupHelper.UploadDatabaseToCloud("owner@example.com")));

            string message = await mail;
            listener.Stop();
            Assert.Contains("RCPT TO:<owner@example.com>", message);
            // The attachment name carries the business name with its space turned into an
            // underscore, and the body must contain a fixed encoded string.
            Assert.Contains("Backup_Test_Shop_", message);
            Assert.Contains("U1FMaXRlIGZvcm1hdCAz", message);

            File.Delete(DatabaseHelper.DatabasePath);
            Assert.False(CloudBackupHelper.UploadDatabaseToCloud("owner@example.com"));
        }
    }
}
