/*
 * Covers taxpayer lookups and the e-way bill calls made against a registered IRN. The GSTIN tests
 * query numbers the portal knows and one it does not. The e-way bill tests first register an
 * invoice through Portal.GenerateAsync and create an e-way bill for its IRN with GenerateEwbAsync,
 * then read it, request it again or cancel it. Each e-way bill test uses its own document number,
 * so every IRN is new to that test.
 */
using System;
using System.Globalization;
using System.Threading.Tasks;

using Xunit;

namespace BelteRio.API.Tests
{
    public class EwbAndGstinTests
    {
        [Fact]
        public async Task GstinDetailsGiveTheTaxpayerAndAnUnknownOneFails()
        {
            eInvoiceSession session = await Portal.SignedInAsync();
            // This is the buyer GSTIN used in Portal.Invoice, and the name and PIN come back from
            // the portal's taxpayer record.
            TxnRespWithObj<RespPlGetGSTIN> details = await eInvoiceAPI.GetGSTINDetailsAsync(session, "27AAFCR5678D1Z2");
            Assert.True(details.IsSuccess, details.TxnOutcome);
            Assert.Equal("Rio Supplies LLP", details.RespObj.LegalName);
            Assert.Equal("400002", details.RespObj.AddrPncd);

            // An unregistered GSTIN fails, and the portal's code leads TxnOutcome.
            TxnRespWithObj<RespPlGetGSTIN> unknown = await eInvoiceAPI.GetGSTINDetailsAsync(session, "07AAAAA0000A1Z0");
            Assert.False(unknown.IsSuccess);
            Assert.StartsWith("3028", unknown.TxnOutcome);
        }

        [Fact]
        public async Task SyncGstinGivesTheTaxpayer()
        {
            eInvoiceSession session = await Portal.SignedInAsync();
            // Sync returns the same RespPlGetGSTIN shape; this taxpayer's Status is CNL, and
            // DtDReg is in year-month-day form.
            TxnRespWithObj<RespPlGetGSTIN> synced = await eInvoiceAPI.SyncGSTINAsync(session, "33AABCK9012E1Z8");
            Assert.True(synced.IsSuccess, synced.TxnOutcome);
            Assert.Equal("CNL", synced.RespObj.Status);
            Assert.Equal("2024-03-31", synced.RespObj.DtDReg);
        }

        /// <summary>
        /// Registers an e-way bill for the given IRN with fixed transport details, fails the test
        /// unless it succeeds, and returns the parsed response so that callers can read EwbNo and
        /// the dates.
        /// </summary>
        private static async Task<RespPlGenEwbByIRN> GenerateEwbAsync(eInvoiceSession session, string Irn)
        {
            TxnRespWithObj<RespPlGenEwbByIRN> ewb = await eInvoiceAPI.GenEwbByIRNAsync(session, new ReqPlGenEwbByIRN()
            {
                Irn = Irn, Distance = 450, TransMode = "1", TransId = "29AAFCR5678D1Z2", TransName = "Rio Carriers", VehNo = "KA01AB1234", VehType = "R"
            });
            Assert.True(ewb.IsSuccess, ewb.TxnOutcome);
            return ewb.RespObj;
        }

        [Fact]
        public async Task EwbForAnIrnIsValidADayPer200KmAndOnlyOnce()
        {
            eInvoiceSession session = await Portal.SignedInAsync();
            RespPlGenIRN gen = await Portal.GenerateAsync(session, "T/EWB/1");
            RespPlGenEwbByIRN ewb = await GenerateEwbAsync(session, gen.Irn);
            // The e-way bill number must have 12 digits.
            Assert.Equal(12, ewb.EwbNo.ToString().Length);
            // Both timestamps use the yyyy-MM-dd HH:mm:ss form, and parsing with the invariant
            // culture keeps the result independent of the machine's locale.
            TimeSpan valid = DateTime.ParseExact(ewb.EwbValidTill, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)
                - DateTime.ParseExact(ewb.EwbDt, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            // The helper sends 450 km and the span must be exactly 3 days, which fits one day per
            // started 200 km: 450 / 200 = 2.25, rounded up to 3.
            Assert.Equal(3, valid.TotalDays);

            // A second e-way bill for the same IRN is refused even with other request values, and
            // the code appears in both TxnOutcome and ErrorDetails.
            TxnRespWithObj<RespPlGenEwbByIRN> again = await eInvoiceAPI.GenEwbByIRNAsync(session, new ReqPlGenEwbByIRN() { Irn = gen.Irn, Distance = 10 });
            Assert.False(again.IsSuccess);
            Assert.StartsWith("4009", again.TxnOutcome);
            Assert.Equal("4009", again.ErrorDetails[0].ErrorCode);
        }

        [Fact]
        public async Task ReadEwbByIrnGivesTheSameEwb()
        {
            eInvoiceSession session = await Portal.SignedInAsync();
            RespPlGenIRN gen = await Portal.GenerateAsync(session, "T/EWB/2");
            RespPlGenEwbByIRN ewb = await GenerateEwbAsync(session, gen.Irn);

            TxnRespWithObj<RespGetEWBByIRN> read = await eInvoiceAPI.GetEWBByIRNAsync(session, gen.Irn);
            Assert.True(read.IsSuccess, read.TxnOutcome);
            Assert.Equal(ewb.EwbNo, read.RespObj.EwbNo);
            Assert.Equal("ACT", read.RespObj.Status);
            // GenGstin matches the seller GSTIN that Portal.Invoice puts on every invoice.
            Assert.Equal("29AAACB1234C1Z5", read.RespObj.GenGstin);
        }

        [Fact]
        public async Task CancelEwbGivesTheDateAndASecondCancelFails()
        {
            eInvoiceSession session = await Portal.SignedInAsync();
            RespPlGenIRN gen = await Portal.GenerateAsync(session, "T/EWB/3");
            RespPlGenEwbByIRN ewb = await GenerateEwbAsync(session, gen.Irn);
            // Cancelling goes by e-way bill number rather than IRN, and the reason is numeric
            // here, unlike the string CnlRsn used when an IRN is cancelled.
            ReqPlCancelEWB cancel = new ReqPlCancelEWB() { ewbNo = ewb.EwbNo, cancelRsnCode = 2, cancelRmrk = "Order cancelled" };

            TxnRespWithObj<RespPlCancelEWB> cnl = await eInvoiceAPI.CancelEWBAsync(session, cancel, "CANEWB");
            Assert.True(cnl.IsSuccess, cnl.TxnOutcome);
            Assert.Equal(ewb.EwbNo, cnl.RespObj.ewayBillNo);
            Assert.False(string.IsNullOrEmpty(cnl.RespObj.cancelDate));

            // Cancelling an e-way bill that is already cancelled fails with an error entry.
            TxnRespWithObj<RespPlCancelEWB> again = await eInvoiceAPI.CancelEWBAsync(session, cancel, "CANEWB");
            Assert.False(again.IsSuccess);
            Assert.Equal("4012", again.ErrorDetails[0].ErrorCode);
        }
    }
}
