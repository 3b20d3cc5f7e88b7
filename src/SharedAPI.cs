/*
 * Sends every call except sign-in to the portal, then hands back its decrypted Data as Json text
 * in a TxnRespWithObj. Each public method funnels into CallAPIAsync. CallAPIAsync checks the
 * session, builds the URL and headers, and encrypts any body with the session's Sek. It then scans
 * the response with APITools.ScanAPIResponse, decrypts Data on success, and always logs the
 * transaction. The session must already hold a Sek and an auth token that has not expired, or no
 * request is sent.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;

using Newtonsoft.Json;
using RestSharp;
using BelteRio.API;

namespace BelteRio
{
    /// <summary>
    /// The calls that every API but Auth goes through: the session is checked, the body is encrypted with the
    /// Sek, the response is scanned and its Data decrypted with the Sek, and the transaction is logged.
    /// </summary>
    public static class SharedAPI
    {
        /// <summary>
        /// Here action is the path posted to, and the body's action field is sent as null.
        /// </summary>
        public static Task<TxnRespWithObj<string>> PostAPIAsync<T>(eInvoiceSession eInvSession, string action, T payload, bool LogJsonFile = false)
        {
            return PostAPIWithActionAsync(eInvSession, action, payload, null, LogJsonFile);
        }

        /// <summary>
        /// Posts to {BaseUrl}/{apiName}. The action, when given, goes beside the encrypted data in the body.
        /// </summary>
        public static Task<TxnRespWithObj<string>> PostAPIWithActionAsync<T>(eInvoiceSession eInvSession, string apiName, T payload, string action, bool LogJsonFile = false)
        {
            // A payload that is already Json text is sent as it is.
            string json = payload as string ?? JsonConvert.SerializeObject(payload);
            // apiName is used both as the URL path and as the name written to the log.
            return CallAPIAsync(eInvSession, Method.POST, apiName, apiName, null, json, action, LogJsonFile);
        }

        /// <summary>
        /// A GET has no body, so nothing is encrypted. The query parameters go out as plain text.
        /// </summary>
        public static Task<TxnRespWithObj<string>> GetApiAsync(eInvoiceSession eInvSession, string apiPath, string apiName, Dictionary<string, string> queryParams = null)
        {
            return CallAPIAsync(eInvSession, Method.GET, apiPath, apiName, queryParams, null, null, false);
        }

        private static async Task<TxnRespWithObj<string>> CallAPIAsync(eInvoiceSession eInvSession, Method method, string apiPath, string apiName,
            Dictionary<string, string> queryParams, string json, string action, bool LogJsonFile)
        {
            if (eInvSession == null)
            {
                return new TxnRespWithObj<string>() { IsSuccess = false, TxnOutcome = "Error: E_InvoiceSession Not Valid. Please create Credentials for E_Invoice User." };
            }
            TxnRespWithObj<string> retResp = new TxnRespWithObj<string>();
            APITxnLogArgs LogArgs;
            // Passing false requires an auth token that has not expired by the local clock. A
            // failed check skips the request, but it is still logged and returned as a failure.
            TxnResp StartResp = await eInvSession.StartAPITxn(false);
            if (!StartResp.IsSuccess)
            {
                LogArgs = APITools.SetAPITxnLogArgs(apiName, false, StartResp.TxnOutcome, "", "");
            }
            else
            {
                RestClient client = new RestClient(eInvSession.eInvApiSetting.BaseUrl.TrimEnd('/') + "/" + apiPath.TrimStart('/'));
                RestRequest request = new RestRequest(method);
                eInvSession.AddApiHeaders(request, false);
                foreach (KeyValuePair<string, string> param in queryParams ?? new Dictionary<string, string>())
                {
                    request.AddQueryParameter(param.Key, param.Value);
                }
                if (json != null)
                {
                    if (LogJsonFile)
                    {
                        // The plain Json is saved before it is encrypted. For example,
                        // "Invoice/Cancel" becomes a file named Invoice_Cancel_ followed by the
                        // local time to the millisecond.
                        File.WriteAllText(Shared.LibraryFilePath(apiName.Trim('/').Replace('/', '_') + "_" + DateTime.Now.ToString("yyyyMMddHHmmssfff") + ".json"), json);
                    }
                    // The body is {"Data": Base64 of the AES-encrypted UTF-8 Json, "action":
                    // action}.
                    request.AddBody(new ReqPl() { Data = TPCrypto.AesEncryptBase64(Encoding.UTF8.GetBytes(json), eInvSession.eInvApiLoginDetails.Sek), action = action });
                }
                IRestResponse response = await client.ExecuteTaskAsync(request);

                LogArgs = await APITools.ScanAPIResponse(eInvSession, apiName, response);
                retResp.ErrorDetails = LogArgs.ErrorDetails;
                try
                {
                    // The content is read a second time as RespPl to reach Data and InfoDtls.
                    // InfoDtls is kept even on failure, so a duplicate-IRN error still carries the
                    // first invoice's details.
                    RespPl respPl = JsonConvert.DeserializeObject<RespPl>(response.Content);
                    retResp.InfoDetails = respPl?.InfoDtls;
                    if (LogArgs.IsSuccess)
                    {
                        // AesDecryptBase64 returns the plain bytes as Base64, so FromBase64String
                        // restores the bytes before UTF-8 decoding. The result is the Json text
                        // that callers deserialize.
                        retResp.RespObj = Encoding.UTF8.GetString(Convert.FromBase64String(TPCrypto.AesDecryptBase64(respPl.Data, eInvSession.eInvApiLoginDetails.Sek)));
                    }
                }
                catch (Exception e)
                {
                    // A parse or decrypt error only turns a success into a failure. A failed
                    // response whose body cannot be parsed keeps the error that the scan found.
                    if (LogArgs.IsSuccess)
                    {
                        LogArgs = APITools.SetAPITxnLogArgs(apiName, false, "Error while decrypting or decoding received data. " + e.Message, "", "");
                    }
                }
            }
            eInvSession.LogAPITxn(LogArgs);
            retResp.IsSuccess = LogArgs.IsSuccess;
            // For example, a failure reads "2150 Duplicate IRN". On success ErrCode is empty, so
            // the outcome is just "Success".
            retResp.TxnOutcome = (LogArgs.ErrCode + " " + LogArgs.OutcomeMsg).Trim();
            return retResp;
        }
    }
}
