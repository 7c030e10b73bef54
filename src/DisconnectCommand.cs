using Rhino;
using Rhino.Commands;

namespace Pritanex.RhinoPlugin
{
    /// <summary>Ends the link and removes the credential. Published tours stay online.</summary>
    public class DisconnectCommand : Command
    {
        public override string EnglishName { get { return "vrtDisconnect"; } }

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // The server is told only when a credential exists.
            if (Store.Token != null)
            {
                Ui.Wait(() => Api.SignOut()); // best-effort; the local credential is removed regardless
            }
            // Runs even without a token, so any other local account state is cleared too.
            Store.SignOut();
            RhinoApp.WriteLine("vr-tecture: disconnected. Published tours stay online.");
            return Result.Success;
        }
    }
}
