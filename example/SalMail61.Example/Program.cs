/*
 * Drives the mail functions exported through Module1 from the command line and prints every return
 * value. S copies each argument into an unmanaged UTF-16 string, and string results come back as
 * handles that Read turns into managed strings. After one SMTP send, the same sequence runs twice,
 * first over POP3 and then over IMAP: connect, count, list envelopes into four array handles,
 * fetch the mail whose subject matches the sent one, walk every mail with GetNextMail, and
 * disconnect. GetMail and GetNextMail share the seven handles in h, in the order of fields.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;

// Does a SAL application's part: sends a mail, then reads the mailbox over POP3 and over IMAP,
// printing each call's return value and what came back; at the end deletes the mail over IMAP.
// Usage: mono SalMail61.Example.exe host user password address subject body [attachment] [--ssl]
internal static unsafe class Program
{
    [DllImport("salhost")]
    private static extern int SWinMDArrayGetHString(void* hArray, uint* lpHS, int index);

    [DllImport("salhost")]
    private static extern int SWinMDArrayGetNumber(void* hArray, tagNUMBER* number, int index);

    [DllImport("salhost")]
    private static extern int SWinCvtNumberToLong(tagNUMBER* number, int* value);

    /// <summary>
    /// Copies value into a null-terminated UTF-16 block in unmanaged memory, because the Module1
    /// entry points take char pointers.
    /// </summary>
    private static char* S(string value)
    {
        return (char*)Marshal.StringToHGlobalUni(value);
    }

    /// <summary>
    /// Builds a managed string from the buffer behind hString; new string(char*) stops at the first
    /// null character, so the length it returns is not used.
    /// </summary>
    private static string Read(uint hString)
    {
        int length;
        return new string(Module1.SWinStringGetBuffer(hString, &length));
    }

    private static int Main(string[] args)
    {
        // The flag counts at any position and is removed, so the positional arguments keep their
        // indexes; for example, host user password address subject body --ssl leaves six arguments
        // with ssl set.
        bool ssl = args.Contains("--ssl");
        args = args.Where(arg => arg != "--ssl").ToArray();
        if (args.Length < 6)
        {
            Console.Error.WriteLine("usage: SalMail61.Example host user password address subject body [attachment] [--ssl]");
            return 2;
        }
        char* host = S(args[0]), user = S(args[1]), password = S(args[2]), address = S(args[3]);
        string subject = args[4];
        Console.WriteLine("SmtpConnect: " + Module1.SmtpConnect(host, 587, user, password, false, null));
        // The optional seventh argument is the attachment, and an empty string is passed when it
        // is absent. The same address is both sender and recipient, so the mail can be read back
        // in the passes below.
        Console.WriteLine("SmtpSendMail: " + Module1.SmtpSendMail(0, 0, S(subject), address, address, S(""), S(args[5]), S(args.Length > 6 ? args[6] : ""), false, 1));
        Console.WriteLine("MailDisconnectEx: " + Module1.MailDisconnectEx(0, true));
        string[] fields = { "date", "subject", "originator", "recipient", "cc", "body", "attachments" };
        // Holds one handle slot per entry of fields, so h[1] is the subject that the GetNextMail
        // loop prints.
        uint* h = stackalloc uint[7];
        foreach (bool pop3 in new[] { true, false })
        {
            string name = pop3 ? "Pop3" : "IMAP";
            Console.WriteLine(name + "Connect: " + (pop3 ? Module1.Pop3Connect(host, ssl ? 995 : 110, user, password, ssl, null) : Module1.IMAPConnect(host, ssl ? 993 : 143, user, password, ssl)));
            Console.WriteLine(name + "GetNumberMessages: " + (pop3 ? Module1.Pop3GetNumberMessages(0) : Module1.IMAPGetNumberMessages()));
            void* ids = (void*)1, dates = (void*)2, subjects = (void*)3, originators = (void*)4;
            int count = pop3 ? Module1.Pop3GetEnvelopes(0, 0, 1000, ids, dates, subjects, originators) : Module1.IMAPGetEnvelopes(0, 1000, ids, dates, subjects, originators);
            Console.WriteLine(name + "GetEnvelopes: " + count);
            uint sentId = 0;
            for (int i = 0; i < count; i++)
            {
                tagNUMBER number;
                int id;
                uint date, mailSubject, originator;
                SWinMDArrayGetNumber(ids, &number, i);
                SWinCvtNumberToLong(&number, &id);
                SWinMDArrayGetHString(dates, &date, i);
                SWinMDArrayGetHString(subjects, &mailSubject, i);
                SWinMDArrayGetHString(originators, &originator, i);
                Console.WriteLine("  " + id + " | " + Read(date) + " | " + Read(mailSubject) + " | " + Read(originator));
                // Keeps the id of the last envelope whose subject equals the sent subject. With
                // subjects a, test, test at ids 3, 7, 9 it ends as 9, and it stays 0 when none
                // match.
                sentId = Read(mailSubject) == subject ? (uint)id : sentId;
            }
            Console.WriteLine(name + "GetMail " + sentId + ": " + (pop3 ? Module1.Pop3GetMail(0, 0, sentId, h, h + 1, h + 2, h + 3, h + 4, h + 5, h + 6) : Module1.IMAPGetMail(0, sentId, h, h + 1, h + 2, h + 3, h + 4, h + 5, h + 6)));
            for (int i = 0; i < fields.Length; i++)
            {
                Console.WriteLine("  " + fields[i] + ": " + Read(h[i]));
            }
            uint mailId = 0;
            // start is 0 only on the first call, and the loop ends at the first result other than
            // 1.
            for (uint start = 0; ; start++)
            {
                int result = pop3 ? Module1.Pop3GetNextMail(0, start, 0, &mailId, h, h + 1, h + 2, h + 3, h + 4, h + 5, h + 6) : Module1.IMAPGetNextMail(start, 0, &mailId, h, h + 1, h + 2, h + 3, h + 4, h + 5, h + 6);
                Console.WriteLine(name + "GetNextMail: " + result + (result == 1 ? " | " + mailId + " | " + Read(h[1]) : ""));
                if (result != 1)
                {
                    break;
                }
            }
            if (!pop3)
            {
                // Only the IMAP pass deletes the mail, so both passes can still read it.
                Console.WriteLine("IMAPDeleteMail " + sentId + ": " + Module1.IMAPDeleteMail(sentId));
            }
            Console.WriteLine("MailDisconnectEx: " + Module1.MailDisconnectEx(0, false));
        }
        return 0;
    }
}
