using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

using RestSharp;

namespace BelteRio.API
{
    /// <summary>
    /// GSP and portal settings of a session, as held in E_InvoiceApiSetting.json.
    /// </summary>
    public class E_InvoiceApiSetting
    {
        public string GSPName { get; set; }
        public string AspUserId { get; set; }
        public string AspPassword { get; set; }
        public string AuthUrl { get; set; }
        public string BaseUrl { get; set; }
        public string client_id { get; set; }
    }

    /// <summary>
    /// The e-invoice user's login details, as held in E_InvoiceApiLoginDetails.json.
    /// </summary>
    public class E_InvoiceApiLoginDetails
    {
        public string UserName { get; set; }
        public string Password { get; set; }
        public string GSTIN { get; set; }
        public string IRP { get; set; }
        public string AppKey { get; set; }
        public string AuthToken { get; set; }
        public string Sek { get; set; }
        public DateTime E_InvoiceTokenExp { get; set; }
    }

    /// <summary>
    /// Holds the settings and login details that every API call of eInvoiceAPI uses.
    /// </summary>
    public class eInvoiceSession
    {
        /// <summary>
        /// Base URL of the GSP's own APIs (VerifySignedInvoice, dynamicqr). Set by the caller.
        /// </summary>
        public static string GspApiBaseUrl { get; set; }

        public E_InvoiceApiSetting eInvApiSetting { get; set; } = new E_InvoiceApiSetting();
        public E_InvoiceApiLoginDetails eInvApiLoginDetails { get; set; } = new E_InvoiceApiLoginDetails();
        public bool LoadAPILoginDetailsFromConfigFile { get; private set; }

        /// <summary>
        /// Raised with the IRP whenever a new auth token has been received.
        /// </summary>
        public event Action<string> OnAuthTokenRefreshed;

        /// <summary>
        /// Loads the settings from E_InvoiceApiSetting.json and the login details from
        /// E_InvoiceApiLoginDetails.json beside the library when asked to. Otherwise the caller sets them.
        /// </summary>
        public eInvoiceSession(bool LoadAPISettingsFromConfigFile = false, bool LoadAPILoginDetailsFromConfigFile = false)
        {
            if (LoadAPISettingsFromConfigFile)
            {
                eInvApiSetting = Shared.LoadConfigFile<E_InvoiceApiSetting>("E_InvoiceApiSetting.json");
            }
            if (this.LoadAPILoginDetailsFromConfigFile = LoadAPILoginDetailsFromConfigFile)
            {
                eInvApiLoginDetails = Shared.LoadConfigFile<E_InvoiceApiLoginDetails>("E_InvoiceApiLoginDetails.json");
            }
        }

        /// <summary>
        /// Checks that the session holds what a call needs. Unless ForceStart is set, a current auth token is needed too.
        /// </summary>
        public Task<TxnResp> StartAPITxn(bool ForceStart)
        {
            var required = new Dictionary<string, string>()
            {
                { "GSPName", eInvApiSetting.GSPName },
                { "AspUserId", eInvApiSetting.AspUserId },
                { "AspPassword", eInvApiSetting.AspPassword },
                { "AuthUrl", eInvApiSetting.AuthUrl },
                { "BaseUrl", eInvApiSetting.BaseUrl },
                { "UserName", eInvApiLoginDetails.UserName },
                { "Password", eInvApiLoginDetails.Password },
                { "GSTIN", eInvApiLoginDetails.GSTIN }
            };
            string missing = string.Join(", ", required.Where(r => string.IsNullOrEmpty(r.Value)).Select(r => r.Key));
            TxnResp resp = new TxnResp() { IsSuccess = true, TxnOutcome = "" };
            if (missing != "")
            {
                resp = new TxnResp() { IsSuccess = false, TxnOutcome = "Error: E_InvoiceSession is missing " + missing + "." };
            }
            else if (!ForceStart && (string.IsNullOrEmpty(eInvApiLoginDetails.AuthToken) || eInvApiLoginDetails.E_InvoiceTokenExp <= DateTime.Now))
            {
                resp = new TxnResp() { IsSuccess = false, TxnOutcome = "Error: No valid Auth Token. Please get one with GetAuthTokenAsync." };
            }
            return Task.FromResult(resp);
        }

        /// <summary>
        /// Adds the GSP's and the user's headers, and sets the request to Json.
        /// </summary>
        public void AddApiHeaders(RestRequest request, bool isAuth)
        {
            request.AddHeader("aspid", eInvApiSetting.AspUserId);
            request.AddHeader("password", eInvApiSetting.AspPassword);
            request.AddHeader("Gstin", eInvApiLoginDetails.GSTIN);
            request.AddHeader("user_name", eInvApiLoginDetails.UserName);
            if (!isAuth)
            {
                request.AddHeader("AuthToken", eInvApiLoginDetails.AuthToken);
            }
            request.RequestFormat = DataFormat.Json;
        }

        public void AuthTokenRefreshed(string IRP)
        {
            OnAuthTokenRefreshed?.Invoke(IRP);
        }

        /// <summary>
        /// Writes one line for the transaction to E_InvoiceApiTxnLog.txt beside the library.
        /// </summary>
        public void LogAPITxn(APITxnLogArgs LogArgs)
        {
            File.AppendAllText(Shared.LibraryFilePath("E_InvoiceApiTxnLog.txt"), string.Join("\t",
                DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), LogArgs.APIName, LogArgs.IsSuccess ? "Success" : "Failed",
                LogArgs.ErrCode, LogArgs.OutcomeMsg, LogArgs.ErrMsg) + Environment.NewLine);
        }
    }
}
