// Stand-in for the GSP and the e-invoice portal (IRP), for the tests and the example only. It is not the
// portal: it keeps its users, invoices and e-way bills in memory, signs with its own key (PortalStub.pfx, whose
// certificate ships as src/einv_sandbox.cer), reads its files from beside the library, and listens on 127.0.0.1
// only, on the port of PortalStubSettings.json or of its first argument.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

using BelteRio.API;
using Jose;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ZXing;
using ZXing.QrCode;

namespace BelteRio.Stubs
{
    public class PortalStub
    {
        private class Caller
        {
            public string UserName, Gstin, AuthToken, Sek;
            public DateTime Expiry;
        }

        private class StoredInv
        {
            public JObject Answer, Ewb;
            public string Gstin, DocDt;
        }

        private const string TimeFormat = "yyyy-MM-dd HH:mm:ss";
        private readonly JObject settings = JObject.Parse(File.ReadAllText(Shared.LibraryFilePath("PortalStubSettings.json")));
        private readonly X509Certificate2 cert = new X509Certificate2(Shared.LibraryFilePath("PortalStub.pfx"), "", X509KeyStorageFlags.Exportable);
        private readonly Dictionary<string, Caller> callers = new Dictionary<string, Caller>();
        private readonly Dictionary<string, StoredInv> invoices = new Dictionary<string, StoredInv>();
        private Dictionary<string, JObject> taxpayers = LoadTaxpayers();
        private long lastAckNo = 112010000000000, lastEwbNo = 100000000000;
        private HttpListener listener;

        public static void Main(string[] args)
        {
            PortalStub stub = new PortalStub();
            stub.Start(args.Length > 0 ? int.Parse(args[0]) : (int)stub.settings["Port"]);
            Console.WriteLine("Portal stand-in listening on " + stub.listener.Prefixes.First());
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>
        /// Starts listening on 127.0.0.1 at the given port, or at the settings' port when it is 0. Requests are
        /// answered one at a time on a background thread.
        /// </summary>
        public PortalStub Start(int port = 0)
        {
            listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + (port == 0 ? (int)settings["Port"] : port) + "/");
            listener.Start();
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext ctx = listener.GetContext();
                    Answer(ctx);
                }
            }) { IsBackground = true }.Start();
            return this;
        }

        private static Dictionary<string, JObject> LoadTaxpayers()
        {
            return JArray.Parse(File.ReadAllText(Shared.LibraryFilePath("Taxpayers.json"))).Cast<JObject>().ToDictionary(t => (string)t["Gstin"]);
        }

        private void Answer(HttpListenerContext ctx)
        {
            HttpListenerRequest req = ctx.Request;
            int status = 200;
            object answer;
            try
            {
                string body = new StreamReader(req.InputStream).ReadToEnd();
                if (req.Headers["aspid"] != (string)settings["AspUserId"] || req.Headers["password"] != (string)settings["AspPassword"])
                {
                    status = 401;
                    answer = Fail("GSP401", "Invalid aspid or password");
                }
                else
                {
                    answer = Route(req, body == "" ? new JObject() : JObject.Parse(body));
                }
            }
            catch (Exception e)
            {
                answer = Fail("5002", "Request could not be processed: " + e.Message);
            }
            if (answer is string)
            {
                status = 400;
            }
            byte[] bytes = answer as byte[] ?? Encoding.UTF8.GetBytes(answer is JObject ? ((JObject)answer).ToString(Formatting.None) : (string)answer);
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = answer is byte[] ? "image/png" : answer is string ? "text/plain" : "application/json";
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            ctx.Response.Close();
        }

        private object Route(HttpListenerRequest req, JObject body)
        {
            Match m = null;
            bool Is(string method, string pattern) => req.HttpMethod == method && (m = Regex.Match(req.Url.AbsolutePath, pattern, RegexOptions.IgnoreCase)).Success;

            if (Is("POST", "/auth$")) return Auth(body);
            if (Is("POST", "/VerifySignedInvoice$")) return Verify(body);
            if (Is("GET", "/dynamicqr$")) return DynamicQr(req.QueryString);

            Caller caller = callers.Values.FirstOrDefault(c => c.AuthToken == req.Headers["AuthToken"] && c.UserName == req.Headers["user_name"] && c.Expiry > DateTime.Now);
            if (caller == null) return Fail("1005", "Invalid Token");
            JObject Data() => JObject.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(TPCrypto.AesDecryptBase64((string)body["Data"], caller.Sek))));

            if (Is("POST", "/Invoice$")) return GenIrn(caller, Data());
            if (Is("GET", "/Invoice/irn/([^/]+)$")) return Reply(caller, FindInv(caller, m.Groups[1].Value)?.Answer, "2283", "IRN details are not found");
            if (Is("GET", "/Invoice/irnbydocdetails$"))
            {
                StoredInv inv = FindInv(caller, Irn(caller.Gstin, req.QueryString["DocDate"], req.QueryString["DocType"], req.QueryString["DocNum"]));
                return Reply(caller, inv?.DocDt == req.QueryString["DocDate"] ? inv.Answer : null, "2283", "No e-invoice for this document");
            }
            if (Is("POST", "/Invoice/Cancel$")) return CancelIrn(caller, Data());
            if (Is("GET", "/Master/gstin/([^/]+)$")) return Reply(caller, taxpayers.TryGetValue(m.Groups[1].Value, out JObject tp) ? tp : null, "3028", "GSTIN is not present in the taxpayer master");
            if (Is("GET", "/Master/syncgstin/([^/]+)$"))
            {
                taxpayers = LoadTaxpayers();
                return Reply(caller, taxpayers.TryGetValue(m.Groups[1].Value, out JObject synced) ? synced : null, "3028", "GSTIN is not present in the taxpayer master");
            }
            if (Is("POST", "/ewaybill$")) return GenEwb(caller, Data());
            if (Is("GET", "/EwayBill/IRN/([^/]+)$")) return Reply(caller, FindInv(caller, m.Groups[1].Value)?.Ewb, "4002", "No e-way bill for this IRN");
            if (Is("POST", "/ewayapi$"))
            {
                return (string)body["action"] == "CANEWB" ? CancelEwb(caller, Data()) : Fail("4020", "Invalid action");
            }
            return "No such API: " + req.HttpMethod + " " + req.Url.AbsolutePath;
        }

        private static JObject Fail(string code, string message, JArray infoDtls = null)
        {
            return new JObject
            {
                { "Status", 0 },
                { "ErrorDetails", new JArray(new JObject { { "ErrorCode", code }, { "ErrorMessage", message } }) },
                { "InfoDtls", infoDtls }
            };
        }

        /// <summary>
        /// The portal's answer: Status 1 with the data encrypted under the caller's Sek, or the error when there is no data.
        /// </summary>
        private static JObject Reply(Caller caller, JObject data, string errCode, string errMessage)
        {
            if (data == null) return Fail(errCode, errMessage);
            return new JObject { { "Status", 1 }, { "Data", TPCrypto.AesEncryptBase64(Encoding.UTF8.GetBytes(data.ToString(Formatting.None)), caller.Sek) } };
        }

        private static string Now()
        {
            return DateTime.Now.ToString(TimeFormat, CultureInfo.InvariantCulture);
        }

        private JObject Auth(JObject body)
        {
            // Undo the layers of the request: RSA, then the UTF-8 bytes of Base64 text of the Json text.
            byte[] plain = cert.GetRSAPrivateKey().Decrypt(Convert.FromBase64String((string)body["Data"]), RSAEncryptionPadding.Pkcs1);
            AuthReqPl authReq = JsonConvert.DeserializeObject<AuthReqPl>(Encoding.UTF8.GetString(Convert.FromBase64String(Encoding.UTF8.GetString(plain))));
            JToken user = settings["Users"].FirstOrDefault(u => (string)u["UserName"] == authReq.UserName && (string)u["Password"] == authReq.Password);
            if (user == null) return Fail("3003", "Invalid username or password");

            // A token still valid is handed back with its Sek, unless a new one is asked for.
            if (!callers.TryGetValue(authReq.UserName, out Caller caller) || caller.Expiry <= DateTime.Now || authReq.ForceRefreshAccessToken)
            {
                callers[authReq.UserName] = caller = new Caller
                {
                    UserName = authReq.UserName,
                    Gstin = (string)user["Gstin"],
                    AuthToken = Guid.NewGuid().ToString("N"),
                    Sek = Convert.ToBase64String(TPCrypto.GenAesKey()),
                    Expiry = DateTime.Now.AddHours(6)
                };
            }
            return new JObject
            {
                { "Status", 1 },
                { "Data", new JObject {
                    { "ClientId", settings["ClientId"] },
                    { "UserName", caller.UserName },
                    { "AuthToken", caller.AuthToken },
                    { "Sek", TPCrypto.AesEncryptBase64(Convert.FromBase64String(caller.Sek), authReq.AppKey) },
                    { "TokenExpiry", caller.Expiry.ToString(TimeFormat, CultureInfo.InvariantCulture) } } }
            };
        }

        /// <summary>
        /// The IRN: SHA-256, in hex, of seller GSTIN, financial year of the document date (dd/MM/yyyy), document type and number.
        /// </summary>
        private static string Irn(string gstin, string docDt, string docTyp, string docNo)
        {
            DateTime dt = DateTime.ParseExact(docDt, "dd/MM/yyyy", CultureInfo.InvariantCulture);
            int fy = dt.Month >= 4 ? dt.Year : dt.Year - 1;
            byte[] hash = SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(gstin + fy + "-" + (fy + 1) % 100 + docTyp + docNo));
            return string.Concat(hash.Select(b => b.ToString("x2")));
        }

        private StoredInv FindInv(Caller caller, string irn)
        {
            return invoices.TryGetValue(irn, out StoredInv inv) && inv.Gstin == caller.Gstin ? inv : null;
        }

        private string Sign(JObject data)
        {
            JObject payload = new JObject { { "data", data.ToString(Formatting.None) }, { "iss", "e-Invoice portal stand-in" } };
            return JWT.Encode(payload.ToString(Formatting.None), cert.GetRSAPrivateKey(), JwsAlgorithm.RS256);
        }

        private JObject GenIrn(Caller caller, JObject inv)
        {
            JToken doc = inv["DocDtls"];
            if ((string)inv["SellerDtls"]["Gstin"] != caller.Gstin) return Fail("2211", "Seller GSTIN is not that of the user");
            string irn = Irn(caller.Gstin, (string)doc["Dt"], (string)doc["Typ"], (string)doc["No"]);
            if (invoices.TryGetValue(irn, out StoredInv first))
            {
                JObject desc = new JObject { { "AckNo", first.Answer["AckNo"] }, { "AckDt", first.Answer["AckDt"] }, { "Irn", irn } };
                return Fail("2150", "Duplicate IRN", new JArray(new JObject { { "InfCd", "DUPIRN" }, { "Desc", desc } }));
            }
            string ackDt = Now();
            JObject signedInv = (JObject)inv.DeepClone();
            signedInv["Irn"] = irn;
            signedInv["AckNo"] = ++lastAckNo;
            signedInv["AckDt"] = ackDt;
            JArray items = (JArray)inv["ItemList"];
            JObject qrData = new JObject
            {
                { "SellerGstin", caller.Gstin },
                { "BuyerGstin", inv["BuyerDtls"]["Gstin"] },
                { "DocNo", doc["No"] },
                { "DocTyp", doc["Typ"] },
                { "DocDt", doc["Dt"] },
                { "TotInvVal", inv["ValDtls"]["TotInvVal"] },
                { "ItemCnt", items.Count },
                { "MainHsnCode", items.OrderByDescending(i => (double)i["TotItemVal"]).First()["HsnCd"] },
                { "Irn", irn },
                { "IrnDt", ackDt }
            };
            JObject answer = new JObject
            {
                { "AckNo", lastAckNo },
                { "AckDt", ackDt },
                { "Irn", irn },
                { "SignedInvoice", Sign(signedInv) },
                { "SignedQRCode", Sign(qrData) },
                { "Status", "ACT" }
            };
            invoices[irn] = new StoredInv { Answer = answer, Gstin = caller.Gstin, DocDt = (string)doc["Dt"] };
            return Reply(caller, answer, null, null);
        }

        private JObject CancelIrn(Caller caller, JObject req)
        {
            StoredInv inv = FindInv(caller, (string)req["Irn"]);
            if (inv == null) return Fail("2283", "IRN details are not found");
            if ((string)inv.Answer["Status"] != "ACT") return Fail("9999", "Invoice is not active");
            inv.Answer["Status"] = "CNL";
            return Reply(caller, new JObject { { "Irn", req["Irn"] }, { "CancelDate", Now() } }, null, null);
        }

        private JObject GenEwb(Caller caller, JObject req)
        {
            StoredInv inv = FindInv(caller, (string)req["Irn"]);
            int distance = (int)req["Distance"];
            if (inv == null || (string)inv.Answer["Status"] != "ACT") return Fail("4002", "IRN is not found or not active");
            if (inv.Ewb != null) return Fail("4009", "E-way bill is already generated for this IRN");
            if (distance <= 0) return Fail("4011", "Distance must be positive");
            DateTime ewbDt = DateTime.Now;
            inv.Ewb = new JObject
            {
                { "EwbNo", ++lastEwbNo },
                { "EwbDt", ewbDt.ToString(TimeFormat, CultureInfo.InvariantCulture) },
                // One day for every 200 km, a part counting whole.
                { "EwbValidTill", ewbDt.AddDays(Math.Ceiling(distance / 200.0)).ToString(TimeFormat, CultureInfo.InvariantCulture) },
                { "Status", "ACT" },
                { "GenGstin", caller.Gstin }
            };
            return Reply(caller, new JObject { { "EwbNo", inv.Ewb["EwbNo"] }, { "EwbDt", inv.Ewb["EwbDt"] }, { "EwbValidTill", inv.Ewb["EwbValidTill"] } }, null, null);
        }

        private JObject CancelEwb(Caller caller, JObject req)
        {
            JObject ewb = invoices.Values.Where(i => i.Gstin == caller.Gstin).Select(i => i.Ewb).FirstOrDefault(e => (long?)e?["EwbNo"] == (long)req["ewbNo"]);
            if (ewb == null || (string)ewb["Status"] != "ACT") return Fail("4012", "E-way bill is not found or not active");
            ewb["Status"] = "CNL";
            return Reply(caller, new JObject { { "ewayBillNo", ewb["EwbNo"] }, { "cancelDate", Now() } }, null, null);
        }

        private JObject Verify(JObject respPlGenIRN)
        {
            try
            {
                JWT.Decode((string)respPlGenIRN["SignedInvoice"], cert.GetRSAPublicKey());
                return new JObject { { "IsVerified", true }, { "Message", "The signature holds" } };
            }
            catch (Exception e)
            {
                return new JObject { { "IsVerified", false }, { "Message", "The signature does not hold: " + e.Message } };
            }
        }

        /// <summary>
        /// A UPI payment QR code as PNG bytes, or an error text when the UPI id or the amount is missing.
        /// </summary>
        private object DynamicQr(NameValueCollection q)
        {
            if (string.IsNullOrEmpty(q["UpiId"]) || string.IsNullOrEmpty(q["InvAmt"])) return "UpiId and InvAmt are required";
            string upi = "upi://pay?pa=" + q["UpiId"] + "&pn=" + Uri.EscapeDataString(q["PayeeName"] ?? "") + "&am=" + q["InvAmt"] + "&cu=INR&tr=" + q["InvNo"]
                + "&tn=" + Uri.EscapeDataString("Invoice " + q["InvNo"] + " of " + q["InvDt"]) + "&acc=" + q["BankAc"] + "&ifsc=" + q["Ifsc"];
            int size = int.Parse(q["QrCodeSize"] ?? "0");
            BarcodeWriter writer = new BarcodeWriter { Format = BarcodeFormat.QR_CODE, Options = new QrCodeEncodingOptions { Width = size, Height = size } };
            using (MemoryStream png = new MemoryStream())
            {
                writer.Write(upi).Save(png, ImageFormat.Png);
                return png.ToArray();
            }
        }
    }
}
