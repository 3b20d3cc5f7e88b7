/*
 * Checks what can be done with a registered invoice's signed output, and with the B2C QR code. One
 * test verifies the signed invoice through a session and through ASP credentials, then alters its
 * payload and expects the check to fail. Another extracts the data from the signed invoice and QR
 * strings. The last renders a UPI payment QR code and reads it back with ZXing.
 */
using System;
using System.Drawing;
using System.Text;
using System.Threading.Tasks;

using Xunit;
using ZXing;

namespace BelteRio.API.Tests
{
    public class VerifyAndQrTests
    {
        [Fact]
        public async Task VerifyHoldsForAGeneratedInvoiceAndNotForAChangedOne()
        {
            eInvoiceSession session = await Portal.SignedInAsync();
            RespPlGenIRN gen = await Portal.GenerateAsync(session, "T/VER/1");

            // IsSuccess says the verification ran; IsVerified carries the result, and Message
            // gives the failure text.
            TxnRespWithObj<VerifyRespPl> bySession = await eInvoiceAPI.VerifySignedInvoice(session, gen);
            Assert.True(bySession.IsSuccess, bySession.TxnOutcome);
            Assert.True(bySession.RespObj.IsVerified, bySession.RespObj.Message);
            // The same check, driven by ASP id, password and GSTIN instead of a session.
            TxnRespWithObj<VerifyRespPl> byAsp = await eInvoiceAPI.VerifySignedInvoice("stubasp", "stubasp-pass", "29AAACB1234C1Z5", gen);
            Assert.True(byAsp.RespObj.IsVerified, byAsp.RespObj.Message);

            // A JWT has three Base64Url parts, header.payload.signature; only the payload is
            // changed and re-encoded, so the old signature no longer matches it.
            string[] jwt = gen.SignedInvoice.Split('.');
            string payload = Encoding.UTF8.GetString(Jose.Base64Url.Decode(jwt[1])).Replace("T/VER/1", "T/VER/2");
            gen.SignedInvoice = jwt[0] + "." + Jose.Base64Url.Encode(Encoding.UTF8.GetBytes(payload)) + "." + jwt[2];
            TxnRespWithObj<VerifyRespPl> changed = await eInvoiceAPI.VerifySignedInvoice(session, gen);
            // The call itself still succeeds, and only IsVerified turns false.
            Assert.True(changed.IsSuccess, changed.TxnOutcome);
            Assert.False(changed.RespObj.IsVerified);
        }

        [Fact]
        public async Task ExtractGivesTheSignedData()
        {
            eInvoiceSession session = await Portal.SignedInAsync();
            RespPlGenIRN gen = await Portal.GenerateAsync(session, "T/EXT/1");

            // Extraction takes only the signed string, with no session.
            RespGenIRNInvData inv = eInvoiceAPI.ExtractDataFromSignedInv(gen.SignedInvoice);
            Assert.Equal("T/EXT/1", inv.DocDtls.No);
            Assert.Equal("27AAFCR5678D1Z2", inv.BuyerDtls.Gstin);
            Assert.Equal(2950, inv.ValDtls.TotInvVal);
            RespGenIRNQrCodeData qr = eInvoiceAPI.ExtractDataFromSignedQRCode(gen.SignedQRCode);
            Assert.Equal("29AAACB1234C1Z5", qr.SellerGstin);
            // The QR's IrnDt equals the acknowledgement date of the generate response.
            Assert.Equal(gen.AckDt, qr.IrnDt);
            Assert.Equal(2, qr.ItemCnt);
        }

        [Fact]
        public async Task B2CQrCodeCarriesThePaymentAndNeedsAUpiId()
        {
            eInvoiceSession session = await Portal.SignedInAsync();
            int logLines = Portal.LogLines();
            // The last argument, 300, sets the image size and is checked as the width.
            TxnRespWithObj<Bitmap> qr = eInvoiceAPI.DynamicB2CQrCode(session, "belte@okbank", "Belte Traders", "001234567890", "BANK0001234", "B2C/1", "10/12/2026", 1180.5, 300);
            Assert.True(qr.IsSuccess, qr.TxnOutcome);
            Assert.Equal(300, qr.RespObj.Width);
            string text = new BarcodeReader().Decode(qr.RespObj).Text;
            Assert.StartsWith("upi://pay?pa=belte@okbank&", text);
            Assert.Contains("&am=1180.5&", text);

            // A null UPI id fails, and the size is left to its default.
            TxnRespWithObj<Bitmap> noUpi = eInvoiceAPI.DynamicB2CQrCode(session, null, "Belte Traders", "001234567890", "BANK0001234", "B2C/2", "10/12/2026", 1180.5);
            Assert.False(noUpi.IsSuccess);
            // The success and the failure each add a log line, two in total.
            Assert.Equal(logLines + 2, Portal.LogLines());
        }
    }
}
