/*
 * Unit tests for two parts of the business layer. One checks that EncryptionManager's string and
 * byte-array forms round-trip and agree with each other. The other checks how Visiplex.ParseLine
 * splits a fixed-column paging line and reads its date under a day-first culture.
 */
using System;
using System.Globalization;
using System.Threading;
using LordaFen.Integrator.Business;
using LordaFen.Integrator.Business.Integrators;
using LordaFen.Integrator.Types.Visiplex;
using Xunit;

namespace LordaFen.Integrator.Tests
{
    public class BusinessTests
    {
        [Fact]
        public void EncryptionManager_RoundTripsStringAndByteArrayForms()
        {
            var em = new EncryptionManager();
            const string plainText = "{\"OrganizationID\":42,\"Message\":\"Fire alarm ü\"}";

            var cipherText = em.Encrypt(plainText);
            Assert.NotEqual(plainText, cipherText);
            Assert.Equal(plainText, em.Decrypt(cipherText));

            var cipherBytes = em.EncryptToByteArray(plainText);
            // The string form must be the Base64 text of the byte form, so two separate calls on
            // the same text must give the same cipher.
            Assert.Equal(Convert.FromBase64String(cipherText), cipherBytes);
            Assert.Equal(plainText, em.DecryptFromByteArray(cipherBytes));
        }

        [Fact]
        public void Visiplex_ParseLine_ReadsFixedColumns_InADayFirstCulture()
        {
            var culture = Thread.CurrentThread.CurrentCulture;
            // Under en-GB, "05-12-26" reads as day 05, month 12, year 26. The finally block puts
            // the thread's culture back so later tests on this thread are unaffected.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("en-GB");
            VisiplexMessage message;
            try
            {
                message = new Visiplex().ParseLine("1234567 10:15:30 05-12-26 POCSAG12 ALPHA    512  Fire alarm building 4");
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
            }

            Assert.Equal("1234567", message.Address);
            Assert.Equal("10:15:30", message.Time);
            Assert.Equal("05-12-26", message.Date);
            Assert.Equal("POCSAG12", message.Mode);
            Assert.Equal("ALPHA", message.Type);
            Assert.Equal("512", message.Bitrate);
            Assert.Equal("Fire alarm building 4", message.Message);
            // The expected value is that local time converted to UTC, so the parsed date and time
            // are treated as local.
            Assert.Equal(new DateTime(2026, 12, 5, 10, 15, 30, DateTimeKind.Local).ToUniversalTime(), message.MessageDateTimeUTC);
        }
    }
}
