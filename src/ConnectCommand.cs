/*
 * Links this computer to an account by device-code polling. It starts a link request, shows the
 * returned code and opens its URL. It then polls until a token arrives, the link expires or Esc is
 * pressed. The static cancelled flag is shared between the polling loop and OnEscape, which is
 * attached only while the loop runs. On approval the token and account go to Store.SignIn, and if
 * storing them fails the token is signed out again.
 */
using System;
using System.Threading;
using Rhino;
using Rhino.Commands;

namespace Pritanex.RhinoPlugin
{
    /// <summary>
    /// Links this computer with your vr-tecture account. The browser shows a short code that the
    /// account owner approves; the command waits for that approval until it expires or Esc is pressed.
    /// </summary>
    public class ConnectCommand : Command
    {
        public override string EnglishName { get { return "vrtConnect"; } }

        /// <summary>
        /// Static so the event handler can set it. Its value outlives a run, which is why it is
        /// reset before each polling loop.
        /// </summary>
        static bool cancelled;

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            if (Store.Token != null)
            {
                RhinoApp.WriteLine("vr-tecture: connected as " + Json.Str(Store.Account, "name", Json.Str(Store.Account, "email", "")) + ". Use vrtDisconnect to connect another account.");
                return Result.Nothing;
            }
            var link = Ui.Wait(() => Api.LinkStart(Environment.MachineName, "en"));
            if (Ui.Fail(link)) return Result.Failure;
            string device = Json.Str(link, "device", "");
            RhinoApp.WriteLine("vr-tecture: approve this code in the browser: " + Json.Str(link, "code", "") + "   (Esc to cancel)");
            Ui.Open(Json.Str(link, "url", ""));

            DateTime deadline = DateTime.UtcNow.AddSeconds(Json.Num(link, "expires", 600));
            // Polls no faster than every two seconds: a server interval of 1 becomes 2, so 2000
            // ms, and with no interval given the wait is 3000 ms.
            int interval = (int)Math.Max(2, Json.Num(link, "interval", 3)) * 1000;
            RhinoApp.EscapeKeyPressed += OnEscape;
            cancelled = false;
            try
            {
                while (DateTime.UtcNow < deadline && !cancelled)
                {
                    DateTime wake = DateTime.UtcNow.AddMilliseconds(interval);
                    // Waits in 50 ms slices while letting Rhino process events, which is what lets
                    // the Esc handler run during the wait.
                    while (DateTime.UtcNow < wake && !cancelled) { RhinoApp.Wait(); Thread.Sleep(50); }
                    if (cancelled) break;

                    var result = Ui.Wait(() => Api.LinkPoll(device));
                    string token = Json.Str(result, "token");
                    // An ok reply without a token means the code is not approved yet, so the loop
                    // goes on polling.
                    if (Json.Bool(result, "ok") && token != null)
                    {
                        try { Store.SignIn(token, Json.Get(result, "account")); }
                        catch (StoreException)
                        {
                            // The link was approved, but the credential could not be kept on this
                            // computer. End it so no unusable connection is left behind.
                            Ui.Wait(() => Api.SignOut(token));
                            RhinoApp.WriteLine("vr-tecture: " + Strings.Error("store"));
                            return Result.Failure;
                        }
                        RhinoApp.WriteLine("vr-tecture: connected as " + Json.Str(Json.Get(result, "account"), "name", "") + ". Run vrtPublish to publish the model.");
                        return Result.Success;
                    }
                    string code = Json.Str(result, "code", "");
                    // slow_down and network replies are treated as passing and polling continues;
                    // any other failed reply is reported and ends the command.
                    if (!Json.Bool(result, "ok") && code != "slow_down" && code != "network")
                    {
                        Ui.Fail(result);
                        return Result.Failure;
                    }
                }
            }
            finally { RhinoApp.EscapeKeyPressed -= OnEscape; }

            RhinoApp.WriteLine(cancelled ? "vr-tecture: cancelled." : "vr-tecture: " + Strings.Error("link_expired"));
            return Result.Cancel;
        }

        static void OnEscape(object sender, EventArgs e) { cancelled = true; }
    }
}
