/*
 * Exercises invoice registration against the local portal that Portal starts: generating an IRN,
 * reading it back by IRN or by document details, and cancelling it. Each test signs in through
 * Portal.SignedInAsync, registers an invoice through Portal.Invoice or Portal.GenerateAsync under
 * its own document number, calls eInvoiceAPI and then checks the parsed response and the decoded
 * signed payload and QR data. Document numbers differ per test because the portal keeps what it
 * has registered for the whole run, so a reused number would be refused as a duplicate. Some
 * checks also read files the library writes: the request JSON and the transaction log.
 */
using System.IO;
using System.Linq;
using System.Threading.Tasks;

using Newtonsoft.Json;
using Xunit;

namespace BelteRio.API.Tests
{
    public class EInvoiceTests
    {
        [Fact]
        public async Task GenerateReturnsTheSignedInvoiceAndRefusesTheSameDocumentAgain()
        {
            eInvoiceSession session = await Portal.SignedInAsync();
            ReqPlGenIRN invoice = Portal.Invoice("T/GEN/1");
            int logLines = Portal.LogLines();

            // The 250 is the QR image size, matched by the width check further down.
            TxnRespWithObj<RespPlGenIRN> gen = await eInvoiceAPI.GenIRNAsync(session, invoice, 250, true);
            Assert.True(gen.IsSuccess, gen.TxnOutcome);
            RespPlGenIRN resp = gen.RespObj;
            Assert.Equal(64, resp.Irn.Length);
            Assert.True(resp.AckNo > 0);
            Assert.Equal("e-Invoice portal stand-in", resp.JwtIssuer);
            Assert.Equal(resp.Irn, resp.ExtractedSignedInvoiceData.Irn);
            Assert.Equal(resp.AckNo, resp.ExtractedSignedInvoiceData.AckNo);
            Assert.Equal("T/GEN/1", resp.ExtractedSignedInvoiceData.DocDtls.No);
            // Item 2 is 2 units at 1000, so 2000 assessable plus 18% IGST of 360 gives 2360;
            // ItemList is zero-based, so [1] is that second line.
            Assert.Equal(2360, resp.ExtractedSignedInvoiceData.ItemList[1].TotItemVal);
            RespGenIRNQrCodeData qr = resp.ExtractedSignedQrCode;
            // The QR data carries the invoice total 2950 (2500 assessable plus 450 IGST), an item
            // count of 2, and the HSN code of the second item, which is also the item of higher
            // value (2360 against 590).
            Assert.Equal(new object[] { "27AAFCR5678D1Z2", "T/GEN/1", 2950.0, 2, "84713010", resp.Irn },
                new object[] { qr.BuyerGstin, qr.DocNo, qr.TotInvVal, qr.ItemCnt, qr.MainHsnCode, qr.Irn });
            Assert.Equal(250, resp.QrCodeImage.Width);
            // Shared.LibraryFilePath is called only to get the library folder; of the
            // Invoice_*.json files there, the last in name order is taken as the one this call
            // wrote.
            string jsonFile = Directory.GetFiles(Path.GetDirectoryName(Shared.LibraryFilePath("x")), "Invoice_*.json").OrderBy(f => f).Last();
            // The saved file must match Newtonsoft's default serialisation of the request object
            // character for character.
            Assert.Equal(JsonConvert.SerializeObject(invoice), File.ReadAllText(jsonFile));
            // One generate call adds exactly one line to the transaction log.
            Assert.Equal(logLines + 1, Portal.LogLines());

            // Sending the same invoice again must fail, and the refusal's info entry carries the
            // IRN already issued.
            TxnRespWithObj<RespPlGenIRN> dup = await eInvoiceAPI.GenIRNAsync(session, invoice);
            Assert.False(dup.IsSuccess);
            Assert.Equal("2150", dup.ErrorDetails[0].ErrorCode);
            Assert.Equal("DUPIRN", dup.InfoDetails[0].InfCd);
            Assert.Contains(resp.Irn, dup.InfoDetails[0].Desc.ToString());
        }

        [Fact]
        public async Task GenerateFromJsonTextSendsItAsItIs()
        {
            eInvoiceSession session = await Portal.SignedInAsync();
            // Uses the string overload, passing already serialised JSON text instead of the
            // request object.
            TxnRespWithObj<RespPlGenIRN> gen = await eInvoiceAPI.GenIRNAsync(session, JsonConvert.SerializeObject(Portal.Invoice("T/JSON/1")));
            Assert.True(gen.IsSuccess, gen.TxnOutcome);
            Assert.Equal("T/JSON/1", gen.RespObj.ExtractedSignedQrCode.DocNo);
            // No size is given here, so the image comes out narrower than the 250 used in the
            // first test.
            Assert.True(gen.RespObj.QrCodeImage.Width < 250);
        }

        [Fact]
        public async Task ReadByIrnGivesItsStatus()
        {
            eInvoiceSession session = await Portal.SignedInAsync();
            RespPlGenIRN gen = await Portal.GenerateAsync(session, "T/READ/1");

            TxnRespWithObj<RespPlGenIRN> read = await eInvoiceAPI.GetEInvDetailsAsync(session, gen.Irn);
            Assert.True(read.IsSuccess, read.TxnOutcome);
            Assert.Equal(gen.AckNo, read.RespObj.AckNo);
            Assert.Equal("ACT", read.RespObj.Status);
            Assert.Equal("T/READ/1", read.RespObj.ExtractedSignedInvoiceData.DocDtls.No);

            // Sixty-four zeros has the length of an IRN but was never issued, so the lookup fails.
            TxnRespWithObj<RespPlGenIRN> unknown = await eInvoiceAPI.GetEInvDetailsAsync(session, new string('0', 64));
            Assert.False(unknown.IsSuccess);
            Assert.Equal("2283", unknown.ErrorDetails[0].ErrorCode);
        }

        [Fact]
        public async Task FindByDocumentGivesItsIrn()
        {
            eInvoiceSession session = await Portal.SignedInAsync();
            RespPlGenIRN gen = await Portal.GenerateAsync(session, "T/DOC/1");

            // Document type, number and date must equal what Portal.Invoice put in DocDtls.
            TxnRespWithObj<RespPlGenIRN> found = await eInvoiceAPI.GetIRNDetailsByDocDetailsAsync(session, "INV", "T/DOC/1", "10/12/2026");
            Assert.True(found.IsSuccess, found.TxnOutcome);
            Assert.Equal(gen.Irn, found.RespObj.Irn);
            Assert.Equal(gen.Irn, found.RespObj.ExtractedSignedQrCode.Irn);
        }

        [Fact]
        public async Task CancelGivesTheDateAndASecondCancelFails()
        {
            eInvoiceSession session = await Portal.SignedInAsync();
            RespPlGenIRN gen = await Portal.GenerateAsync(session, "T/CNL/1");
            ReqPlCancelIRN cancel = new ReqPlCancelIRN() { Irn = gen.Irn, CnlRsn = "1", CnlRem = "Wrong entry" };

            TxnRespWithObj<RespPlCancelIRN> cnl = await eInvoiceAPI.CancelIRNIRNAsync(session, cancel);
            Assert.True(cnl.IsSuccess, cnl.TxnOutcome);
            Assert.Equal(gen.Irn, cnl.RespObj.Irn);
            Assert.False(string.IsNullOrEmpty(cnl.RespObj.CancelDate));
            // After the cancel, reading the IRN shows status CNL instead of ACT.
            Assert.Equal("CNL", (await eInvoiceAPI.GetEInvDetailsAsync(session, gen.Irn)).RespObj.Status);

            TxnRespWithObj<RespPlCancelIRN> again = await eInvoiceAPI.CancelIRNIRNAsync(session, cancel);
            Assert.False(again.IsSuccess);
            // A second cancel of the same IRN fails; only the prefix of the outcome text is
            // checked here, not ErrorDetails.
            Assert.StartsWith("9999", again.TxnOutcome);
        }
    }
}
