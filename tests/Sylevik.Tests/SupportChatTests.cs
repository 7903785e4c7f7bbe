using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Sylevik.Core;
using Xunit;

namespace Sylevik.Tests
{
    public class SupportChatTests
    {
        private static readonly byte[] PngHead = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 0, 0, 0, 13 };

        private static AttachmentCheck CheckFile(byte[] content)
        {
            // The way the chat window checks a picked file: open it, then classify through a reader.
            string path = Path.GetTempFileName();
            File.WriteAllBytes(path, content);
            try
            {
                using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                    return AttachmentPolicy.Classify(stream.Length, AttachmentPolicy.ReaderOver(stream));
            }
            finally { File.Delete(path); }
        }

        [Fact]
        public void PickedFileIsCheckedByTheAttachmentRules()
        {
            AttachmentCheck png = CheckFile(PngHead);
            Assert.True(png.Ok);
            Assert.True(png.IsImage);
            Assert.Equal("png", png.Kind);

            AttachmentCheck log = CheckFile(Encoding.UTF8.GetBytes("2026-12-01 ошибка подключения\r\n"));
            Assert.True(log.Ok);
            Assert.False(log.IsImage);
            Assert.Equal("txt", log.Kind);

            // A renamed program is judged by its bytes, not its name.
            AttachmentCheck exe = CheckFile(new byte[] { (byte)'M', (byte)'Z', 0x90, 0, 3, 0, 0, 0 });
            Assert.False(exe.Ok);
            Assert.Equal("bad_type", ChatAttachLog.AttachResult(exe));
            Assert.Contains("PDF", exe.Error);

            Assert.False(CheckFile(new byte[0]).Ok);
        }

        [Fact]
        public void SizeLimitsDependOnWhetherItIsAPicture()
        {
            Func<long, int, byte[]> png = (offset, count) => PngHead;
            Func<long, int, byte[]> pdf = (offset, count) => Encoding.ASCII.GetBytes("%PDF-1.7\n");
            Assert.False(AttachmentPolicy.Classify(AttachmentPolicy.ImageMaxBytes + 1, png).Ok);
            Assert.True(AttachmentPolicy.Classify(AttachmentPolicy.ImageMaxBytes + 1, pdf).Ok);
            Assert.False(AttachmentPolicy.Classify(AttachmentPolicy.FileMaxBytes + 1, pdf).Ok);
            // Only pictures go through the picture upload.
            Assert.False(AttachmentPolicy.Check(Encoding.ASCII.GetBytes("%PDF-1.7\n")).Ok);
            Assert.True(AttachmentPolicy.CanAddMore(2));
            Assert.False(AttachmentPolicy.CanAddMore(3));
        }

        [Fact]
        public void NamesAndIdsAreMadeSafe()
        {
            Assert.Equal("evil.txt", AttachmentPolicy.SafeFileName(@"..\..\evil.txt", "text/plain"));
            Assert.Equal("a_b.pdf", AttachmentPolicy.SafeFileName("a:b.pdf", null));
            Assert.Equal("файл.pdf", AttachmentPolicy.SafeFileName("  ", "application/pdf"));
            Assert.Equal("TXT", AttachmentPolicy.TypeLabel("text/plain; charset=utf-8", null));
            Assert.True(AttachmentPolicy.IsValidId("att_x-1"));
            Assert.False(AttachmentPolicy.IsValidId("att/../x"));
            Assert.False(ChatActions.IsValidId(""));
        }

        [Fact]
        public void ClosedSupportIsReadFromTheGateOrTheRefusal()
        {
            SupportGate open = SupportGate.Parse(Json.ParseObject("{\"messages\":[],\"gate\":{\"blocked\":false,\"allowRead\":true,\"rev\":1}}"));
            Assert.False(open.Blocked);
            SupportGate closed = SupportGate.Parse(Json.ParseObject(
                "{\"gate\":{\"blocked\":true,\"allowRead\":false,\"title\":\"Профилактика\",\"until\":\"2026-12-01T12:00:00Z\",\"rev\":2}}"));
            Assert.True(closed.Blocked);
            Assert.False(closed.AllowRead);
            Assert.Equal(new DateTime(2026, 12, 1, 12, 0, 0, DateTimeKind.Utc), closed.UntilUtc);
            Assert.True(SupportGate.Differs(open, closed));
            Assert.Null(SupportGate.Parse(Json.ParseObject("{\"messages\":[]}")));
            // support_disabled without a context still closes support.
            Assert.True(SupportGate.FromErrorContext(null).Blocked);
        }

        [Fact]
        public void ContactsKeepOnlyLinksTheShellMayOpen()
        {
            SupportContacts contacts = SupportContacts.Parse(
                "{\"telegram\":{\"username\":\"sylevik_support\",\"url\":\"https://t.me/sylevik_support\"},"
                + "\"email\":{\"address\":\"support@sylevik.example\",\"url\":\"file:///C:/Windows/system32/calc.exe\"},"
                + "\"responseTime\":\"обычно в течение часа\"}");
            Assert.Equal("@sylevik_support", contacts.Telegram.Label);
            Assert.Null(contacts.Email);
            Assert.Equal("Обычно в течение часа", SupportContacts.StatusLine(contacts, "x"));
            Assert.Null(SupportContacts.Parse("<html>"));
            Assert.Equal("x", SupportContacts.StatusLine(null, "x"));
        }

        [Fact]
        public void ActionResultsAreRememberedAcrossRestarts()
        {
            ChatActionMemory memory = new ChatActionMemory();
            memory.Remember("ca_1", ChatActionResult.Done);
            memory.Remember("ca_2", ChatActionResult.Unavailable);
            ChatActionMemory back = ChatActionMemory.Parse(memory.Serialize());
            Assert.Equal(ChatActionResult.Done, back.Lookup("ca_1"));
            Assert.Equal(ChatActionResult.Unavailable, back.Lookup("ca_2"));
            Assert.Equal(ChatActionResult.None, ChatActionMemory.Parse("garbage;;=x").Lookup("ca_1"));
        }
    }
}
