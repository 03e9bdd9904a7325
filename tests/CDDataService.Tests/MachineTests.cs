/*
 * Checks that certificates are found by subject and that port and firewall setup can run more than
 * once without piling up entries. Netsh returns what the netsh on PATH prints, so the test can
 * inspect the state the service host calls left behind. The second test gives the stub a fresh
 * empty state file before any setup call, so results from other runs cannot affect its assertions.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using Xunit;

namespace CDDataService.Tests
{
    /// <summary>
    /// Runs against the netsh of PATH (stubs/netsh in test.sh) with a state file of its own, and the
    /// certificate that install-certificate.sh put into LocalMachine My.
    /// </summary>
    public class MachineTests
    {
        private static string Netsh(string arguments)
        {
            ProcessStartInfo start = new ProcessStartInfo("netsh", arguments) { RedirectStandardOutput = true, UseShellExecute = false };
            using (Process netsh = Process.Start(start))
            {
                // Read all output before waiting so a full output pipe cannot block netsh while
                // this side waits for it to exit.
                string output = netsh.StandardOutput.ReadToEnd();
                netsh.WaitForExit();
                return output;
            }
        }

        [Fact]
        public void FindsTheCertificateBySubject()
        {
            Assert.Equal("CN=localhost", Host.ServiceHost.GetCertificateBySubject("localhost").Subject);
            // Assert.Throws matches the exact type, so this passes only when a plain Exception is
            // thrown and not a subclass.
            Exception missing = Assert.Throws<Exception>(() => Host.ServiceHost.GetCertificateBySubject("CN=nobody.invalid"));
            Assert.Contains("was not found", missing.Message);
        }

        [Fact]
        public void PreparesTheMachineOnceAndMovesTheReservationToANewPort()
        {
            Environment.SetEnvironmentVariable("NETSH_STATE", Path.GetTempFileName());
            X509Certificate2 certificate = Host.ServiceHost.GetCertificateBySubject("localhost");

            // Reserving 9443 and then 8443 twice checks that a new port replaces the old
            // reservation and that repeating a port adds nothing.
            Host.ServiceHost.CreatePortReservation("CDDataService", 9443, certificate);
            Host.ServiceHost.CreatePortReservation("CDDataService", 8443, certificate);
            Host.ServiceHost.CreatePortReservation("CDDataService", 8443, certificate);
            string ruleName = "CDDataService.Test";
            Host.ServiceHost.CreateFWRule(ruleName);
            Host.ServiceHost.CreateFWRule(ruleName);

            string urlacl = Netsh("http show urlacl");
            Assert.Contains("https://+:8443/CDDataService/", urlacl);
            Assert.DoesNotContain(":9443/", urlacl);
            Assert.DoesNotContain("0.0.0.0:9443", Netsh("http show sslcert"));
            string sslcert = Netsh("http show sslcert ipport=0.0.0.0:8443");
            Assert.Contains(certificate.Thumbprint, sslcert);
            Assert.Contains("{3f6c2a8e-5b1d-4c7a-9e2f-8d4b6a1c0e57}", sslcert);
            string rules = Netsh("advfirewall firewall show rule name=" + ruleName);
            // Equal first and last positions mean "Rule Name" appears at most once, so the second
            // CreateFWRule added no duplicate rule. Both are -1 when it is absent, which the next
            // line rules out.
            Assert.Equal(rules.IndexOf("Rule Name"), rules.LastIndexOf("Rule Name"));
            Assert.Contains("Rule Name", rules);
        }
    }
}
