/*
 * Runs Module1's exported mail functions as a SAL application would, against local SMTP on port
 * 587 and POP3 and IMAP on plain or SSL ports, all as user sal. Send, Connect, GetMail, Envelopes
 * and Walk call those exports and read the results back through salhost's array and HString
 * getters. Each test sends mails, connects, finds them by count or by last id and compares fields.
 * The mailbox is shared between tests, so checks compare against counts and ids taken during the
 * test rather than fixed values. MailKit reads one message directly over IMAP to check headers the
 * exports do not return.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using MailKit;
using MailKit.Net.Imap;
using MimeKit;
using Xunit;

// Calls Module1's exported functions as a SAL application does, against the servers of mailserver/start.sh.
public unsafe class MailTests
{
    /// <summary>
    /// These salhost getters read back the SAL arrays that Module1 fills through its SWinMDArrayPut
    /// imports.
    /// </summary>
    [DllImport("salhost")]
    private static extern int SWinMDArrayGetHString(void* hArray, uint* lpHS, int index);

    [DllImport("salhost")]
    private static extern int SWinMDArrayGetNumber(void* hArray, tagNUMBER* number, int index);

    [DllImport("salhost")]
    private static extern int SWinCvtNumberToLong(tagNUMBER* number, int* value);

    /// <summary>
    /// Gives each argument as an unmanaged, null-terminated UTF-16 copy, the string form the
    /// exports take.
    /// </summary>
    private static char* S(string value)
    {
        return (char*)Marshal.StringToHGlobalUni(value);
    }

    /// <summary>
    /// new string(char*) reads the HString buffer up to its first null character.
    /// </summary>
    private static string Read(uint hString)
    {
        int length;
        return new string(Module1.SWinStringGetBuffer(hString, &length));
    }

    /// <summary>
    /// Every step asserts 1, so any SMTP failure fails the calling test. By default the mail has
    /// format 0, priority 1, no CC, no attachments and no receipt.
    /// </summary>
    private static void Send(string subject, string body = "Hi there", short format = 0, string cc = "", string attachments = "", bool receipt = false, byte priority = 1)
    {
        Assert.Equal(1, Module1.SmtpConnect(S("localhost"), 587, S("sal"), S("secret"), false, null));
        Assert.Equal(1, Module1.SmtpSendMail(0, format, S(subject), S("sal@localhost"), S("Sal <sal@localhost>"), S(cc), S(body), S(attachments), receipt, priority));
        Assert.Equal(1, Module1.MailDisconnectEx(0, true));
    }

    /// <summary>
    /// POP3 uses 110, or 995 with SSL; IMAP uses 143, or 993 with SSL.
    /// </summary>
    private static void Connect(bool pop3, bool ssl = false)
    {
        Assert.Equal(1, pop3
            ? Module1.Pop3Connect(S("localhost"), ssl ? 995 : 110, S("sal"), S("secret"), ssl, null)
            : Module1.IMAPConnect(S("localhost"), ssl ? 993 : 143, S("sal"), S("secret"), ssl));
    }

    // The result, then date, subject, originator, recipient, CC list, body and attachments.
    private static string[] GetMail(bool pop3, short format, uint id)
    {
        // Seven HString slots are filled in the field order above. With the result placed first,
        // the returned array has 8 entries: index 1 is the date, 2 the subject and 6 the body.
        uint* h = stackalloc uint[7];
        int result = pop3 ? Module1.Pop3GetMail(0, format, id, h, h + 1, h + 2, h + 3, h + 4, h + 5, h + 6) : Module1.IMAPGetMail(format, id, h, h + 1, h + 2, h + 3, h + 4, h + 5, h + 6);
        return new[] { result.ToString() }.Concat(Enumerable.Range(0, 7).Select(i => Read(h[i]))).ToArray();
    }

    // Each envelope as id, date, subject and originator.
    private static List<string[]> Envelopes(bool pop3, uint start, uint count)
    {
        // The four arrays get distinct handle values, which are passed to the export and then to
        // salhost's getters.
        void* ids = (void*)1, dates = (void*)2, subjects = (void*)3, originators = (void*)4;
        int n = pop3 ? Module1.Pop3GetEnvelopes(0, start, count, ids, dates, subjects, originators) : Module1.IMAPGetEnvelopes(start, count, ids, dates, subjects, originators);
        List<string[]> envelopes = new List<string[]>();
        for (int i = 0; i < n; i++)
        {
            tagNUMBER number;
            int id;
            uint date, subject, originator;
            Assert.Equal(1, SWinMDArrayGetNumber(ids, &number, i));
            SWinCvtNumberToLong(&number, &id);
            SWinMDArrayGetHString(dates, &date, i);
            SWinMDArrayGetHString(subjects, &subject, i);
            SWinMDArrayGetHString(originators, &originator, i);
            envelopes.Add(new[] { id.ToString(), Read(date), Read(subject), Read(originator) });
        }
        // Asserts that the getter returns 0 at index n, just past the last entry filled.
        Assert.Equal(0, SWinMDArrayGetNumber(ids, null, n));
        return envelopes;
    }

    private static uint LastId(bool pop3)
    {
        // A count of 100000 lists every envelope from index 0. Last throws if the mailbox is
        // empty.
        return uint.Parse(Envelopes(pop3, 0, 100000).Last()[0]);
    }

    // Each mail of a walk with get-next as id and subject.
    private static List<string> Walk(bool pop3)
    {
        List<string> mails = new List<string>();
        uint* h = stackalloc uint[7];
        uint id = 0;
        // Start advances by one each round. The walk ends at the first call that does not return
        // 1, or after 1000 calls.
        for (uint start = 0; start < 1000 && (pop3 ? Module1.Pop3GetNextMail(0, start, 0, &id, h, h + 1, h + 2, h + 3, h + 4, h + 5, h + 6) : Module1.IMAPGetNextMail(start, 0, &id, h, h + 1, h + 2, h + 3, h + 4, h + 5, h + 6)) == 1; start++)
        {
            // h[1] is the subject, since h[0] receives the date.
            mails.Add(id + " " + Read(h[1]));
        }
        return mails;
    }

    [Fact]
    public void SendMail_IsReadBackWithEveryField()
    {
        // The local file is deleted after sending, so the file read back at the same path must
        // have been written while the mail was read.
        string attachment = Path.Combine(Path.GetTempPath(), "salmail61-note.txt");
        File.WriteAllText(attachment, "attached text");
        Send("Every field", "<p>Hi <b>there</b></p>", 1, "Copy <copy@localhost>, other@localhost", attachment, true, 2);
        File.Delete(attachment);
        Connect(false);
        uint id = LastId(false);
        string[] mail = GetMail(false, 1, id);
        // Compares every field except index 1, the date, which is checked at the next two lines.
        // The originator comes back as a bare address and the recipient with a quoted display
        // name.
        Assert.Equal(new[] { "1", "Every field", "sal@localhost", "\"Sal\" <sal@localhost>", "\"Copy\" <copy@localhost>, other@localhost", "<p>Hi <b>there</b></p>", attachment }, mail.Where((field, i) => i != 1));
        Assert.True(MimeKit.Utils.DateUtils.TryParse(mail[1], out DateTimeOffset date));
        Assert.True(DateTimeOffset.UtcNow - date < TimeSpan.FromMinutes(5));
        Assert.Equal("attached text", File.ReadAllText(attachment));
        // Read with format 0 instead of 1, the body at index 6 is still the HTML text.
        Assert.Equal("<p>Hi <b>there</b></p>", GetMail(false, 0, id)[6]);
        Assert.Equal(1, Module1.MailDisconnectEx(0, false));
        using (ImapClient client = new ImapClient())
        {
            client.Connect("localhost", 143);
            client.Authenticate("sal", "secret");
            client.Inbox.Open(FolderAccess.ReadOnly);
            // The id from the IMAP envelopes is used as a UniqueId, so the IMAP ids are message
            // UIDs.
            MimeMessage message = client.Inbox.GetMessage(new UniqueId(id));
            Assert.Equal("sal@localhost", message.Headers[HeaderId.DispositionNotificationTo]);
            // The receipt flag appears as a Disposition-Notification-To header, and priority 2
            // reads back as Urgent.
            Assert.Equal(MessagePriority.Urgent, message.Priority);
        }
    }

    [Fact]
    public void Connect_LogsInAndOutOverPop3AndImapSsl()
    {
        Connect(true);
        Assert.Equal(1, Module1.MailDisconnectEx(0, false));
        Connect(false, true);
        Assert.Equal(1, Module1.MailDisconnectEx(0, false));
    }

    [Fact]
    public void GetNumberMessages_CountsEachMail()
    {
        Connect(true);
        // The count is taken before sending because other tests leave mails in the same mailbox.
        uint before = Module1.Pop3GetNumberMessages(0);
        Module1.MailDisconnectEx(0, false);
        Send("Counted");
        Connect(true);
        Assert.Equal(before + 1, Module1.Pop3GetNumberMessages(0));
        Module1.MailDisconnectEx(0, false);
        Connect(false);
        Assert.Equal(before + 1, Module1.IMAPGetNumberMessages());
        Module1.MailDisconnectEx(0, false);
    }

    [Fact]
    public void GetEnvelopes_ListsFromTheStartIndexAtMostTheCount()
    {
        Send("Envelope one");
        Send("Envelope two");
        Connect(true);
        List<string[]> all = Envelopes(true, 0, 100000);
        // POP3 ids are positions, 1 through the message count with no gaps.
        Assert.Equal(Enumerable.Range(1, all.Count).Select(i => i.ToString()), all.Select(envelope => envelope[0]));
        Assert.Equal(new[] { "Envelope one", "Envelope two" }, all.Skip(all.Count - 2).Select(envelope => envelope[2]));
        Assert.Equal("sal@localhost", all.Last()[3]);
        // Because POP3 ids are positions, all.Count is the id of the newest mail.
        Assert.Equal(GetMail(true, 0, (uint)all.Count)[1], all.Last()[1]);
        Module1.MailDisconnectEx(0, false);
        Connect(false);
        // The start index is zero-based, so all.Count - 2 with a count of 1 selects only the
        // second-newest mail.
        List<string[]> last = Envelopes(false, (uint)all.Count - 2, 1);
        Assert.Equal("Envelope one", Assert.Single(last)[2]);
        // The IMAP id of that mail is one less than the newest UID.
        Assert.Equal(LastId(false) - 1, uint.Parse(last[0][0]));
        Module1.MailDisconnectEx(0, false);
    }

    [Fact]
    public void GetMail_ReadsATextMailOverPop3()
    {
        Send("Plain text", "Line one\nLine two\n");
        Connect(true);
        // The message count is the POP3 id of the newest mail, the one just sent.
        string[] mail = GetMail(true, 1, Module1.Pop3GetNumberMessages(0));
        Assert.Equal(new[] { "1", "Plain text", "sal@localhost", "\"Sal\" <sal@localhost>", "", "Line one\nLine two\n", "" }, mail.Where((field, i) => i != 1));
        Module1.MailDisconnectEx(0, false);
    }

    [Fact]
    public void GetNextMail_WalksEveryMailOldestFirstWithItsId()
    {
        Send("Walked");
        Connect(true);
        List<string> pop3 = Walk(true);
        Assert.Equal(Envelopes(true, 0, 100000).Select(envelope => envelope[0] + " " + envelope[2]), pop3);
        // A second walk gives the same list, so stepping with get-next does not remove or change
        // mails.
        Assert.Equal(pop3, Walk(true));
        Module1.MailDisconnectEx(0, false);
        Connect(false);
        List<string> imap = Walk(false);
        Assert.Equal(Envelopes(false, 0, 100000).Select(envelope => envelope[0] + " " + envelope[2]), imap);
        Assert.EndsWith(" Walked", imap.Last());
        Module1.MailDisconnectEx(0, false);
    }

    [Fact]
    public void DeleteMail_RemovesTheMailOverImapAndOverPop3AtLogout()
    {
        Send("Deleted over IMAP");
        Send("Deleted over POP3");
        Connect(false);
        uint count = Module1.IMAPGetNumberMessages();
        // One less than the newest UID is the mail sent first, "Deleted over IMAP".
        uint id = LastId(false) - 1;
        Assert.Equal(1, Module1.IMAPDeleteMail(id));
        // Over IMAP the count drops at once, and reading the deleted id returns result 0.
        Assert.Equal(count - 1, Module1.IMAPGetNumberMessages());
        Assert.Equal("0", GetMail(false, 0, id)[0]);
        Module1.MailDisconnectEx(0, false);
        Connect(true);
        // After the IMAP delete, position count - 1 is the newest mail, "Deleted over POP3".
        Assert.Equal(1, Module1.Pop3DeleteMail(0, count - 1));
        Assert.Equal(1, Module1.MailDisconnectEx(0, false));
        // A fresh session is needed because the POP3 delete shows only after the logout at the
        // previous line.
        Connect(true);
        Assert.Equal(count - 2, Module1.Pop3GetNumberMessages(0));
        Assert.DoesNotContain(Envelopes(true, 0, 100000), envelope => envelope[2].StartsWith("Deleted"));
        Module1.MailDisconnectEx(0, false);
    }

    [Fact]
    public void Errors_ReturnZero()
    {
        Assert.Equal(0, Module1.IMAPConnect(S("localhost"), 143, S("sal"), S("wrong"), false));
        Assert.Equal(0, Module1.Pop3Connect(S("localhost"), 110, S("sal"), S("wrong"), false, null));
        Assert.Equal(0, Module1.SmtpConnect(S("localhost"), 587, S("sal"), S("wrong"), false, null));
        Assert.Equal(0, Module1.IMAPConnect(S("localhost"), 1, S("sal"), S("secret"), false));
        // Every connect above failed, so disconnecting and then sending without a connection both
        // return 0.
        Assert.Equal(0, Module1.MailDisconnectEx(0, false));
        Assert.Equal(0, Module1.SmtpSendMail(0, 0, S("Unsent"), S("sal@localhost"), S("sal@localhost"), S(""), S(""), S(""), false, 1));
        Send("Last");
        foreach (bool pop3 in new[] { true, false })
        {
            Connect(pop3);
            // One past the newest id names no mail, so reading or deleting it returns 0, as does
            // deleting id 0.
            uint after = LastId(pop3) + 1;
            Assert.Equal("0", GetMail(pop3, 0, after)[0]);
            Assert.Equal(0, pop3 ? Module1.Pop3DeleteMail(0, after) : Module1.IMAPDeleteMail(after));
            Assert.Equal(0, pop3 ? Module1.Pop3DeleteMail(0, 0) : Module1.IMAPDeleteMail(0));
            List<string> walk = Walk(pop3);
            Assert.EndsWith(" Last", walk.Last());
            // A zero-based start equal to the walked count is one past the newest mail, so no
            // envelopes come back.
            Assert.Empty(Envelopes(pop3, (uint)walk.Count, 10));
            Module1.MailDisconnectEx(0, false);
        }
    }
}
