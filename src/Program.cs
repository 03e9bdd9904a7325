/*
 * Runs the items service over HTTPS with the settings in App.config. Main reads the port, service
 * name and certificate subject, prepares the machine through Host.ServiceHost's static helpers,
 * then keeps a host open until Enter or Ctrl-C. SettingsValidator is handed to that host and
 * accepts only the configured user name and password.
 */
using System;
using System.Collections.Specialized;
using System.Configuration;
using System.IdentityModel.Selectors;
using System.IdentityModel.Tokens;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Threading;

// The appid of the SSL certificate binding that Host.ServiceHost.CreatePortReservation adds.
[assembly: Guid("3f6c2a8e-5b1d-4c7a-9e2f-8d4b6a1c0e57")]

namespace CDDataService
{
    /// <summary>
    /// Accepts only the user name and password of the settings.
    /// </summary>
    public class SettingsValidator : UserNamePasswordValidator
    {
        private string userName;
        private string password;

        public SettingsValidator(string userName, string password)
        {
            this.userName = userName;
            this.password = password;
        }

        public override void Validate(string userName, string password)
        {
            // Both comparisons are exact and case-sensitive; throwing is how a
            // UserNamePasswordValidator rejects credentials.
            if (userName != this.userName || password != this.password)
            {
                throw new SecurityTokenException("Unknown user name or password.");
            }
        }
    }

    public static class Program
    {
        /// <summary>
        /// Prepares the machine for the service of App.config's settings, then serves it until
        /// Enter or Ctrl-C.
        /// </summary>
        public static void Main()
        {
            NameValueCollection settings = ConfigurationManager.AppSettings;
            // A missing Port setting, or one outside 0 to 65535, throws here, before the machine
            // is changed.
            ushort port = ushort.Parse(settings["Port"]);
            string name = settings["ServiceName"];
            X509Certificate2 certificate = Host.ServiceHost.GetCertificateBySubject(settings["CertificateSubject"]);
            Host.ServiceHost.CreatePortReservation(name, port, certificate);
            Host.ServiceHost.CreateFWRule(name);

            using (new Host.ServiceHost(typeof(ItemsService), port, name,
                new SettingsValidator(settings["UserName"], settings["Password"])))
            {
                ManualResetEvent stop = new ManualResetEvent(false);
                // Cancel = true keeps the process alive after Ctrl-C, so the using block still
                // disposes the host.
                Console.CancelKeyPress += (sender, e) => { e.Cancel = true; stop.Set(); };
                // A background thread, so a ReadLine still waiting doesn't keep the process alive
                // once Ctrl-C has stopped it.
                new Thread(() => { Console.ReadLine(); stop.Set(); }) { IsBackground = true }.Start();
                Console.WriteLine("Serving https://localhost:" + port + "/" + name + "/ until Enter or Ctrl-C");
                stop.WaitOne();
            }
        }
    }
}
