/*
 * Turns an error code from the plug-in or the service into one sentence for the user. Known codes
 * get fixed advice naming the command or setting to change. Any other code falls to a generic
 * sentence.
 */
namespace Pritanex.RhinoPlugin
{
    internal static class Strings
    {
        /// <summary>One sentence for the user per error code of the plug-in and the service.</summary>
        public static string Error(string code)
        {
            switch (code)
            {
                case "network": return "the vr-tecture service can't be reached. Check the connection and try again.";
                case "unauthorized": return "the link to your account has ended. Run vrtDisconnect, then vrtConnect.";
                case "slow_down": return "the service asks to wait a moment. Try again shortly.";
                case "link_expired": return "the code expired before it was approved. Run vrtConnect again.";
                case "store": return "the account could not be kept on this computer (its folder can't be written).";
                // 40 MB here is the service's 41943040-byte limit (40 × 1024 × 1024).
                case "size": return "the model is over the 40 MB limit. Publish fewer objects or a lower TextureLimit.";
                case "model": return "the service did not accept the exported model.";
                case "not_found": return "that tour, space or style no longer exists. Choose another target.";
                // An unknown code is quoted in the sentence, so "x" ends in "(x).".
                default: return "the vr-tecture service answered with an error (" + code + ").";
            }
        }
    }
}
