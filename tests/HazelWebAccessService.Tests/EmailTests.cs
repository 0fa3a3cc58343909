/*
 * Exercises the service's e-mail pass by queuing rows in the Email table, storing SMTP options
 * whose password is encrypted as Stored does, invoking the private SendEmails on a new FileManager
 * by reflection, and reading what arrived in the new folder of the maildir named by HAZEL_MAILDIR.
 * The constructor calls Db.Reset and deletes every file in that folder, so each test starts with
 * no received messages. Assertions cover which rows are sent, Cc and attachment handling, and the
 * Status and Mode written back to each row.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace HazelWebAccessService.Tests
{
    /// <summary>
    /// Sharing the collection name with the other test classes makes xUnit run them one after
    /// another rather than in parallel, since they share Db state, the process's current directory
    /// and the maildir.
    /// </summary>
    [Collection("Hazel")]
    public class EmailTests
    {
        public EmailTests()
        {
            Db.Reset();
            // Only the new folder is emptied; without this, messages from an earlier test would
            // inflate the counts that Received returns.
            foreach (var file in Directory.GetFiles(Path.Combine(Maildir, "new"))) File.Delete(file);
        }

        /// <summary>
        /// Read once per process; if the variable is unset, Path.Combine receives null and the
        /// constructor throws ArgumentNullException.
        /// </summary>
        static readonly string Maildir = Environment.GetEnvironmentVariable("HAZEL_MAILDIR");

        /// <summary>A password as the point-of-sale program stores it (README: openssl enc).</summary>
        static string Stored(string password)
        {
            byte[] key = Encoding.UTF8.GetBytes("<encryption-key>");
            using (var aes = Aes.Create())
            {
                // The AES key is the SHA-256 hash of the key bytes (32 bytes, so AES-256) and the
                // IV is their MD5 hash (16 bytes, one block); mode and padding are the Aes.Create
                // defaults, CBC and PKCS7.
                aes.Key = SHA256.Create().ComputeHash(key);
                aes.IV = MD5.Create().ComputeHash(key);
                byte[] plain = Encoding.UTF8.GetBytes(password);
                // TransformFinalBlock pads and encrypts in one call, so a 9-byte password such as
                // secret-pw becomes one 16-byte block, which is 24 Base64 characters.
                return Convert.ToBase64String(aes.CreateEncryptor().TransformFinalBlock(plain, 0, plain.Length));
            }
        }

        static void SmtpOptions(string password)
        {
            // The password passes through Stored, so the wrong-password test differs from the
            // others only in the plain text that is encrypted.
            Db.Exec(Db.Local, "insert into Options (ClientID, SMTPServer, SMTPPort, SMTPEmailAddress, SMTPAddressName, SMTPPassword) values ('C1', 'localhost', '2525', 'shop@example.com', 'Corner Shop', @pw)", "@pw", Stored(password));
        }

        /// <summary>
        /// Each test appends its own value tuples in this column order: ToMail, ToName, ToCC,
        /// Subject, Body, Attachment1, Status.
        /// </summary>
        const string Queue = "insert into Email (ToMail, ToName, ToCC, Subject, Body, Attachment1, Status) values ";

        static string[] Received()
        {
            // Sorting on a bool puts false before true, so the First message lands at index 0 and
            // Second at index 1 whatever order the files were written in.
            return Directory.GetFiles(Path.Combine(Maildir, "new")).Select(File.ReadAllText).OrderBy(m => m.IndexOf("Subject: Second", StringComparison.Ordinal) >= 0).ToArray();
        }

        /// <summary>The addresses in a message's Cc header, folded lines included.</summary>
        static string Cc(string mail)
        {
            // Takes the Cc line plus any following lines that begin with a space or tab, which is
            // how a long header is folded.
            string header = Regex.Match(mail, @"^Cc:.*(\r?\n[ \t].*)*", RegexOptions.Multiline).Value;
            // Only text inside angle brackets is kept, so display names drop out; two addresses
            // come back as "a, b".
            return string.Join(", ", Regex.Matches(header, "<([^>]+)>").Cast<Match>().Select(m => m.Groups[1].Value));
        }

        [Fact]
        public void QueuedEmailsAreSentWithTheirRecipientsAndAttachmentsAndMarkedSent()
        {
            using (var dir = new WorkDir())
            {
                SmtpOptions("secret-pw");
                string attachment = Path.Combine(dir.Path, "report.txt");
                File.WriteAllText(attachment, "daily totals");
                // Four rows: one with an empty ToMail, one with two semicolon-separated recipients
                // and two Cc addresses, one with the attachment, and one already Sent.
                Db.Exec(Db.Local, Queue + "('', 'Nobody', '', 'Blank', 'x', '', 'Wait4Service'), ('boss@example.com;deputy@example.com', 'Boss', 'me@example.com;audit@example.com', 'First', 'Hello<br>there', '', 'Wait4Service'), ('boss@example.com', 'Boss', 'lone@example.com', 'Second', 'See attached', @a, 'Wait4Service'), ('x@example.com', 'X', '', 'Old', 'done', '', 'Sent')", "@a", attachment);

                Hazel.Invoke(new FileManager(), "SendEmails");

                var mails = Received();
                // Two messages, not four: the empty-recipient row and the already-Sent row produce
                // none.
                Assert.Equal(2, mails.Length);
                Assert.Contains("Subject: First", mails[0]);
                Assert.Contains("deputy@example.com", mails[0]);
                Assert.Equal("me@example.com, audit@example.com", Cc(mails[0]));
                Assert.Contains("Subject: Second", mails[1]);
                Assert.Equal("lone@example.com", Cc(mails[1]));
                Assert.Contains("report.txt", mails[1]);
                // The attachment is checked in its Base64 form, as it appears inside the raw
                // message text.
                Assert.Contains(Convert.ToBase64String(Encoding.ASCII.GetBytes("daily totals")), mails[1]);
                // Status and Mode per row in ID order: the empty-recipient row stays Wait4Service
                // and the old Sent row stays Sent, both with empty Mode and hence the trailing
                // space; the two delivered rows become Sent with Mode Service.
                Assert.Equal("Wait4Service ,Sent Service,Sent Service,Sent ", string.Join(",", Db.Rows(Db.Local, "select Status, Mode from Email order by ID").Select(r => r[0] + " " + r[1])));
            }
        }

        [Fact]
        public void AnEmailWhoseAttachmentIsMissingIsSentWithoutIt()
        {
            using (var dir = new WorkDir())
            {
                SmtpOptions("secret-pw");
                // The path points into the fresh directory, but no file is ever written there.
                Db.Exec(Db.Local, Queue + "('boss@example.com', 'Boss', '', 'First', 'Hi', @a, 'Wait4Service')", "@a", Path.Combine(dir.Path, "gone.pdf"));

                Hazel.Invoke(new FileManager(), "SendEmails");

                Assert.Single(Received());
                // The message goes out without the missing file, and the next assertion shows the
                // row is still marked Sent.
                Assert.DoesNotContain("gone.pdf", Received()[0]);
                Assert.Equal("Sent", Db.Value(Db.Local, "select Status from Email"));
            }
        }

        [Fact]
        public void AWrongStoredPasswordLeavesTheEmailsQueued()
        {
            using (new WorkDir())
            {
                // Only the encrypted password differs from the first test; the expectation is that
                // nothing is delivered and the row stays at Wait4Service instead of being marked
                // Sent.
                SmtpOptions("wrong-pw");
                Db.Exec(Db.Local, Queue + "('boss@example.com', 'Boss', '', 'First', 'Hi', '', 'Wait4Service')");

                Hazel.Invoke(new FileManager(), "SendEmails");

                Assert.Empty(Received());
                Assert.Equal("Wait4Service", Db.Value(Db.Local, "select Status from Email"));
            }
        }
    }
}
