/*
 * Wraps the e-invoice service's HTTP calls as static methods that take an eInvoiceSession and
 * return a TxnRespWithObj holding a success flag, an outcome message and a typed result.
 * GetAuthTokenAsync sends an encrypted login and stores the returned AuthToken, Sek, expiry and
 * client id on the session. Every other session-based method here passes that session on to
 * SharedAPI's POST or GET helpers. Those helpers return the reply text, which each method
 * deserializes into its own type. IRN replies go through ParseIrnResp, which unpacks the signed
 * invoice and QR tokens and renders a QR bitmap. The VerifySignedInvoice string overload and
 * DynamicB2CQrCode instead build their own RestSharp requests against GspApiBaseUrl, with the ASP
 * id, password and GSTIN sent as headers.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text;

using Jose;
using Newtonsoft.Json;
using RestSharp;
using BelteRio;
using ZXing;
using ZXing.QrCode;

namespace BelteRio.API
{
    /// <summary>
    /// Defines all the API's. Note that all the API's are static & hence can be used without instantiating this class
    /// </summary>
    public static class eInvoiceAPI
    {
        /// <summary>
        /// API for getting auth Token. It returns a object of type TxnRespWithObj<eInvoiceSession>
        /// Check whether the transaction is a success by refering to TxnRespWithObj.IsSuccess. If transaction is success
        /// Get the e-Invoice Object from TxnRespWithObj.RespObj.
        /// 
        /// If transaction is not success, then refer to TxnRespWithObj.TxnOutcome to understand error message.
        /// </summary>
        public static async System.Threading.Tasks.Task<TxnRespWithObj<eInvoiceSession>> GetAuthTokenAsync(
            eInvoiceSession eInvSession, bool ForceRefreshAccessToken = false)
        {
            // isSuccess carries the outcome through every branch and is what the final result
            // reports. It starts false, so the start-failure path reports failure without having
            // to set it.
            bool isSuccess = false;
            AuthReqPl reqToken = new AuthReqPl();
            // A null session returns at once without logging, because logging goes through
            // LogAPITxn on the session itself.
            if (eInvSession == null)
            {
                return new TxnRespWithObj<eInvoiceSession>()
                {
                    IsSuccess = false,
                    TxnOutcome = "Error: E_InvoiceSession Not Valid. Please create Credentials for E_Invoice User."
                };
            }

            APITxnLogArgs LogArgs;
            TxnResp StartResp = await eInvSession.StartAPITxn(true); // Always force start API session if not started already
            // The assignment inside the condition records the start result. When the session
            // cannot start, no request is sent and only a log entry with the start outcome is
            // built.
            if (!(isSuccess = StartResp.IsSuccess))
            {
                LogArgs = APITools.SetAPITxnLogArgs("Auth", isSuccess, StartResp.TxnOutcome, "", "");
            }
            else
            {
                // The endpoint is the configured AuthUrl, lowercased, with "/auth" appended.
                RestClient client = new RestClient(eInvSession.eInvApiSetting.AuthUrl.ToLower() + "/auth");

                // IsLive is false whenever the GSP name contains "sandbox" in any letter case, so
                // "MySandBox" gives false. The flag is passed to EncryptUsingPubKey below.
                bool IsLive = !eInvSession.eInvApiSetting.GSPName.ToLower().Contains("sandbox");

                RestRequest request = new RestRequest(Method.POST);
                eInvSession.AddApiHeaders(request, true);

                # region Adding data to body in json fromat
                reqToken.UserName = eInvSession.eInvApiLoginDetails.UserName;
                reqToken.ForceRefreshAccessToken = ForceRefreshAccessToken;
                // A fresh AES key is made on every call and written to the session before sending.
                // The Sek in the reply is decrypted with the AppKey read back from the session, so
                // that stored key must be the one sent in this request.
                byte[] UnEncKey = TPCrypto.GenAesKey();
                eInvSession.eInvApiLoginDetails.AppKey = Convert.ToBase64String(UnEncKey);
                reqToken.AppKey = Convert.ToBase64String(UnEncKey);

                reqToken.Password = eInvSession.eInvApiLoginDetails.Password;

                // The whole request, including the password and the new AppKey, is serialized to
                // JSON before encryption.
                string WholeData = JsonConvert.SerializeObject(reqToken);


                // The JSON is UTF-8 encoded, base64 encoded, and that base64 text is UTF-8 encoded
                // again before public-key encryption. For example, "{}" becomes the text "e30="
                // before it is encrypted.
                string EncData = TPCrypto.EncryptUsingPubKey(Encoding.UTF8.GetBytes(Convert.ToBase64String(Encoding.UTF8.GetBytes(WholeData))), IsLive);

                // Only the ciphertext travels in the body, under Data.
                ReqPl dataToSend = new ReqPl
                {
                    Data = EncData
                };

                request.AddBody(dataToSend);	//by defaulit request are of format Json and hence no processing needed.
                #endregion 
                var response = await client.ExecuteTaskAsync(request);

                // ScanAPIResponse sets the success flag, error code and message used for the log
                // from the raw response. The body is deserialized separately below.
                LogArgs = await APITools.ScanAPIResponse(eInvSession, "Auth", response);

                RespAuthPl RespDataObj = new RespAuthPl();

                // Deserialize JSON data
                try
                {
                    // The body is deserialized even for failure replies so that ErrorDetails can
                    // be read from it. Newtonsoft returns null for empty content, which the ?.
                    // below allows for.
                    RespDataObj = JsonConvert.DeserializeObject<RespAuthPl>(response.Content);
                }
                catch (Exception e)
                {
                    // This path logs and returns early, so the shared log call at the end is not
                    // reached for it.
                    LogArgs.OutcomeMsg = e.Message + " - Error While Deserializing Responce";
                    eInvSession.LogAPITxn(LogArgs);
                    return new TxnRespWithObj<eInvoiceSession>()
                    {
                        IsSuccess = false,
                        TxnOutcome = LogArgs.OutcomeMsg,
                        RespObj = eInvSession,
                    };
                }

                // Success here depends only on the verdict from ScanAPIResponse, not on the
                // deserialized body.
                if ((isSuccess = (LogArgs.IsSuccess)))
                {
                    try
                    {
                        // When the server hands back the token already stored, the message notes
                        // that it is still valid and quotes the stored expiry before that expiry
                        // is overwritten. The fields are still rewritten below with the returned
                        // values.
                        if (RespDataObj.Data.AuthToken == eInvSession.eInvApiLoginDetails.AuthToken)
                        {
                            LogArgs.OutcomeMsg = "Validity of previous Auth Token is not expired. It will expire on :" + eInvSession.eInvApiLoginDetails.E_InvoiceTokenExp.ToString();
                        }
                        // The Sek comes back encrypted with the AppKey sent in this request. It is
                        // decrypted first and replaced together with the AuthToken, so later calls
                        // always pair the token with the key issued alongside it.
                        string Sek = TPCrypto.AesDecryptBase64(RespDataObj.Data.Sek, eInvSession.eInvApiLoginDetails.AppKey);
                        // The expiry must match "yyyy-MM-dd HH:mm:ss" exactly under the invariant
                        // culture. Any other form throws and lands in the catch.
                        eInvSession.eInvApiLoginDetails.E_InvoiceTokenExp = DateTime.ParseExact(RespDataObj.Data.TokenExpiry, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                        eInvSession.eInvApiLoginDetails.AuthToken = RespDataObj.Data.AuthToken;
                        eInvSession.eInvApiLoginDetails.Sek = Sek;
                        // The client id goes into the settings object, not into the login details.
                        eInvSession.eInvApiSetting.client_id = RespDataObj.Data.ClientId;
                        eInvSession.eInvApiLoginDetails.UserName = RespDataObj.Data.UserName;

                        // The details are written to "E_InvoiceApiLoginDetails.json" only for
                        // sessions that were loaded from that config file.
                        if (eInvSession.LoadAPILoginDetailsFromConfigFile)
                        {
                            Shared.SaveAPILoginDetails(eInvSession.eInvApiLoginDetails, "E_InvoiceApiLoginDetails.json");
                        }
                        // This runs only after every field above has been set, so it sees the new
                        // token, Sek and expiry.
                        eInvSession.AuthTokenRefreshed(eInvSession.eInvApiLoginDetails.IRP);
                        // The log entry is rebuilt from the action name, the success flag and the
                        // message kept so far, with the last two arguments empty.
                        LogArgs = APITools.SetAPITxnLogArgs("Auth", isSuccess, LogArgs.OutcomeMsg, "", "");
                    }
                    catch (Exception e)
                    {
                        // A failure before the token is stored leaves the token, its expiry and the
                        // Sek as they were.
                        isSuccess = false;
                        // The exception text becomes the outcome, and isSuccess stays false for
                        // the returned result.
                        LogArgs.OutcomeMsg = "Error while decrypting or decoding received data. " + e.Message;
                    }
                }
                else
                {
                    // Body error details are attached only when there is an error code that does
                    // not contain "GSP". A code containing "GSP" leaves ErrorDetails unset.
                    if (!string.IsNullOrEmpty(LogArgs.ErrCode) && (!LogArgs.ErrCode.Contains("GSP")))
                    {
                        LogArgs.ErrorDetails = RespDataObj?.ErrorDetails;
                    }
                }
            }
            // A single log entry covers every path that reaches here, including a failed session
            // start.
            eInvSession.LogAPITxn(LogArgs);
            // The outcome joins ErrCode and the message with a space. RespObj is the caller's own
            // session instance, now updated on success.
            return new TxnRespWithObj<eInvoiceSession>()
            {
                IsSuccess = isSuccess,
                TxnOutcome = LogArgs.ErrCode + " " + LogArgs.OutcomeMsg,
                RespObj = eInvSession,
                ErrorDetails = LogArgs.ErrorDetails
            };
        }


        /// <summary>
        /// Posts the typed invoice request through SharedAPI under the "Invoice" action, with
        /// LogJsonFile passed through, and turns the reply into an RespPlGenIRN.
        /// </summary>
        public static async System.Threading.Tasks.Task<TxnRespWithObj<RespPlGenIRN>> GenIRNAsync(
            eInvoiceSession eInvSession, ReqPlGenIRN InvGen, int QrCodeSize = 0, bool LogJsonFile = false)
        {
            bool isSuccess = false;
            // This default text is replaced by the outcome from SharedAPI before it is ever
            // returned.
            string retString = "Errors in EInvoice Generation.";

            RespPlGenIRN RespIrnGenRespPl = null;


            TxnRespWithObj<RespPlGenIRN> retTxnRespWithObj = null;

            string action = "Invoice";
            TxnRespWithObj<string> TxnResp = await SharedAPI.PostAPIAsync<ReqPlGenIRN>(eInvSession, action, InvGen, LogJsonFile);
            retString = TxnResp.TxnOutcome;


            if (isSuccess = TxnResp.IsSuccess)
            {

                retTxnRespWithObj = new TxnRespWithObj<RespPlGenIRN>();
                try
                {
                    // ParseIrnResp decodes both signed tokens and renders the QR image. An
                    // exception in any of those steps goes to the catch.
                    RespIrnGenRespPl = eInvoiceAPI.ParseIrnResp(TxnResp.RespObj, QrCodeSize);

                    retTxnRespWithObj.RespObj = RespIrnGenRespPl;
                    retTxnRespWithObj.IsSuccess = isSuccess;
                    retTxnRespWithObj.TxnOutcome = retString;

                }
                catch (Exception e)
                {
                    retTxnRespWithObj.TxnOutcome = "Error while parsing Irn Responce" + e.Message;
                    retTxnRespWithObj.IsSuccess = false;
                    // The catch falls back to a plain deserialize, so the caller still gets the
                    // raw fields such as SignedInvoice, without the extracted data or the image.
                    RespIrnGenRespPl = JsonConvert.DeserializeObject<RespPlGenIRN>(TxnResp.RespObj);
                    retTxnRespWithObj.RespObj = RespIrnGenRespPl;

                }
            }
            else
            {
                // On failure the result carries an empty RespPlGenIRN rather than null, plus
                // SharedAPI's error and info details.
                retTxnRespWithObj = new TxnRespWithObj<RespPlGenIRN>();
                RespIrnGenRespPl = new RespPlGenIRN();
                retTxnRespWithObj.IsSuccess = false;
                retTxnRespWithObj.TxnOutcome = retString;
                retTxnRespWithObj.RespObj = RespIrnGenRespPl;
                retTxnRespWithObj.ErrorDetails = TxnResp.ErrorDetails;
                retTxnRespWithObj.InfoDetails = TxnResp.InfoDetails;
            }

            return retTxnRespWithObj;

        }

        /// <summary>
        /// Takes the invoice as ready-made JSON text and passes it to PostAPIAsync with string as
        /// the type argument. This overload has no LogJsonFile option, and it copies InfoDetails
        /// and ErrorDetails on every path, including success.
        /// </summary>
        public static async System.Threading.Tasks.Task<TxnRespWithObj<RespPlGenIRN>> GenIRNAsync(
eInvoiceSession eInvSession, string JsonPayload, int QrCodeSize = 0)
        {
            bool isSuccess = false;
            string retString = "Errors in EWB Generation.";

            TxnRespWithObj<RespPlGenIRN> retTxnRespWithObj = null;

            string action = "Invoice";
            TxnRespWithObj<string> TxnResp = await SharedAPI.PostAPIAsync<string>(eInvSession, action, JsonPayload);
            retString = TxnResp.TxnOutcome;


            if (isSuccess = TxnResp.IsSuccess)
            {
                retTxnRespWithObj = new TxnRespWithObj<RespPlGenIRN>();
                try
                {
                    // The same ParseIrnResp decoding as the typed overload, with the same
                    // plain-deserialize fallback in the catch.
                    retTxnRespWithObj.RespObj = eInvoiceAPI.ParseIrnResp(TxnResp.RespObj, QrCodeSize);
                    retTxnRespWithObj.IsSuccess = isSuccess;
                    retTxnRespWithObj.InfoDetails = TxnResp.InfoDetails;
                    retTxnRespWithObj.ErrorDetails = TxnResp.ErrorDetails;
                    retTxnRespWithObj.TxnOutcome = retString;
                }
                catch (Exception e)
                {
                    retTxnRespWithObj.TxnOutcome = "Error while parsing Irn Responce" + e.Message;
                    retTxnRespWithObj.IsSuccess = false;
                    retTxnRespWithObj.InfoDetails = TxnResp.InfoDetails;
                    retTxnRespWithObj.ErrorDetails = TxnResp.ErrorDetails;
                    retTxnRespWithObj.RespObj = JsonConvert.DeserializeObject<RespPlGenIRN>(TxnResp.RespObj);
                }
            }
            else
            {
                // On failure it returns an empty RespPlGenIRN along with SharedAPI's details.
                retTxnRespWithObj = new TxnRespWithObj<RespPlGenIRN>();
                retTxnRespWithObj.IsSuccess = false;
                retTxnRespWithObj.TxnOutcome = retString;
                retTxnRespWithObj.RespObj = new RespPlGenIRN();
                retTxnRespWithObj.ErrorDetails = TxnResp.ErrorDetails;
                retTxnRespWithObj.InfoDetails = TxnResp.InfoDetails;
            }
            return retTxnRespWithObj;
        }

        /// <summary>
        /// Decodes in two layers: the JWT payload is a JSON object whose data member is itself a
        /// JSON string holding the invoice fields.
        /// </summary>
        public static RespGenIRNInvData ExtractDataFromSignedInv(string SignedInvoice)
        {
            RespGenIRNInvData retInvData = new RespGenIRNInvData();
            string JwtBody;
            // Jose.JWT.Payload returns the decoded payload section without checking the signature.
            JwtBody = Jose.JWT.Payload(SignedInvoice);
            ExtractedRespGenIRN extSignedInvData = new ExtractedRespGenIRN();
            extSignedInvData = JsonConvert.DeserializeObject<ExtractedRespGenIRN>(JwtBody);
            // data is a string, so it needs its own deserialize into the invoice type.
            retInvData = JsonConvert.DeserializeObject<RespGenIRNInvData>(extSignedInvData.data);
            return retInvData;
        }



        /// <summary>
        /// The same two-layer decode as ExtractDataFromSignedInv, applied to the signed QR token.
        /// </summary>
        public static RespGenIRNQrCodeData ExtractDataFromSignedQRCode(string SignedQRCode)
        {
            RespGenIRNQrCodeData retInvData = new RespGenIRNQrCodeData();
            string JwtBody;
            JwtBody = Jose.JWT.Payload(SignedQRCode);
            ExtractedRespGenIRN extSignedInvData = new ExtractedRespGenIRN();
            extSignedInvData = JsonConvert.DeserializeObject<ExtractedRespGenIRN>(JwtBody);
            retInvData = JsonConvert.DeserializeObject<RespGenIRNQrCodeData>(extSignedInvData.data);
            return retInvData;
        }

        /// <summary>
        /// Deserializes the outer reply, fills in the decoded invoice and QR data plus the invoice
        /// token's issuer, and attaches a QR bitmap of the signed QR token.
        /// </summary>
        public static RespPlGenIRN ParseIrnResp(string RespContent, int QrCodeSiz)
        {
            string JwtBody;

            // The outer reply is plain JSON; SignedInvoice and SignedQRCode inside it are JWT
            // strings decoded below.
            RespPlGenIRN retRespPlGenIRN = JsonConvert.DeserializeObject<RespPlGenIRN>(RespContent);

            JwtBody = Jose.JWT.Payload(retRespPlGenIRN.SignedInvoice);
            ExtractedRespGenIRN extSignedInvData = new ExtractedRespGenIRN();
            extSignedInvData = JsonConvert.DeserializeObject<ExtractedRespGenIRN>(JwtBody);
            retRespPlGenIRN.ExtractedSignedInvoiceData = JsonConvert.DeserializeObject<RespGenIRNInvData>(extSignedInvData.data);
            // The issuer is taken only from the invoice token, not from the QR token.
            retRespPlGenIRN.JwtIssuer = extSignedInvData.iss;

            // The same holder variable is reused for the QR token, so the invoice token's values
            // are no longer in it.
            extSignedInvData = JsonConvert.DeserializeObject<ExtractedRespGenIRN>(Jose.JWT.Payload(retRespPlGenIRN.SignedQRCode));
            retRespPlGenIRN.ExtractedSignedQrCode = JsonConvert.DeserializeObject<RespGenIRNQrCodeData>(extSignedInvData.data);

            // QrCodeSiz sets both the width and the height, so the image is square.
            QrCodeEncodingOptions options = new QrCodeEncodingOptions
            {
                DisableECI = true,
                CharacterSet = "UTF-8",
                Width = QrCodeSiz,
                Height = QrCodeSiz,
            };

            // The QR encodes the whole SignedQRCode token text, not the extracted fields.
            var writer = new BarcodeWriter();
            writer.Options = options;
            writer.Format = BarcodeFormat.QR_CODE;

            // The writer's output is copied into a new Bitmap before it is stored on the result,
            // and then released.
            using (Bitmap written = writer.Write(retRespPlGenIRN.SignedQRCode))
            {
                retRespPlGenIRN.QrCodeImage = new Bitmap(written);
            }

            return retRespPlGenIRN;
        }

        /// <summary>
        /// Posts a cancel request under "/Invoice/Cancel" and deserializes the reply into
        /// RespPlCancelIRN.
        /// </summary>
        public static async System.Threading.Tasks.Task<TxnRespWithObj<RespPlCancelIRN>> CancelIRNIRNAsync(
    eInvoiceSession eInvSession, ReqPlCancelIRN reqPlCancelIRN, bool LogJsonFile = false)
        {
            bool isSuccess = false;
            string retString = "Errors in EInvoice Cancelation.";

            RespPlCancelIRN RespIRNCancelRespPl = new RespPlCancelIRN();

            TxnRespWithObj<RespPlCancelIRN> retTxnRespWithObj = null;

            string action = "/Invoice/Cancel";

            TxnRespWithObj<string> TxnResp = await SharedAPI.PostAPIAsync<ReqPlCancelIRN>(eInvSession, action, reqPlCancelIRN, LogJsonFile);
            retString = TxnResp.TxnOutcome;

            if (isSuccess = TxnResp.IsSuccess)
            {

                retTxnRespWithObj = new TxnRespWithObj<RespPlCancelIRN>();
                try
                {
                    // If this deserialize throws, RespObj stays null and the outcome is just the
                    // exception message.
                    RespIRNCancelRespPl = JsonConvert.DeserializeObject<RespPlCancelIRN>(TxnResp.RespObj);

                    retTxnRespWithObj.RespObj = RespIRNCancelRespPl;
                    retTxnRespWithObj.IsSuccess = isSuccess;
                    retTxnRespWithObj.TxnOutcome = retString;

                }
                catch (Exception e)
                {
                    retTxnRespWithObj.TxnOutcome = e.Message;
                    retTxnRespWithObj.IsSuccess = false;
                }

            }
            else
            {
                // On failure the result carries an empty RespPlCancelIRN, but no error or info
                // details from SharedAPI.
                retTxnRespWithObj = new TxnRespWithObj<RespPlCancelIRN>();
                RespIRNCancelRespPl = new RespPlCancelIRN();
                retTxnRespWithObj.IsSuccess = false;
                retTxnRespWithObj.TxnOutcome = retString;
                retTxnRespWithObj.RespObj = RespIRNCancelRespPl;
            }

            return retTxnRespWithObj;
        }

        /// <summary>
        /// Fetches a stored e-invoice by IRN and runs it through the same ParseIrnResp decoding as
        /// generation.
        /// </summary>
        public static async System.Threading.Tasks.Task<TxnRespWithObj<RespPlGenIRN>> GetEInvDetailsAsync(
     eInvoiceSession eInvSession, string IRN, int QrCodeSize = 0)
        {
            bool isSuccess = false;
            string retString = "";
            string apiname = "irn";
            RespPlGenIRN RespIrnGenRespPl = null;
            TxnRespWithObj<RespPlGenIRN> retTxnRespWithObj = null;

            // The IRN is appended to the path as given, and "irn" is the API name handed to
            // SharedAPI.
            TxnRespWithObj<string> TxnResp = await SharedAPI.GetApiAsync(eInvSession, "/Invoice/irn/" + IRN, apiname);

            retString = TxnResp.TxnOutcome;

            if (isSuccess = TxnResp.IsSuccess)
            {
                retTxnRespWithObj = new TxnRespWithObj<RespPlGenIRN>();
                try
                {
                    RespIrnGenRespPl = eInvoiceAPI.ParseIrnResp(TxnResp.RespObj, QrCodeSize);

                    retTxnRespWithObj.RespObj = RespIrnGenRespPl;
                    retTxnRespWithObj.IsSuccess = isSuccess;
                    retTxnRespWithObj.TxnOutcome = retString;

                }
                catch (Exception e)
                {
                    retTxnRespWithObj.TxnOutcome = "Error while parsing Irn Responce" + e.Message;
                    retTxnRespWithObj.IsSuccess = false;
                    // As in generation, the fallback keeps the raw reply fields when token
                    // decoding or QR rendering fails.
                    RespIrnGenRespPl = JsonConvert.DeserializeObject<RespPlGenIRN>(TxnResp.RespObj);
                    retTxnRespWithObj.RespObj = RespIrnGenRespPl;

                }
            }
            else
            {
                retTxnRespWithObj = new TxnRespWithObj<RespPlGenIRN>();
                // TxnResp.IsSuccess is always false on this branch.
                retTxnRespWithObj.IsSuccess = TxnResp.IsSuccess;
                retTxnRespWithObj.RespObj = new RespPlGenIRN();
                retTxnRespWithObj.TxnOutcome = TxnResp.TxnOutcome;
                retTxnRespWithObj.ErrorDetails = TxnResp.ErrorDetails;
                retTxnRespWithObj.InfoDetails = TxnResp.InfoDetails;
            }

            return retTxnRespWithObj;


        }

        /// <summary>
        /// Looks up a GSTIN through the "/Master/gstin/" path and deserializes the reply into
        /// RespPlGetGSTIN.
        /// </summary>
        public static async System.Threading.Tasks.Task<TxnRespWithObj<RespPlGetGSTIN>> GetGSTINDetailsAsync(
            eInvoiceSession eInvSession, string GSTIN)
        {
            bool isSuccess = false;
            string retString = "";
            string apiname = "GetGSTINDetails";
            RespPlGetGSTIN respPlGetGSTIN = null;

            string apipath = "/Master/gstin/" + GSTIN;
            TxnRespWithObj<string> TxnResp = await SharedAPI.GetApiAsync(
                eInvSession, apipath, apiname);

            retString = TxnResp.TxnOutcome;

            if (isSuccess = TxnResp.IsSuccess)
            {
                try
                {
                    respPlGetGSTIN = JsonConvert.DeserializeObject<RespPlGetGSTIN>(TxnResp.RespObj);
                }
                catch
                {
                    // The fixed message replaces the service outcome, and RespObj stays null.
                    retString = "Erroe while decoading or decrypting data";
                    isSuccess = false;
                }
            }
            // This result never carries ErrorDetails or InfoDetails, and RespObj is null whenever
            // the call or the deserialize failed.
            return new TxnRespWithObj<RespPlGetGSTIN>()
            {
                IsSuccess = isSuccess,
                TxnOutcome = retString,
                RespObj = respPlGetGSTIN
            };

        }

        /// <summary>
        /// Fetches an EWB by IRN through the "/EwayBill/IRN/" path, with the same result shape as
        /// the GSTIN lookup.
        /// </summary>
        public static async System.Threading.Tasks.Task<TxnRespWithObj<RespGetEWBByIRN>> GetEWBByIRNAsync(
            eInvoiceSession eInvSession, string IRN_No)
        {
            bool isSuccess = false;
            string retString = "";
            string apiname = "GetEWBByIRN";
            RespGetEWBByIRN respPlGetEWB = null;

            string apipath = "/EwayBill/IRN/" + IRN_No;

            TxnRespWithObj<string> TxnResp = await SharedAPI.GetApiAsync(
                eInvSession, apipath, apiname);

            retString = TxnResp.TxnOutcome;

            if (isSuccess = TxnResp.IsSuccess)
            {
                try
                {
                    respPlGetEWB = JsonConvert.DeserializeObject<RespGetEWBByIRN>(TxnResp.RespObj);
                }
                catch
                {
                    retString = "Erroe while decoading or decrypting data";
                    isSuccess = false;
                }
            }
            return new TxnRespWithObj<RespGetEWBByIRN>()
            {
                IsSuccess = isSuccess,
                TxnOutcome = retString,
                RespObj = respPlGetEWB
            };

        }

        /// <summary>
        /// Calls "/Master/syncgstin/" and reuses the RespPlGetGSTIN type for the reply.
        /// </summary>
        public static async System.Threading.Tasks.Task<TxnRespWithObj<RespPlGetGSTIN>> SyncGSTINAsync(
   eInvoiceSession eInvSession, string GSTIN)
        {
            bool isSuccess = false;
            string retString = "";
            string apiname = "SyncGSTIN";
            RespPlGetGSTIN respPlSyncGSTIN = null;

            string apipath = "/Master/syncgstin/" + GSTIN;
            TxnRespWithObj<string> TxnResp = await SharedAPI.GetApiAsync(
                eInvSession, apipath, apiname);

            retString = TxnResp.TxnOutcome;

            if (isSuccess = TxnResp.IsSuccess)
            {
                try
                {
                    respPlSyncGSTIN = JsonConvert.DeserializeObject<RespPlGetGSTIN>(TxnResp.RespObj);
                }
                catch
                {
                    retString = "Erroe while decoading or decrypting data";
                    isSuccess = false;
                }
            }
            return new TxnRespWithObj<RespPlGetGSTIN>()
            {
                IsSuccess = isSuccess,
                TxnOutcome = retString,
                RespObj = respPlSyncGSTIN
            };

        }

        /// <summary>
        /// Posts an EWB request under the "ewaybill" action. On success the outcome and info
        /// details come straight from SharedAPI.
        /// </summary>
        public static async System.Threading.Tasks.Task<TxnRespWithObj<RespPlGenEwbByIRN>> GenEwbByIRNAsync(
    eInvoiceSession eInvSession, ReqPlGenEwbByIRN reqPlGenEwbByIRN, bool LogJsonFile = false)
        {
            RespPlGenEwbByIRN respPlGenEwbByIRN = null;
            TxnRespWithObj<RespPlGenEwbByIRN> retTxnRespWithObj = null;

            string action = "ewaybill";
            TxnRespWithObj<string> TxnResp = await SharedAPI.PostAPIAsync<ReqPlGenEwbByIRN>(eInvSession, action, reqPlGenEwbByIRN, LogJsonFile);

            if (TxnResp.IsSuccess)
            {
                retTxnRespWithObj = new TxnRespWithObj<RespPlGenEwbByIRN>();
                try
                {
                    retTxnRespWithObj.RespObj = JsonConvert.DeserializeObject<RespPlGenEwbByIRN>(TxnResp.RespObj);
                    retTxnRespWithObj.IsSuccess = TxnResp.IsSuccess;
                    retTxnRespWithObj.TxnOutcome = TxnResp.TxnOutcome;
                    retTxnRespWithObj.InfoDetails = TxnResp.InfoDetails;
                }
                catch (Exception e)
                {
                    // On a deserialize failure RespObj stays null and only the exception message
                    // is reported.
                    retTxnRespWithObj.TxnOutcome = e.Message;
                    retTxnRespWithObj.IsSuccess = false;
                }
            }
            else
            {
                retTxnRespWithObj = new TxnRespWithObj<RespPlGenEwbByIRN>();
                respPlGenEwbByIRN = new RespPlGenEwbByIRN();
                retTxnRespWithObj.IsSuccess = TxnResp.IsSuccess;
                retTxnRespWithObj.TxnOutcome = TxnResp.TxnOutcome;
                retTxnRespWithObj.RespObj = respPlGenEwbByIRN;
                retTxnRespWithObj.ErrorDetails = TxnResp.ErrorDetails;
                retTxnRespWithObj.InfoDetails = TxnResp.InfoDetails;
            }

            return retTxnRespWithObj;

        }

        /// <summary>
        /// Unlike the other posts, this one goes through PostAPIWithActionAsync with the API name
        /// "ewayapi" and a caller-supplied action.
        /// </summary>
        public static async System.Threading.Tasks.Task<TxnRespWithObj<RespPlCancelEWB>> CancelEWBAsync(
    eInvoiceSession eInvSession, ReqPlCancelEWB reqPlCancelEWB, string action, bool LogJsonFile = false)
        {
            bool isSuccess = false;
            string retString = "Errors in cancel EWB";

            RespPlCancelEWB respnPlCancelEWB = null;

            TxnRespWithObj<RespPlCancelEWB> retTxnRespWithObj = null;


            string apiname = "ewayapi";
            TxnRespWithObj<string> TxnResp = await SharedAPI.PostAPIWithActionAsync<ReqPlCancelEWB>(eInvSession, apiname, reqPlCancelEWB, action, LogJsonFile);

            retString = TxnResp.TxnOutcome;

            if (isSuccess = TxnResp.IsSuccess)
            {
                retTxnRespWithObj = new TxnRespWithObj<RespPlCancelEWB>();
                try
                {
                    respnPlCancelEWB = JsonConvert.DeserializeObject<RespPlCancelEWB>(TxnResp.RespObj);

                    retTxnRespWithObj.RespObj = respnPlCancelEWB;
                    retTxnRespWithObj.IsSuccess = isSuccess;
                    retTxnRespWithObj.TxnOutcome = retString;

                }
                catch (Exception e)
                {
                    retTxnRespWithObj.TxnOutcome = e.Message;
                    retTxnRespWithObj.IsSuccess = false;

                }
            }
            else
            {
                // On failure it returns an empty RespPlCancelEWB along with SharedAPI's details.
                retTxnRespWithObj = new TxnRespWithObj<RespPlCancelEWB>();
                respnPlCancelEWB = new RespPlCancelEWB();
                retTxnRespWithObj.IsSuccess = false;
                retTxnRespWithObj.TxnOutcome = retString;
                retTxnRespWithObj.RespObj = respnPlCancelEWB;
                retTxnRespWithObj.ErrorDetails = TxnResp.ErrorDetails;
                retTxnRespWithObj.InfoDetails = TxnResp.InfoDetails;
            }

            return retTxnRespWithObj;
        }

        /// <summary>
        /// Varifies the signed bytes with PubKey and returns the varification result.
        /// </summary>
        public static async System.Threading.Tasks.Task<TxnRespWithObj<VerifyRespPl>> VerifySignedInvoice(eInvoiceSession eInvSession,
            RespPlGenIRN respPlGenIRN)
        {
            // Takes the ASP id and password from the session settings and the GSTIN from the login
            // details, so both objects must be set on the session.
            return await VerifySignedInvoice(eInvSession.eInvApiSetting.AspUserId,
                eInvSession.eInvApiSetting.AspPassword,
                eInvSession.eInvApiLoginDetails.GSTIN,
                respPlGenIRN);
        }

        /// <summary>
        /// Varifies the signed bytes with PubKey and returns the varification result.
        /// </summary>
        public static async System.Threading.Tasks.Task<TxnRespWithObj<VerifyRespPl>> VerifySignedInvoice(string aspid, string password, string gstin,
            RespPlGenIRN respPlOfGenIRN)
        {
            // Posts the whole RespPlGenIRN as JSON to GspApiBaseUrl's "/VerifySignedInvoice". It
            // does not use the session token and writes no log entry.
            TxnRespWithObj<VerifyRespPl> retRespObj = null;

            bool isSuccess = false;
            VerifyRespPl respStatus = null;

            var client = new RestClient(eInvoiceSession.GspApiBaseUrl + "/VerifySignedInvoice");
            RestRequest request = new RestRequest(Method.POST);

            request.AddHeader("Gstin", gstin);
            request.AddHeader("aspid", aspid);
            request.AddHeader("password", password);
            request.AddHeader("Content-Type", "application/json; charset=utf-8");

            request.RequestFormat = DataFormat.Json;
            request.AddBody(respPlOfGenIRN);

            try
            {
                IRestResponse response = await client.ExecuteTaskAsync(request);

                // IsSuccess is true whenever a reply is received and deserialized, whatever the
                // HTTP status. The verification result itself is in RespObj.
                respStatus = JsonConvert.DeserializeObject<VerifyRespPl>(response.Content);
                retRespObj = new TxnRespWithObj<VerifyRespPl>();
                retRespObj.RespObj = respStatus;
                retRespObj.IsSuccess = true;
                retRespObj.TxnOutcome = "";
            }
            catch (Exception e)
            {
                // Any exception from the request or the deserialize is reported as its message,
                // with RespObj left null.
                retRespObj = new TxnRespWithObj<VerifyRespPl>();
                retRespObj.IsSuccess = isSuccess;
                retRespObj.TxnOutcome = e.Message;
            }

            return retRespObj;

        }

        /// <summary>
        /// Looks up an IRN by document type, number and date, then decodes the reply like the other
        /// IRN calls.
        /// </summary>
        public static async System.Threading.Tasks.Task<TxnRespWithObj<RespPlGenIRN>> GetIRNDetailsByDocDetailsAsync(
             eInvoiceSession eInvSession, string DocType, string DocNum, string DocDate, int QrCodeSize = 0)
        {
            bool isSuccess = false;
            string retString = "";


            string apiname = "IRNByDocDetails";
            TxnRespWithObj<RespPlGenIRN> retTxnRespWithObj = null;
            RespPlGenIRN RespIrnGenRespPl = null;

            // The three values go to GetApiAsync as query parameters, not as path segments.
            var queryparams = new Dictionary<string, string>() {
                {"DocType", DocType },
                {"DocNum", DocNum },
                {"DocDate", DocDate }
            };

            string apipath = "/Invoice/irnbydocdetails";
            TxnRespWithObj<string> TxnResp = await SharedAPI.GetApiAsync(
                eInvSession, apipath, apiname, queryparams);

            retString = TxnResp.TxnOutcome;

            if (isSuccess = TxnResp.IsSuccess)
            {
                retTxnRespWithObj = new TxnRespWithObj<RespPlGenIRN>();
                try
                {
                    RespIrnGenRespPl = eInvoiceAPI.ParseIrnResp(TxnResp.RespObj, QrCodeSize);

                    retTxnRespWithObj.RespObj = RespIrnGenRespPl;
                    retTxnRespWithObj.IsSuccess = isSuccess;
                    retTxnRespWithObj.TxnOutcome = retString;

                }
                catch (Exception e)
                {
                    retTxnRespWithObj.TxnOutcome = "Error while parsing Irn Responce" + e.Message;
                    retTxnRespWithObj.IsSuccess = false;
                    RespIrnGenRespPl = JsonConvert.DeserializeObject<RespPlGenIRN>(TxnResp.RespObj);
                    retTxnRespWithObj.RespObj = RespIrnGenRespPl;

                }
            }
            else
            {
                retTxnRespWithObj = new TxnRespWithObj<RespPlGenIRN>();
                RespIrnGenRespPl = new RespPlGenIRN();
                retTxnRespWithObj.IsSuccess = false;
                retTxnRespWithObj.TxnOutcome = retString;
                retTxnRespWithObj.RespObj = RespIrnGenRespPl;
                retTxnRespWithObj.ErrorDetails = TxnResp.ErrorDetails;
                retTxnRespWithObj.InfoDetails = TxnResp.InfoDetails;

            }

            return retTxnRespWithObj;
        }

        /// <summary>
        /// Generates QR code for B2C invoice payment. Note that currently Onlyone V1.0 of API is supported.
        /// </summary>	
        /// <returns>Returns a Bitmap object containing QR code</returns>
        public static TxnRespWithObj<Bitmap> DynamicB2CQrCode(
            eInvoiceSession eInvSession,
            string UpiId, string PayeeName,
            string BankAc, string Ifsc,
            string InvNo, string InvDt, double InvAmt,
            int QrCodeSize = 0)
        {
            // The name serves both as the URL segment after "/v1.0/" and as the log action name.
            string APIName = "dynamicqr";
            APITxnLogArgs LogArgs;
            TxnRespWithObj<Bitmap> retRespQr = new TxnRespWithObj<Bitmap>();
            try
            {
                // This is a synchronous call that bypasses SharedAPI and the session token, and
                // authenticates with the ASP headers only.
                RestClient client = new RestClient(eInvoiceSession.GspApiBaseUrl + "/v1.0/" + APIName);

                RestRequest request = new RestRequest(Method.GET);
                request.AddHeader("Gstin", eInvSession.eInvApiLoginDetails.GSTIN);
                request.AddHeader("aspid", eInvSession.eInvApiSetting.AspUserId);
                request.AddHeader("password", eInvSession.eInvApiSetting.AspPassword);
                request.AddHeader("Content-Type", "application/json; charset=utf-8");
                request.RequestFormat = DataFormat.Json;
                request.AddQueryParameter("UpiId", UpiId);
                request.AddQueryParameter("PayeeName", PayeeName);
                request.AddQueryParameter("BankAc", BankAc);
                request.AddQueryParameter("Ifsc", Ifsc);
                request.AddQueryParameter("InvNo", InvNo);
                request.AddQueryParameter("InvDt", InvDt);
                // The invariant culture keeps a dot as the decimal separator, so 1234.5 is sent as
                // "1234.5" under every locale.
                request.AddQueryParameter("InvAmt", InvAmt.ToString(CultureInfo.InvariantCulture));
                request.AddQueryParameter("QrCodeSize", QrCodeSize.ToString());

                // The response bytes must be image data. A text or error body makes Image.FromStream
                // throw (Mono's Bitmap(Stream) constructor does not always), and the catch reports that
                // as a failure. The image is copied into a new Bitmap, which outlives the stream and
                // the image read from it.
                using (var stream = new MemoryStream(client.DownloadData(request)))
                using (var image = Image.FromStream(stream))
                {
                    retRespQr.RespObj = new Bitmap(image);
                }

                retRespQr.IsSuccess = true;
                retRespQr.TxnOutcome = "Success";

                // Both outcomes build a log entry, and the single log call after the catch writes
                // it.
                LogArgs = APITools.SetAPITxnLogArgs(APIName, true, null, null, null);


            }
            catch (Exception e)
            {

                // Any failure, whether in the download or in reading the image, ends here with the
                // exception text as the outcome and RespObj left null.
                LogArgs = APITools.SetAPITxnLogArgs(APIName, false, e.Message, null, null);
                retRespQr.IsSuccess = false;
                retRespQr.TxnOutcome = e.Message;
            }
            // Log the transaction.
            eInvSession.LogAPITxn(LogArgs);
            return retRespQr;
        }

    }

}
