/*
 * Shared helpers for all the test classes. The static constructor starts the local portal once per
 * run, SignedInAsync points the library at it and signs in, and the other helpers build a fixed
 * two-item invoice, register it and count the lines in the library's transaction log. The portal,
 * its stored invoices and the log file are shared by every test, so the assembly attribute turns
 * off parallel runs. Because of that, a log count taken before and after a call sees only that
 * call's lines.
 */
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

using BelteRio.API;
using BelteRio.Stubs;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BelteRio.API.Tests
{
    /// <summary>
    /// Starts the portal stand-in once, on the port that the shipped settings name, and makes invoices for the tests.
    /// </summary>
    public static class Portal
    {
        /// <summary>
        /// Runs before the first use of any Portal member, so whichever test touches Portal first
        /// starts the portal and later tests reuse it.
        /// </summary>
        static Portal()
        {
            new PortalStub().Start();
        }

        public static async Task<eInvoiceSession> SignedInAsync()
        {
            // GspApiBaseUrl is static, so setting it redirects every session in the process to the
            // local portal.
            eInvoiceSession.GspApiBaseUrl = "http://127.0.0.1:8585/gsp";
            eInvoiceSession session = new eInvoiceSession(true, true);
            // A failed sign-in stops the calling test here, so later asserts can count on a valid
            // token.
            Assert.True((await eInvoiceAPI.GetAuthTokenAsync(session)).IsSuccess);
            return session;
        }

        public static int LogLines()
        {
            string log = Shared.LibraryFilePath("E_InvoiceApiTxnLog.txt");
            // A missing log counts as zero lines, so the first logged call still yields a
            // difference of one.
            return File.Exists(log) ? File.ReadAllLines(log).Length : 0;
        }

        /// <summary>
        /// Every call returns the same invoice apart from DocNo, and its figures agree: items of
        /// 590 and 2360 make 2950, which is 2500 assessable plus 450 IGST at 18%.
        /// </summary>
        public static ReqPlGenIRN Invoice(string DocNo)
        {
            return new ReqPlGenIRN()
            {
                Version = "1.1",
                TranDtls = new ReqPlGenIRN.TranDetails() { TaxSch = "GST", SupTyp = "B2B" },
                DocDtls = new ReqPlGenIRN.DocDetails() { Typ = "INV", No = DocNo, Dt = "10/12/2026" },
                SellerDtls = new ReqPlGenIRN.SellerDetails() { Gstin = "29AAACB1234C1Z5", LglNm = "Belte Traders", Addr1 = "12 MG Road", Loc = "Bengaluru", Pin = 560001, Stcd = "29" },
                BuyerDtls = new ReqPlGenIRN.BuyerDetails() { Gstin = "27AAFCR5678D1Z2", LglNm = "Rio Supplies", Pos = "27", Addr1 = "7 Marine Drive", Loc = "Mumbai", Pin = 400002, Stcd = "27" },
                ItemList = new List<ReqPlGenIRN.ItemDetails>()
                {
                    new ReqPlGenIRN.ItemDetails() { SlNo = "1", IsServc = "Y", HsnCd = "998713", Qty = 1, Unit = "OTH", UnitPrice = 500, TotAmt = 500, AssAmt = 500, GstRt = 18, IgstAmt = 90, TotItemVal = 590 },
                    new ReqPlGenIRN.ItemDetails() { SlNo = "2", IsServc = "N", HsnCd = "84713010", Qty = 2, Unit = "NOS", UnitPrice = 1000, TotAmt = 2000, AssAmt = 2000, GstRt = 18, IgstAmt = 360, TotItemVal = 2360 }
                },
                ValDtls = new ReqPlGenIRN.ValDetails() { AssVal = 2500, IgstVal = 450, TotInvVal = 2950 }
            };
        }

        /// <summary>
        /// Registers Portal.Invoice(DocNo) with default options and fails the test unless it
        /// succeeds, so each DocNo can be used only once per run because a repeat is refused as a
        /// duplicate.
        /// </summary>
        public static async Task<RespPlGenIRN> GenerateAsync(eInvoiceSession session, string DocNo)
        {
            TxnRespWithObj<RespPlGenIRN> gen = await eInvoiceAPI.GenIRNAsync(session, Invoice(DocNo));
            Assert.True(gen.IsSuccess, gen.TxnOutcome);
            return gen.RespObj;
        }
    }
}
