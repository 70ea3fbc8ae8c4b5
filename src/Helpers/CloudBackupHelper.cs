/*
 * Emails a copy of the local database file as an attachment, using the SMTP host, port,
 * credentials and SSL flag from settings. The live file is first copied into a temp folder and the
 * attachment is read from that copy. The copy is deleted after a send and after a failure. Returns
 * false when the database file is missing or any step inside the try throws; thrown errors are
 * logged.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Mail;
using ZalnoRix.BusinessLogic;

namespace ZalnoRix.Helpers
{
    public static class CloudBackupHelper
    {
        public static bool UploadDatabaseToCloud(string targetEmail)
        {
            // Get dynamic SMTP settings from SettingsBLL
            var settings = SettingsBLL.Instance.GetSettings();
            string dbFileName = "ZalnoRix.db";
            string dbPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, dbFileName);
            
            string tempDir = Path.Combine(Path.GetTempPath(), "ZennetorBackups");
            // The name has minute precision: a business called "My Shop" gives "Backup_My_Shop_"
            // plus the date and time. This line runs before the try, so an exception here reaches
            // the caller instead of returning false.
            string backupFileName = $"Backup_{settings.BusinessName.Replace(" ", "_")}_{DateTime.Now:yyyyMMdd_HHmm}.db";
            string backupPath = Path.Combine(tempDir, backupFileName);

            try
            {
                if (!File.Exists(dbPath)) return false;

                if (!Directory.Exists(tempDir)) Directory.CreateDirectory(tempDir);
                // Overwrite is true, so two backups in the same minute reuse the name and the
                // later copy replaces the earlier one instead of throwing.
                File.Copy(dbPath, backupPath, true);

                using (MailMessage mail = new MailMessage())
                {
                    mail.From = new MailAddress(settings.SmtpUser);
                    mail.To.Add(targetEmail);
                    mail.Subject = $"POS Backup: {settings.BusinessName} ({DateTime.Now:yyyy-MM-dd})";
                    mail.Body = "Please find the attached database backup for your POS system.";

                    // Disposing the attachment releases its handle on the copy, which lets the
                    // delete below succeed.
                    using (System.Net.Mail.Attachment attachment = new System.Net.Mail.Attachment(backupPath))
                    {
                        mail.Attachments.Add(attachment);

                        using (SmtpClient smtp = new SmtpClient(settings.SmtpHost, settings.SmtpPort))
                        {
                            smtp.Credentials = new NetworkCredential(settings.SmtpUser, settings.SmtpPassword);
                            smtp.EnableSsl = settings.SmtpEnableSsl;
                            smtp.Send(mail);
                        }
                    }
                }

                if (File.Exists(backupPath)) File.Delete(backupPath);
                return true;
            }
            catch (Exception ex)
            {
                // The delete has its own try so a locked or vanished file cannot stop the logging
                // and the false return.
                try { if (File.Exists(backupPath)) File.Delete(backupPath); } catch { }
                Logger.Error("Cloud Backup SMTP Failed", ex);
                return false;
            }
        }
    }
}
