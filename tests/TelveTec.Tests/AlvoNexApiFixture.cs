/*
 * Starts an external HTTPS service process that one xUnit collection shares, and stops it
 * afterwards. The constructor makes a fresh self-signed certificate with openssl, exports it to a
 * PFX that can be loaded, and registers it with cert-sync. It then launches the service with
 * dotnet on a port found free and polls Ping until the service answers, so tests begin only once
 * it is up. Tests then build clients or imitate page actions against Host, and Dispose kills the
 * process and deletes the temporary folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using AlvoNex.Util.Logger;
using Xunit;

namespace TelveTec.Tests
{
    /// <summary>
    /// Starts the AlvoNex service stand-in (stubs/AlvoNexApi) over HTTPS on a free local port,
    /// with a self-signed certificate that Mono is told to trust, and stops it afterwards.
    /// </summary>
    public sealed class AlvoNexApiFixture : IDisposable
    {
        public const string ApplicationId = "test-application";
        public const string ApplicationApiKey = "test-api-key";

        /// <summary>
        /// A new random folder under the temp path for each fixture; every openssl and cert-sync
        /// run uses it as its working directory, and Dispose deletes it.
        /// </summary>
        public string Directory { get; } = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        public string Host { get; }
        public X509Certificate2 Certificate { get; }

        private readonly Process process;

        public AlvoNexApiFixture()
        {
            System.IO.Directory.CreateDirectory(Directory);
            // Mono's trust store files certificates by subject, so each run gets its own.
            Run("openssl", $"req -x509 -newkey rsa:2048 -nodes -keyout key.pem -out cert.pem -days 1 -subj /CN=localhost/OU={Guid.NewGuid():N} -addext subjectAltName=DNS:localhost");
            // The PFX is protected with the password test, which the X509Certificate2 load below
            // uses; the SHA1 and 3DES options pick older PKCS#12 algorithms instead of openssl's
            // newer defaults.
            Run("openssl", "pkcs12 -export -in cert.pem -inkey key.pem -out cert.pfx -passout pass:test -certpbe PBE-SHA1-3DES -keypbe PBE-SHA1-3DES -macalg sha1");
            Run("cert-sync", "--user cert.pem");
            Certificate = new X509Certificate2(Path.Combine(Directory, "cert.pfx"), "test");

            Host = "localhost:" + FreePort();
            // Goes five levels up from the test output folder: from
            // tests/TelveTec.Tests/bin/Debug/<framework>/ this gives the repository root.
            string repository = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", ".."));
            // The parent of the output folder names the build configuration, for example Debug, so
            // the service is taken from the same configuration's output.
            string configuration = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory).Parent.Name;
            string service = Path.Combine(repository, "stubs", "AlvoNexApi", "bin", configuration, "net10.0", "AlvoNexApi.dll");
            // The command-line settings give the service its HTTPS URL, the application id and key
            // that NewClient sends, warning-level logging, and the PEM certificate and key for
            // Kestrel.
            process = Process.Start(new ProcessStartInfo("dotnet",
                $"\"{service}\" --urls https://{Host} --ApplicationId {ApplicationId} --ApplicationApiKey {ApplicationApiKey} --Logging:LogLevel:Default=Warning "
                + $"--Kestrel:Certificates:Default:Path=\"{Path.Combine(Directory, "cert.pem")}\" --Kestrel:Certificates:Default:KeyPath=\"{Path.Combine(Directory, "key.pem")}\"")
            { UseShellExecute = false });

            // Polls every 500 ms. Attempts 0 to 59 are caught, and once attempt reaches 60 the
            // filter no longer matches, so the next failure escapes the constructor after about 30
            // seconds of waiting.
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    NewClient(Host).Ping();
                    return;
                }
                catch (Exception) when (attempt < 60)
                {
                    System.Threading.Thread.Sleep(500);
                }
            }
        }

        public AlvoNexApplicationClient NewClient(params string[] hosts)
        {
            return new AlvoNexApplicationClient(new List<string>(hosts), ApplicationId, ApplicationApiKey, new NullLogger());
        }

        /// <summary>Approves a transaction as the Approve button of the service's page does.</summary>
        public void Approve(string requestToken)
        {
            using (var client = new HttpClient())
            {
                // Sends the token as the form field requestTokenBase64; a non-success status
                // throws from EnsureSuccessStatusCode, and .Result blocks until the call ends.
                var form = new FormUrlEncodedContent(new Dictionary<string, string> { { "requestTokenBase64", requestToken } });
                client.PostAsync($"https://{Host}/iframe/t/{ApplicationId}/approve", form).Result.EnsureSuccessStatusCode();
            }
        }

        /// <summary>The security key the service's page offers for this transaction.</summary>
        public string PageU2FTokenId(string requestToken)
        {
            using (var client = new HttpClient())
            {
                string page = client.GetStringAsync($"https://{Host}/iframe/t/{ApplicationId}?u2f=true&requestToken={Uri.EscapeDataString(requestToken)}").Result;
                // Takes the first run of lowercase hex after u2fTokenId; when nothing matches,
                // Groups[1].Value is an empty string.
                return System.Text.RegularExpressions.Regex.Match(page, "u2fTokenId: \"([0-9a-f]+)\"").Groups[1].Value;
            }
        }

        public static int FreePort()
        {
            // Binding to port 0 lets the OS pick an unused loopback port; the listener stops at
            // once, so the port is known to be free only at that moment.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private void Run(string program, string arguments)
        {
            // Drains standard output and then standard error before waiting for exit; both outputs
            // and the exit code are discarded.
            using (Process tool = Process.Start(new ProcessStartInfo(program, arguments) { WorkingDirectory = Directory, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true }))
            {
                tool.StandardOutput.ReadToEnd();
                tool.StandardError.ReadToEnd();
                tool.WaitForExit();
            }
        }

        public void Dispose()
        {
            // Kills the service before deleting the folder that holds its certificate files;
            // nothing here removes the certificate that cert-sync added.
            process.Kill();
            process.WaitForExit();
            System.IO.Directory.Delete(Directory, true);
        }

        /// <summary>
        /// Discards every message, so clients made by NewClient log nothing.
        /// </summary>
        public class NullLogger : Logger
        {
            public override void Log(string message, SeverityLevel severityLevel) { }
        }
    }

    /// <summary>
    /// Every class in the AlvoNexApi collection shares one fixture instance, so the service starts
    /// once for all of them and their tests do not run in parallel with each other.
    /// </summary>
    [CollectionDefinition("AlvoNexApi")]
    public class AlvoNexApiCollection : ICollectionFixture<AlvoNexApiFixture> { }
}
