/*
 * Checks that CryptoUtility encryption round-trips a string and that a serial can be pulled out of
 * a licence character dump. It also checks that NewsManager hides news marked as read when a
 * NewsCollection reloads the same XML.
 */
using System;
using System.IO;
using PelteMex.LiveUpdate.DataAccess;
using Xunit;

namespace PelteMex.Tests
{
    public class CryptoAndNewsTests
    {
        [Fact]
        public void SerialSurvivesEncryptionAndIsExtractedFromTheLicenceDump()
        {
            byte[] enc = CryptoUtility.EncryptString("01234567890");
            Assert.NotEqual("01234567890", System.Text.Encoding.ASCII.GetString(enc));
            Assert.Equal("01234567890", CryptoUtility.DecryptString(enc));

            // The serial follows the prefix and the run of fifteen zeros. Extraction stops before
            // the trailing spaces, a sixteen-character alphanumeric serial is returned whole, and
            // text without that layout gives an empty string.
            Assert.Equal("12345678901", CryptoUtility.ExtractSerialNumber(("lic   " + "000000000000000" + "12345678901" + "     fine").ToCharArray()));
            Assert.Equal("AB12CD34EF56GH78", CryptoUtility.ExtractSerialNumber(("lic   " + "000000000000000" + "AB12CD34EF56GH78").ToCharArray()));
            Assert.Equal(string.Empty, CryptoUtility.ExtractSerialNumber("nessun seriale".ToCharArray()));
        }

        [Fact]
        public void ReadNewsAreHiddenNextTime()
        {
            string dir = Path.Combine(Path.GetTempPath(), "news" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            NewsManager.Initialize(dir);
            string xml = "<?xml version=\"1.0\" encoding=\"utf-8\"?><latestNews>" +
                "<news id=\"a1\" date=\"2026-12-01\"><title>Uno</title><description>Primo</description></news>" +
                "<news id=\"b2\" date=\"2026-12-02\"><title>Due</title><description>Secondo</description></news></latestNews>";
            NewsCollection news = new NewsCollection();
            news.FromXml(xml);
            Assert.Equal(2, news.UnreadNewsCount);

            // Initialize runs again on the same folder before the XML is reloaded. The assertions
            // then expect the unread list and the rebuilt XML to hold only b2.
            NewsManager.MarkAsRead("a1");
            NewsManager.Initialize(dir);
            news.FromXml(xml);
            Assert.Equal(new[] { "b2" }, news.GetUnreadNews());
            Assert.Single(news.GetXml().SelectNodes("//news"));
            Directory.Delete(dir, true);
        }
    }
}
