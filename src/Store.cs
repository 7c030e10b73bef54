using System;
using System.Collections.Generic;
using System.IO;

namespace Pritanex.RhinoPlugin
{
    /// <summary>The credential could not be kept on this computer.</summary>
    internal class StoreException : Exception
    {
        public StoreException(Exception inner) : base("store", inner) { }
    }

    /// <summary>
    /// The linked account and the plug-in's cache, in a vr-tecture folder under the user's
    /// application data.
    /// </summary>
    internal static class Store
    {
        static string Folder
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify), "vr-tecture"); }
        }

        static string CredentialFile { get { return Path.Combine(Folder, "credential.json"); } }

        /// <summary>Null when nothing is kept or the file can't be read.</summary>
        static object Credential()
        {
            try { return Json.Read(File.ReadAllText(CredentialFile)); }
            catch (IOException) { return null; }
            catch (UnauthorizedAccessException) { return null; }
        }

        public static string Token { get { return Json.Str(Credential(), "token"); } }

        public static object Account { get { return Json.Get(Credential(), "account"); } }

        public static void SignIn(string token, object account)
        {
            try
            {
                Directory.CreateDirectory(Folder);
                File.WriteAllText(CredentialFile, Json.Write(new Dictionary<string, object> { { "token", token }, { "account", account } }));
            }
            catch (IOException e) { throw new StoreException(e); }
            catch (UnauthorizedAccessException e) { throw new StoreException(e); }
        }

        public static void SignOut()
        {
            try { File.Delete(CredentialFile); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        /// <summary>A path in the cache folder, which is created; may throw IOException.</summary>
        public static string Cache(string name)
        {
            string dir = Path.Combine(Folder, "cache");
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, name);
        }
    }
}
