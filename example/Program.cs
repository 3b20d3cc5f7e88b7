// Example: a caller of the library signs in and generates an e-invoice of two items, with the settings and
// login details shipped beside the library (they point at the portal stand-in in stubs/).
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.Threading.Tasks;

using BelteRio.API;

/// <summary>
/// Signs in, generates one e-invoice and prints the result. The settings and login details come
/// from the files beside the library, and the QR image is saved to disk.
/// </summary>
public static class Program
{
    public static int Main()
    {
        // Main blocks on the async run and returns its result as the process exit code: 0 when
        // sign-in and generation both succeed, and 1 when either fails.
        return Run().GetAwaiter().GetResult();
    }

    private static async Task<int> Run()
    {
        // With both flags true, the constructor reads E_InvoiceApiSetting.json and
        // E_InvoiceApiLoginDetails.json from the library's folder, so it throws when either file
        // is absent.
        eInvoiceSession session = new eInvoiceSession(true, true);
        TxnRespWithObj<eInvoiceSession> auth = await eInvoiceAPI.GetAuthTokenAsync(session);
        Console.WriteLine("Sign in: " + auth.IsSuccess + " " + auth.TxnOutcome);
        if (!auth.IsSuccess) return 1;

        string gstin = session.eInvApiLoginDetails.GSTIN;
        // The tax is IGST because the seller's state (29) differs from the buyer's state and place
        // of supply (27). Item 1 is 2 × 40000 = 80000 plus 18% = 14400, giving 94400. Item 2 is
        // 5000 + 900 = 5900. The totals are AssVal 85000, IgstVal 15300 and TotInvVal 100300.
        ReqPlGenIRN invoice = new ReqPlGenIRN()
        {
            Version = "1.1",
            TranDtls = new ReqPlGenIRN.TranDetails() { TaxSch = "GST", SupTyp = "B2B" },
            DocDtls = new ReqPlGenIRN.DocDetails() { Typ = "INV", No = "EX/0001", Dt = DateTime.Today.ToString("dd/MM/yyyy") },
            SellerDtls = new ReqPlGenIRN.SellerDetails() { Gstin = gstin, LglNm = "Belte Traders Private Limited", Addr1 = "12 MG Road", Loc = "Bengaluru", Pin = 560001, Stcd = "29" },
            BuyerDtls = new ReqPlGenIRN.BuyerDetails() { Gstin = "27AAFCR5678D1Z2", LglNm = "Rio Supplies LLP", Pos = "27", Addr1 = "7 Marine Drive", Loc = "Mumbai", Pin = 400002, Stcd = "27" },
            ItemList = new List<ReqPlGenIRN.ItemDetails>()
            {
                new ReqPlGenIRN.ItemDetails() { SlNo = "1", IsServc = "N", HsnCd = "84713010", Qty = 2, Unit = "NOS", UnitPrice = 40000, TotAmt = 80000, AssAmt = 80000, GstRt = 18, IgstAmt = 14400, TotItemVal = 94400 },
                new ReqPlGenIRN.ItemDetails() { SlNo = "2", IsServc = "Y", HsnCd = "998713", Qty = 1, Unit = "OTH", UnitPrice = 5000, TotAmt = 5000, AssAmt = 5000, GstRt = 18, IgstAmt = 900, TotItemVal = 5900 }
            },
            ValDtls = new ReqPlGenIRN.ValDetails() { AssVal = 85000, IgstVal = 15300, TotInvVal = 100300 }
        };
        TxnRespWithObj<RespPlGenIRN> gen = await eInvoiceAPI.GenIRNAsync(session, invoice, 300);
        Console.WriteLine("Generate: " + gen.IsSuccess + " " + gen.TxnOutcome);
        if (!gen.IsSuccess) return 1;

        RespGenIRNQrCodeData qr = gen.RespObj.ExtractedSignedQrCode;
        Console.WriteLine("Irn: " + gen.RespObj.Irn);
        Console.WriteLine("AckNo: " + gen.RespObj.AckNo + " of " + gen.RespObj.AckDt);
        Console.WriteLine("QR data: seller " + qr.SellerGstin + ", buyer " + qr.BuyerGstin + ", " + qr.DocTyp + " " + qr.DocNo + " of " + qr.DocDt
            + ", value " + qr.TotInvVal + ", " + qr.ItemCnt + " items, main HSN " + qr.MainHsnCode);
        // The file is written to the current working directory. Save throws if QrCodeImage was
        // left null.
        gen.RespObj.QrCodeImage.Save("einvoice-qr.png", ImageFormat.Png);
        Console.WriteLine("QR image saved to einvoice-qr.png");
        return 0;
    }
}
