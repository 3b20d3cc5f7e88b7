/*
 * Classes that Newtonsoft.Json maps to and from the portal's Json, so the property names and their
 * case must match the portal's fields. ReqPl, RespStatusPl and RespPl form the envelope that
 * SharedAPI sends and scans. The auth classes carry sign-in, and the remaining classes are the
 * decrypted Data of each API. Value-type fields such as the amounts are always serialized, as 0
 * when unset.
 */
using System.Collections.Generic;
using System.Drawing;

namespace BelteRio.API
{
    // Request and response payloads of the portal, with the portal's field names.

    public class ReqPl
    {
        public string Data { get; set; }
        /// <summary>
        /// The lower-case name is kept because the Json field is "action". When unset, it is
        /// serialized as null.
        /// </summary>
        public string action { get; set; }
    }

    public class RespStatusPl
    {
        public string Status { get; set; }
        public List<RespErrDetailsPl> ErrorDetails { get; set; }
        public List<RespInfoDtlsPl> InfoDtls { get; set; }
    }

    public class RespPl : RespStatusPl
    {
        /// <summary>
        /// Data is the Base64 of the Json answer encrypted under the session's Sek, and
        /// CallAPIAsync decrypts it.
        /// </summary>
        public string Data { get; set; }
    }

    public class AuthReqPl
    {
        public string UserName { get; set; }
        public string Password { get; set; }
        public string AppKey { get; set; }
        public bool ForceRefreshAccessToken { get; set; }
    }

    public class RespAuthPl : RespStatusPl
    {
        /// <summary>
        /// Unlike RespPl, the sign-in answer's Data is a plain Json object. Only the Sek inside it
        /// is encrypted, with the AppKey.
        /// </summary>
        public RespAuthDataPl Data { get; set; }
    }

    public class RespAuthDataPl
    {
        public string ClientId { get; set; }
        public string UserName { get; set; }
        public string AuthToken { get; set; }
        /// <summary>
        /// This is still encrypted under the AppKey and must be decrypted before it can serve as
        /// the session's Sek.
        /// </summary>
        public string Sek { get; set; }
        public string TokenExpiry { get; set; }
    }

    /// <summary>
    /// The e-invoice, with the mandatory parts of the portal's schema.
    /// </summary>
    public class ReqPlGenIRN
    {
        public string Version { get; set; }
        public TranDetails TranDtls { get; set; }
        public DocDetails DocDtls { get; set; }
        public SellerDetails SellerDtls { get; set; }
        public BuyerDetails BuyerDtls { get; set; }
        public List<ItemDetails> ItemList { get; set; }
        public ValDetails ValDtls { get; set; }

        public class TranDetails
        {
            public string TaxSch { get; set; }
            public string SupTyp { get; set; }
        }

        public class DocDetails
        {
            public string Typ { get; set; }
            public string No { get; set; }
            public string Dt { get; set; }
        }

        public class SellerDetails
        {
            public string Gstin { get; set; }
            public string LglNm { get; set; }
            public string Addr1 { get; set; }
            public string Loc { get; set; }
            public int Pin { get; set; }
            public string Stcd { get; set; }
        }

        /// <summary>
        /// BuyerDetails inherits every seller field, so the buyer's Json carries them all plus Pos,
        /// the place of supply.
        /// </summary>
        public class BuyerDetails : SellerDetails
        {
            public string Pos { get; set; }
        }

        public class ItemDetails
        {
            public string SlNo { get; set; }
            public string IsServc { get; set; }
            public string HsnCd { get; set; }
            public double Qty { get; set; }
            public string Unit { get; set; }
            public double UnitPrice { get; set; }
            public double TotAmt { get; set; }
            public double AssAmt { get; set; }
            public double GstRt { get; set; }
            public double IgstAmt { get; set; }
            /// <summary>
            /// CgstAmt and SgstAmt are doubles rather than nullable, so an IGST-only item still
            /// sends them as 0.
            /// </summary>
            public double CgstAmt { get; set; }
            public double SgstAmt { get; set; }
            public double TotItemVal { get; set; }
        }

        public class ValDetails
        {
            public double AssVal { get; set; }
            public double CgstVal { get; set; }
            public double SgstVal { get; set; }
            public double IgstVal { get; set; }
            public double TotInvVal { get; set; }
        }
    }

    public class RespPlGenIRN
    {
        public long AckNo { get; set; }
        public string AckDt { get; set; }
        public string Irn { get; set; }
        public string SignedInvoice { get; set; }
        public string SignedQRCode { get; set; }
        public string Status { get; set; }
        public RespGenIRNInvData ExtractedSignedInvoiceData { get; set; }
        public string JwtIssuer { get; set; }
        public RespGenIRNQrCodeData ExtractedSignedQrCode { get; set; }
        public Bitmap QrCodeImage { get; set; }
    }

    /// <summary>
    /// The invoice as signed by the portal.
    /// </summary>
    public class RespGenIRNInvData : ReqPlGenIRN
    {
        public string Irn { get; set; }
        public long AckNo { get; set; }
        public string AckDt { get; set; }
    }

    public class RespGenIRNQrCodeData
    {
        public string SellerGstin { get; set; }
        public string BuyerGstin { get; set; }
        public string DocNo { get; set; }
        public string DocTyp { get; set; }
        public string DocDt { get; set; }
        public double TotInvVal { get; set; }
        /// <summary>
        /// ItemCnt is the number of lines in ItemList. For the two-item example it is 2.
        /// </summary>
        public int ItemCnt { get; set; }
        public string MainHsnCode { get; set; }
        public string Irn { get; set; }
        public string IrnDt { get; set; }
    }

    /// <summary>
    /// Payload of the portal's signed JWTs: data is itself Json text.
    /// </summary>
    public class ExtractedRespGenIRN
    {
        /// <summary>
        /// data holds Json text, so it must be parsed a second time into RespGenIRNInvData or
        /// RespGenIRNQrCodeData.
        /// </summary>
        public string data { get; set; }
        public string iss { get; set; }
    }

    public class ReqPlCancelIRN
    {
        public string Irn { get; set; }
        public string CnlRsn { get; set; }
        public string CnlRem { get; set; }
    }

    public class RespPlCancelIRN
    {
        public string Irn { get; set; }
        public string CancelDate { get; set; }
    }

    public class RespPlGetGSTIN
    {
        public string Gstin { get; set; }
        public string TradeName { get; set; }
        public string LegalName { get; set; }
        public string AddrBnm { get; set; }
        public string AddrBno { get; set; }
        public string AddrFlno { get; set; }
        public string AddrSt { get; set; }
        public string AddrLoc { get; set; }
        public string StateCode { get; set; }
        public string AddrPncd { get; set; }
        public string TxpType { get; set; }
        public string Status { get; set; }
        public string BlkStatus { get; set; }
        public string DtReg { get; set; }
        public string DtDReg { get; set; }
    }

    public class ReqPlGenEwbByIRN
    {
        public string Irn { get; set; }
        public int Distance { get; set; }
        public string TransMode { get; set; }
        public string TransId { get; set; }
        public string TransName { get; set; }
        public string TransDocDt { get; set; }
        public string TransDocNo { get; set; }
        public string VehNo { get; set; }
        public string VehType { get; set; }
    }

    public class RespPlGenEwbByIRN
    {
        public long EwbNo { get; set; }
        public string EwbDt { get; set; }
        public string EwbValidTill { get; set; }
    }

    public class RespGetEWBByIRN : RespPlGenEwbByIRN
    {
        public string Status { get; set; }
        public string GenGstin { get; set; }
    }

    public class ReqPlCancelEWB
    {
        public long ewbNo { get; set; }
        public int cancelRsnCode { get; set; }
        public string cancelRmrk { get; set; }
    }

    public class RespPlCancelEWB
    {
        /// <summary>
        /// The answer names the number ewayBillNo, not EwbNo as the generation answer does.
        /// </summary>
        public long ewayBillNo { get; set; }
        public string cancelDate { get; set; }
    }

    public class VerifyRespPl
    {
        public bool IsVerified { get; set; }
        public string Message { get; set; }
    }
}
