/*
 * Checks sign-in and how the library reports errors. One test signs in afresh and then again,
 * checking that the session, the saved login file and the still-valid token agree and are reused.
 * Another sends a wrong user password, then a wrong ASP password, then points sign-in at a
 * non-JSON page, and checks how each failure is reported. The last shows calls failing on a null
 * session or missing details without reaching the portal, and also a shared call being refused
 * when the session holds no token.
 */
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;

using Newtonsoft.Json;
using Xunit;

namespace BelteRio.API.Tests
{
    public class SignInTests
    {
        [Fact]
        public async Task SignInSetsTheSessionSavesItAndKeepsAValidToken()
        {
            // Called only to start the portal and set the base URL; the session it returns is
            // discarded.
            await Portal.SignedInAsync();
            eInvoiceSession session = new eInvoiceSession(true, true);
            int logLines = Portal.LogLines();

            // After this call the session holds the new login details, and the same token and Sek
            // appear in E_InvoiceApiLoginDetails.json.
            TxnRespWithObj<eInvoiceSession> first = await eInvoiceAPI.GetAuthTokenAsync(session, true);
            Assert.True(first.IsSuccess, first.TxnOutcome);
            E_InvoiceApiLoginDetails details = session.eInvApiLoginDetails;
            // Sek is Base64 text and must decode to 32 bytes.
            Assert.Equal(32, System.Convert.FromBase64String(details.Sek).Length);
            Assert.Equal("STUBCLIENT01", session.eInvApiSetting.client_id);
            Assert.True(details.E_InvoiceTokenExp > System.DateTime.Now);
            E_InvoiceApiLoginDetails saved = JsonConvert.DeserializeObject<E_InvoiceApiLoginDetails>(File.ReadAllText(Shared.LibraryFilePath("E_InvoiceApiLoginDetails.json")));
            Assert.Equal(details.AuthToken, saved.AuthToken);
            Assert.Equal(details.Sek, saved.Sek);

            // Without the second argument, a token that has not expired is kept: the session token
            // still equals the saved one, and the outcome text says so.
            TxnRespWithObj<eInvoiceSession> again = await eInvoiceAPI.GetAuthTokenAsync(session);
            Assert.True(again.IsSuccess, again.TxnOutcome);
            Assert.Equal(saved.AuthToken, session.eInvApiLoginDetails.AuthToken);
            Assert.Contains("not expired", again.TxnOutcome);
            // The fresh sign-in and the kept-token call each add one log line.
            Assert.Equal(logLines + 2, Portal.LogLines());
        }

        [Fact]
        public async Task PortalAndGspErrorsComeBackWithTheirCodes()
        {
            await Portal.SignedInAsync();
            eInvoiceSession session = new eInvoiceSession(true, false);
            // Replacing the login details puts a wrong password before the portal, which answers
            // with its own code.
            session.eInvApiLoginDetails = new E_InvoiceApiLoginDetails() { UserName = "stubuser", Password = "wrong", GSTIN = "29AAACB1234C1Z5" };
            TxnRespWithObj<eInvoiceSession> badLogin = await eInvoiceAPI.GetAuthTokenAsync(session);
            Assert.False(badLogin.IsSuccess);
            Assert.StartsWith("3003", badLogin.TxnOutcome);
            Assert.Equal("3003", badLogin.ErrorDetails[0].ErrorCode);

            // A wrong ASP password fails at the GSP layer instead, and its code is reported in
            // TxnOutcome and ErrorDetails the same way.
            session.eInvApiSetting.AspPassword = "wrong";
            TxnRespWithObj<eInvoiceSession> badGsp = await eInvoiceAPI.GetAuthTokenAsync(session);
            Assert.False(badGsp.IsSuccess);
            Assert.StartsWith("GSP401", badGsp.TxnOutcome);
            Assert.Equal("GSP401", badGsp.ErrorDetails[0].ErrorCode);

            // A page that is not the portal's, in Html and not Json, is a failure, and it is logged.
            HttpListener page = new HttpListener();
            page.Prefixes.Add("http://127.0.0.1:8586/");
            page.Start();
            // Answers only the first request, with a 404 and an HTML body; the callback runs on a
            // listener thread, and the listener is stopped at the end of the test.
            page.BeginGetContext(r => { HttpListenerResponse resp = page.EndGetContext(r).Response; resp.StatusCode = 404; resp.Close(Encoding.UTF8.GetBytes("<html>Not Found</html>"), false); }, null);
            // Only the auth URL moves, so this one call reaches the page instead of the portal.
            session.eInvApiSetting.AuthUrl = "http://127.0.0.1:8586/eivital";
            int logLines = Portal.LogLines();
            TxnRespWithObj<eInvoiceSession> notJson = await eInvoiceAPI.GetAuthTokenAsync(session);
            Assert.False(notJson.IsSuccess);
            // The failure comes from reading the HTML body as JSON.
            Assert.Contains("Deserializing", notJson.TxnOutcome);
            Assert.Equal(logLines + 1, Portal.LogLines());
            page.Stop();
        }

        [Fact]
        public async Task NoSessionOrMissingDetailsFailBeforeAnyRequest()
        {
            // A null session is refused with a Not Valid message, and the same check guards other
            // calls such as GetEInvDetailsAsync.
            TxnRespWithObj<eInvoiceSession> noSession = await eInvoiceAPI.GetAuthTokenAsync(null);
            Assert.False(noSession.IsSuccess);
            Assert.Contains("Not Valid", noSession.TxnOutcome);
            Assert.Contains("Not Valid", (await eInvoiceAPI.GetEInvDetailsAsync(null, "irn")).TxnOutcome);

            eInvoiceSession session = new eInvoiceSession(true, false);
            // UserName is left unset while the password and GSTIN are filled, so the refusal names
            // the missing field.
            session.eInvApiLoginDetails.Password = "stubuser-pass";
            session.eInvApiLoginDetails.GSTIN = "29AAACB1234C1Z5";
            TxnRespWithObj<eInvoiceSession> noUser = await eInvoiceAPI.GetAuthTokenAsync(session);
            Assert.False(noUser.IsSuccess);
            Assert.Contains("UserName", noUser.TxnOutcome);
            // The refusal leaves AppKey unset, which the test takes as sign-in having stopped
            // before any request.
            Assert.Null(session.eInvApiLoginDetails.AppKey);

            // The shared calls need a token that has not expired.
            TxnRespWithObj<RespPlGetGSTIN> noToken = await eInvoiceAPI.GetGSTINDetailsAsync(new eInvoiceSession(true, true) { eInvApiLoginDetails = { AuthToken = null } }, "29AAACB1234C1Z5");
            Assert.False(noToken.IsSuccess);
            Assert.Contains("Auth Token", noToken.TxnOutcome);
        }
    }
}
