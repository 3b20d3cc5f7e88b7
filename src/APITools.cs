/*
 * Turns the raw REST response of a portal call into the log record that SharedAPI both writes to
 * the transaction log and uses to decide success. ScanAPIResponse first tries to read the portal's
 * Status and ErrorDetails from the Json body. It then picks one of three outcomes: a transport or
 * HTTP failure, a portal success, or a portal error. SetAPITxnLogArgs only fills the record.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using Newtonsoft.Json;
using RestSharp;

namespace BelteRio.API
{
    /// <summary>
    /// What is logged of one API transaction.
    /// </summary>
    public class APITxnLogArgs
    {
        public string APIName { get; set; }
        public bool IsSuccess { get; set; }
        public string OutcomeMsg { get; set; }
        public string ErrCode { get; set; }
        public string ErrMsg { get; set; }
        public List<RespErrDetailsPl> ErrorDetails { get; set; }
    }

    public static class APITools
    {
        public static APITxnLogArgs SetAPITxnLogArgs(string APIName, bool IsSuccess, string OutcomeMsg, string ErrCode, string ErrMsg)
        {
            return new APITxnLogArgs() { APIName = APIName, IsSuccess = IsSuccess, OutcomeMsg = OutcomeMsg, ErrCode = ErrCode, ErrMsg = ErrMsg };
        }

        /// <summary>
        /// Turns a response into log args. It is a success only when the portal's Status is 1. A transport or
        /// GSP-level failure gets an ErrCode starting with "GSP"; a portal error gets the portal's codes and messages.
        /// </summary>
        public static Task<APITxnLogArgs> ScanAPIResponse(eInvoiceSession eInvSession, string APIName, IRestResponse response)
        {
            APITxnLogArgs LogArgs;
            RespStatusPl respStatus = null;
            try
            {
                // A body that is not Json leaves respStatus null instead of throwing, so the HTTP
                // checks below still run.
                respStatus = JsonConvert.DeserializeObject<RespStatusPl>(response.Content);
            }
            catch (JsonException)
            {
            }
            List<RespErrDetailsPl> errors = respStatus?.ErrorDetails ?? new List<RespErrDetailsPl>();

            if (response.ResponseStatus != ResponseStatus.Completed || !response.IsSuccessful)
            {
                string msg = response.ErrorMessage ?? errors.Select(e => e.ErrorMessage).FirstOrDefault() ?? response.StatusDescription;
                LogArgs = SetAPITxnLogArgs(APIName, false, msg, "GSP" + (int)response.StatusCode, msg);
                LogArgs.ErrorDetails = new List<RespErrDetailsPl>() { new RespErrDetailsPl() { ErrorCode = LogArgs.ErrCode, ErrorMessage = msg } };
            }
            else if (respStatus?.Status == "1")
            {
                LogArgs = SetAPITxnLogArgs(APIName, true, "Success", "", "");
            }
            else
            {
                // Two errors give the message "msg1; msg2" and the ErrCode "2150,2211". With no
                // ErrorDetails at all, both are empty and the call still counts as failed.
                string msg = string.Join("; ", errors.Select(e => e.ErrorMessage));
                LogArgs = SetAPITxnLogArgs(APIName, false, msg, string.Join(",", errors.Select(e => e.ErrorCode)), msg);
                LogArgs.ErrorDetails = errors;
            }
            return Task.FromResult(LogArgs);
        }
    }
}
