using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Security.Cryptography.X509Certificates;
using System.IdentityModel.Selectors;
using System.Data.Services;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Web;

using CDNetWrapper;

namespace CDDataService.Host
{
    /// <summary>
    /// This class is used to setup and run a WCF Web Service using WebServiceHost that works
    /// with all default versions of Windows but using as current as possible of WCF.
    /// </summary>
    public class ServiceHost : IDisposable
    {
        private WebServiceHost serviceHost;

        /// <summary>
        /// Characters that could split, quote or chain netsh arguments; values holding any of them
        /// are rejected.
        /// </summary>
        private static readonly char[] unsafeCommandChars = new char[]
            { '"', '&', '|', '<', '>', '^', '%', ' ', '\t', '\r', '\n' };

        private static void _CheckCommandValue(string value, string name)
        {
            // A null value passes this check.
            if (value != null && value.IndexOfAny(unsafeCommandChars) >= 0)
            {
                throw new ArgumentException("Invalid characters in '" + name + "'", name);
            }
        }

        private static List<string> _ExecuteCommand(string command, string arguments)
        {
            List<string> output = new List<string>();

            ProcessStartInfo startInfo = new ProcessStartInfo();
            startInfo.FileName = command;
            startInfo.Arguments = arguments;
            startInfo.RedirectStandardOutput = true;
            // Output redirection requires UseShellExecute to be false.
            startInfo.UseShellExecute = false;
            startInfo.CreateNoWindow = true;

            Process proc = new Process();
            proc.StartInfo = startInfo;
            proc.OutputDataReceived += (sender, e) =>
            {
                if (!string.IsNullOrEmpty(e.Data))
                {
                    output.Add(e.Data);
                }
            };

            proc.EnableRaisingEvents = true;
            if (!proc.Start())
            {
                throw new Exception("Error executing '" + command + "' with arguments '" + arguments + "'");
            }

            // Reading begins after Start and before WaitForExit, so a full output pipe cannot
            // block the child process.
            proc.BeginOutputReadLine();
            // Waits with no timeout; a netsh that never exits blocks the caller.
            proc.WaitForExit();
            proc.Close();

            return output;
        }

        /// <summary>
        /// Creates a firewall rule for the given program
        /// </summary>
        /// <param name="ruleName">name of the new firewall rule</param>
        public static void CreateFWRule(string ruleName)
        {
            _CheckCommandValue(ruleName, "ruleName");

            bool bRuleFound = false;

            // See if we've already created a rule
            List<string> output = _ExecuteCommand("netsh", "advfirewall firewall show rule name=" + ruleName);
            foreach (string line in output)
            {
                // A rule counts as present if any output line contains its name.
                if (line.IndexOf(ruleName) >= 0)
                {
                    bRuleFound = true;
                    break;
                }
            }

            if (!bRuleFound)
            {
                string path = Process.GetCurrentProcess().MainModule.FileName;
                AdminSrv.ExecuteCommand("netsh advfirewall firewall add rule name=" + ruleName + " action=allow dir=in program=\"" + path + "\"");
            }
        }

        public static void CreatePortReservation(string serviceName, ushort portHttps, X509Certificate2 certificate)
        {
            /////////////////////////////////////////////////////////////////
            // Port reservations require admin privilege and can't be performed
            // by a service running as Local Service.
            //
            // 1. We need to purge any existing reservations on this port.
            // 2. Create reservation for the port (for https/ssl)
            // 3. Make those reservations for Everyone on the system.
            /////////////////////////////////////////////////////////////////
            _CheckCommandValue(serviceName, "serviceName");

            string certHash = certificate.Thumbprint;

            // Check if the proper urlacl is set
            bool bUrlAclFound = false;

            // 1. Purge old reservations
            List<string> output = _ExecuteCommand("netsh", "http show urlacl");
            if (output != null)
            {
                foreach (string line in output)
                {
                    int serviceNameIndex = line.IndexOf("/" + serviceName + "/");
                    if (serviceNameIndex >= 0)
                    {
                        // Grab the reserved port value form the output
                        // The port is the text between the host's ":" ("+:", "*:" or a name) and
                        // "/serviceName/".
                        int portColonIndex = line.LastIndexOf(':', serviceNameIndex);
                        int httpsPort = int.Parse(line.Substring(portColonIndex + 1, serviceNameIndex - portColonIndex - 1));
                        string url = line.Substring(line.IndexOf("http"));
                        bool bIsHttps = url.StartsWith("https");
                        // A reservation is kept only when it is https on the requested port; any
                        // other reservation for this name is removed.
                        if (portHttps == httpsPort && bIsHttps)
                        {
                            bUrlAclFound = true;
                        }
                        else
                        {
                            // If the port doesn't match then we need to reset the setting
                            // so the new one can be used.
                            AdminSrv.ExecuteCommand("netsh http delete sslcert ipport=0.0.0.0:" + httpsPort.ToString());
                            AdminSrv.ExecuteCommand("netsh http delete urlacl url=" + url);
                        }
                    }
                }
            }

            // The Everyone group is found by its well-known SID, so the account name matches the
            // system language.
            string userEveryone = new SecurityIdentifier(WellKnownSidType.WorldSid, null).Translate(
                typeof(NTAccount)).ToString();

            // 2. Bind the https port reservation if needed
            if (!bUrlAclFound && portHttps != 0)
            {
                // 2a. Create the reservation url acl for SSL
                AdminSrv.ExecuteCommand("netsh http add urlacl url=https://+:" + portHttps.ToString()
                    + "/" + serviceName + " user=" + "\"\\" + userEveryone + "\"");
            }

            bool bSslCertFound = false;
            {
                // 2b. Check that the sslcert for Common Data hasn't been found. If not, add it.
                output = _ExecuteCommand("netsh", "http show sslcert ipport=0.0.0.0:" + portHttps.ToString());
                List<string>.Enumerator lines = output.GetEnumerator();
                while (lines.MoveNext())
                {
                    // Lines are skipped until the one naming the binding's IP and port.
                    if (lines.Current.IndexOf("0.0.0.0:" + portHttps.ToString()) < 0)
                    {
                        continue;
                    }
                    // Found the port, check to see if the cert matches that
                    // of the actively installed CDDataService.Host cert.
                    if (!lines.MoveNext())
                    {
                        break;
                    }

                    // 0.What follows is the line containing the thumbprint.
                    string foundCertThumbprint = lines.Current;
                    int colon = foundCertThumbprint.IndexOf(':');
                    if (colon <= 0)
                    {
                        break;
                    }

                    // 1. Strip off the leading/trailing whitespace of the thumbprint from the netsh output.
                    foundCertThumbprint = foundCertThumbprint.Substring(colon + 1);
                    foundCertThumbprint = foundCertThumbprint.Trim();

                    // 2. Compare the thumbprints true: they are equal
                    if (string.Compare(foundCertThumbprint, certHash, true) == 0)
                    {
                        // Everything is cool, this certificate is good to
                        // go.
                        bSslCertFound = true;
                        break;
                    }

                    // This certificate is a different one, destroy it.
                    AdminSrv.ExecuteCommand("netsh http delete sslcert ipport=0.0.0.0:" + portHttps.ToString());
                    break;
                }

                // 2c. Add the certificate if needed
                if (!bSslCertFound)
                {
                    // The appid is the assembly's GuidAttribute; an assembly without one throws
                    // IndexOutOfRangeException.
                    GuidAttribute appid = (GuidAttribute)Assembly.GetExecutingAssembly().GetCustomAttributes(
                        typeof(GuidAttribute), true)[0];

                    AdminSrv.ExecuteCommand("netsh http add sslcert ipport=0.0.0.0:" + portHttps.ToString()
                        + " certhash=" + certHash + " appid={" + appid.Value + "}");
                }
            }
        }

        /// <summary>
        /// Return a certificate if one matches the requested subject
        /// </summary>
        /// <param name="name"> Subject name of a certificate to find </param>
        /// <returns> The found certificate </returns>
        public static X509Certificate2 GetCertificateBySubject(string name)
        {

            // Hack to work around Powershell not being able to use And|Or
            // in pipe filters, thus not being able to fitler for specific
            // values in subject while providing a wildcard search.
            if (!name.Contains("CN="))
            {
                // Search is by full distinguished name, so a bare name gets a CN= prefix; "host"
                // becomes "CN=host".
                name = "CN=" + name;
            }

            X509Store store = null;
            X509Certificate2Collection certCollection = null;
            try
            {
                store = new X509Store("My", StoreLocation.LocalMachine);
                store.Open(OpenFlags.ReadOnly);
                // Passing true returns only certificates that pass chain validation.
                certCollection = store.Certificates.Find(X509FindType.FindBySubjectDistinguishedName, name, true);
            }
            catch (Exception e)
            {
                // Only the message is kept; the original exception type and stack trace are lost.
                throw new Exception("Error iterating root certificate store: " + e.Message);
            }

            // The store is closed only on success; when Find throws, the rethrow above leaves it
            // open.
            if (store != null)
            {
                store.Close();
            }

            if (certCollection == null || certCollection.Count == 0)
            {
                throw new Exception("A certificate with the given subject '" + name + "' was not found");
            }
            // When several certificates match, the first one in the store is used.
            return certCollection[0];
        }

        private void Initialize(Type serviceType, int portHttps, string serviceName,
            UserNamePasswordValidator userValidator)
        {
            // Port 0 is rejected here even though CreatePortReservation treats it as no
            // reservation.
            if (portHttps == 0)
            {
                // Any configuration should have a valid value for this
                throw new Exception("Invalid communication port configured!");
            }

            // A null serviceName throws NullReferenceException here and not this message.
            if (serviceName.Length == 0)
            {
                // Any configuration should have a valid value for this
                throw new Exception("Invalid service name configured!");
            }

            // The host name in the URI does not limit binding, because StrongWildcard below
            // accepts any host name.
            Uri baseAddress = new Uri("https://localhost:" + portHttps.ToString() + "/" + serviceName);

            // Create the ServiceHost (https + rest api) for ODATA API enumeration
            this.serviceHost = new WebServiceHost(serviceType, baseAddress);
            // Mono reads no IServiceBehavior attribute of the service class but its own, so the
            // others, such as JSONPSupportBehavior, are added here when missing.
            foreach (IServiceBehavior behavior in serviceType.GetCustomAttributes(typeof(IServiceBehavior), true))
            {
                if (!this.serviceHost.Description.Behaviors.Contains(behavior.GetType()))
                {
                    this.serviceHost.Description.Behaviors.Add(behavior);
                }
            }

            // Security.Transport=Https
            WebHttpBinding httpBinding = new WebHttpBinding(WebHttpSecurityMode.Transport);
            httpBinding.HostNameComparisonMode = HostNameComparisonMode.StrongWildcard;

            if (userValidator != null)
            {
                // Basic authentication is enabled only when a validator is given; otherwise
                // clients connect without credentials.
                httpBinding.Security.Transport.ClientCredentialType = HttpClientCredentialType.Basic;
                this.serviceHost.Credentials.UserNameAuthentication.CustomUserNamePasswordValidator = userValidator;
                this.serviceHost.Credentials.UserNameAuthentication.UserNamePasswordValidationMode =
                    System.ServiceModel.Security.UserNamePasswordValidationMode.Custom;
            }

            // Add HTTPS service endpoint: IRequestHandler
            this.serviceHost.AddServiceEndpoint(typeof(IRequestHandler), httpBinding, baseAddress);

            // Start the host service
            this.serviceHost.Open();
        }

        public ServiceHost(Type serviceType, int portHttps, string serviceName, UserNamePasswordValidator userValidator)
        {
            Initialize(serviceType, portHttps, serviceName, userValidator);
        }

        public ServiceHost(Type serviceType, int portHttps, string serviceName)
        {
            Initialize(serviceType, portHttps, serviceName, null);
        }

#region Destructors/IDisposable Methods

        /// <summary>
        /// The empty finalizer does nothing; Dispose turns it off.
        /// </summary>
        ~ServiceHost()
        {
        }

        public void Dispose()
        {
            // Take down services if needed
            if (this.serviceHost != null)
            {
                try
                {
                    // Errors on close are ignored so Dispose never throws, and it can be called
                    // more than once.
                    this.serviceHost.Close();
                }
                catch (Exception)
                {
                    // In case the user diddles with things and this doesn't get
                    // closed/destroyed correctly.
                }
                this.serviceHost = null;
            }
            GC.SuppressFinalize(this);
        }
#endregion

    }
}
