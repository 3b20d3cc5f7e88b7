using System.Collections.Generic;

namespace BelteRio.API
{
    /// <summary>
    /// Outcome of a transaction. IsSuccess tells whether it went through; TxnOutcome tells why not.
    /// </summary>
    public class TxnResp
    {
        public bool IsSuccess { get; set; }
        public string TxnOutcome { get; set; }
    }

    /// <summary>
    /// Outcome of a transaction together with the object it returns and the details the portal gave.
    /// </summary>
    public class TxnRespWithObj<T> : TxnResp
    {
        public T RespObj { get; set; }
        public List<RespErrDetailsPl> ErrorDetails { get; set; }
        public List<RespInfoDtlsPl> InfoDetails { get; set; }
    }

    /// <summary>
    /// One entry of the portal's ErrorDetails.
    /// </summary>
    public class RespErrDetailsPl
    {
        public string ErrorCode { get; set; }
        public string ErrorMessage { get; set; }
    }

    /// <summary>
    /// One entry of the portal's InfoDtls. Desc is text for some codes and an object for others
    /// (for DUPIRN it holds AckNo, AckDt and Irn of the first e-invoice).
    /// </summary>
    public class RespInfoDtlsPl
    {
        public string InfCd { get; set; }
        public object Desc { get; set; }
    }
}
