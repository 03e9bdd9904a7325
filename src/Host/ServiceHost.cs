/*
 * Prepares the machine for an HTTPS REST endpoint and runs it. The static helpers call netsh to
 * check for a firewall rule and to bring the URL reservation and SSL certificate binding in line
 * with the wanted port. Another static helper looks up a certificate by subject. An instance opens
 * a WebServiceHost on the given port with transport security, optionally with Basic authentication
 * checked by a custom validator, and Dispose closes it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel.Web;
using System.ServiceModel.Activation;
using System.IdentityModel.Selectors;
using System.Data.Services;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.Security.Cryptography.X509Certificates;
using CDNetWrapper;
using System.Security.Principal;

namespace CDDataService.Host
{
    public class ServiceHost : IDisposable
    {
        private WebServiceHost serviceHost = null;


        /// <summary>
        /// Runs a program with no shell or window, blocks until it exits and returns its non-empty
        /// stdout lines. These are gathered by the asynchronous OutputDataReceived handler, and the
        /// parameterless WaitForExit also waits for that redirected output to finish.
        /// </summary>
        private static List<string> _ExecuteCommand(string command, string arguments)
        {
            List<string> output = new List<string>();
            var psi = new System.Diagnostics.ProcessStartInfo();
            psi.FileName = command;
            psi.Arguments = arguments;
            psi.RedirectStandardOutput = true;
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            var process = new System.Diagnostics.Process();
            process.StartInfo = psi;
            process.OutputDataReceived += (sender, e) =>
            {
                if (!String.IsNullOrEmpty(e.Data))
                {
                    output.Add(e.Data);
                }
            };
            process.EnableRaisingEvents = true;
            if (!process.Start())
            {
                throw new Exception("Error executing '" + command + "' with arguments '" + arguments + "'");
            }
            process.BeginOutputReadLine();
            process.WaitForExit();
            process.Close();
            return output;
        }

        
        /// <summary>
        /// Creates a firewall rule for the given program
        /// </summary>
        /// <param name="ruleName">name of the new firewall rule</param>
        public static void CreateFWRule(string ruleName)
        {
            bool found = false;
            // The rule counts as present if any line of netsh's listing for ruleName contains
            // ruleName.
            foreach (string line in _ExecuteCommand("netsh", "advfirewall firewall show rule name=" + ruleName))
            {
                if (line.IndexOf(ruleName) >= 0)
                {
                    found = true;
                    break;
                }
            }
            if (!found)
            {
                // The new rule allows inbound traffic to the full path of the running executable
                // and is named ruleName.
                string fullName = System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName;
                string arguments = "netsh advfirewall firewall add rule name=" + ruleName + 
                        " action=allow dir=in program=\"" + fullName + "\"";
                AdminSrv.ExecuteCommand(arguments);
            }
        }

        /// <summary>
        /// if the given port does not exist reserve the URL namespace for
        /// this service
        /// </summary>
        /// <param name="serviceName">service URL</param>
        /// <param name="portHttps">fixed https port this service should use</param>
        /// <param name="certificate">ssl certificat to apply for this service</param>
        public static void CreatePortReservation(string serviceName, ushort portHttps,
            X509Certificate2 certificate)
        {
            string thumbPrint = certificate.Thumbprint;

            bool foundPort = false;
            foreach (string line in _ExecuteCommand("netsh", "http show urlacl"))
            {
                // Each urlacl line that contains /serviceName/ is parsed for its port: for a line
                // ending in '+:8443/svc/' with serviceName svc, portColonIndex is the last ':'
                // ahead of /svc/, and the text between the two gives 8443.
                int serviceNameIndex = line.IndexOf("/" + serviceName + "/");
                if (serviceNameIndex >= 0)
                {
                    int portColonIndex = line.LastIndexOf(':', serviceNameIndex);
                    int httpsPort = int.Parse(line.Substring(portColonIndex + 1, serviceNameIndex - portColonIndex - 1));
                    string url = line.Substring(line.IndexOf("http"));
                    bool isHttps = url.StartsWith("https");
                    // A reservation is kept only if it is HTTPS on the requested port; any other
                    // reservation for this service is deleted, together with the certificate
                    // binding on its port.
                    if((portHttps == httpsPort) && isHttps)
                    {
                        foundPort = true;
                    }
                    else
                    {
                        AdminSrv.ExecuteCommand("netsh http delete sslcert ipport=0.0.0.0:" + httpsPort.ToString());
                        AdminSrv.ExecuteCommand("netsh http delete urlacl url=" + url);
                    }
                }
            }

            // The well-known SID is translated to the local account name, which becomes the user
            // granted the reservation.
            string user = new SecurityIdentifier(WellKnownSidType.WorldSid, null).Translate(typeof(NTAccount)).ToString();

            if (!foundPort && portHttps != 0)
            {
                AdminSrv.ExecuteCommand("netsh http add urlacl url=https://+:" + portHttps.ToString() + "/" +
                    serviceName + " user=\"\\" + user + "\"");
            }

            bool foundCert = false;
            var lines = _ExecuteCommand("netsh", "http show sslcert ipport=0.0.0.0:" + portHttps.ToString()).GetEnumerator();
            while (lines.MoveNext())
            {
                // The line after the one naming the ipport is taken as the hash line, and the text
                // after its first colon is compared case-insensitively with the thumbprint.
                if (lines.Current.IndexOf("0.0.0.0:" + portHttps.ToString()) >= 0)
                {
                    if (!lines.MoveNext())
                    {
                        break;
                    }
                    string foundCertThumbprint = lines.Current;
                    int colon = foundCertThumbprint.IndexOf(':');
                    if (colon <= 0)
                    {
                        break;
                    }
                    foundCertThumbprint = foundCertThumbprint.Substring(colon + 1);
                    foundCertThumbprint = foundCertThumbprint.Trim();
                    if (string.Compare(foundCertThumbprint, thumbPrint, true) == 0)
                    {
                        foundCert = true;
                        break;
                    }
                    // A binding that holds a different certificate is removed so that the new one
                    // can be added below.
                    AdminSrv.ExecuteCommand("netsh http delete sslcert ipport=0.0.0.0:" + portHttps.ToString());
                    break;
                }
            }

            if (!foundCert)
            {
                // The Guid attribute of the executing assembly supplies the appid; indexing [0]
                // throws if the assembly has no such attribute.
                System.Runtime.InteropServices.GuidAttribute attribute = (System.Runtime.InteropServices.GuidAttribute)
                    System.Reflection.Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(System.Runtime.InteropServices.GuidAttribute), true)[0];
                AdminSrv.ExecuteCommand("netsh http add sslcert ipport=0.0.0.0:" + portHttps.ToString() +
                    " certhash=" + thumbPrint + " appid={" + attribute.Value + "}");
            }
        }

        /// <summary>
        /// Iterates through the root certificate store until it finds a certificate
        /// with the specified subject name
        /// </summary>
        /// <param name="name">X500 distinguished name</param>
        /// <returns>certificate or null if not found</returns>
        public static X509Certificate2 GetCertificateBySubject(string name)
        {
            // A bare name such as 'host' becomes 'CN=host'; a name that already contains CN= is
            // used unchanged.
            if (!name.Contains("CN="))
            {
                name = "CN=" + name;
            }
            X509Store store = null;
            X509Certificate2Collection certificates = null;
            try
            {
                // Searches the local machine's personal ('My') store; validOnly set to true
                // returns only certificates that pass validation.
                store = new X509Store("My", StoreLocation.LocalMachine);
                store.Open(OpenFlags.ReadOnly);
                certificates = store.Certificates.Find(
                        X509FindType.FindBySubjectDistinguishedName,
                        name, true);
            }
            catch (Exception ex)
            {
                throw new Exception("Error iterating root certificate store: " + ex.Message);
            }
            if (store != null)
            {
                store.Close();
            }

            if (certificates == null || certificates.Count == 0)
            {
                throw new Exception("A certificate with the given subject '" + name + "' was not found");
            }

            // When several certificates match, the first in store order is returned.
            return certificates[0];
        }

        private void Initialize(Type serviceType, int portHttps,
            string serviceName, UserNamePasswordValidator userValidator)
        {
            // Both checks run before any host is created, so a bad setting throws without opening
            // anything.
            if (portHttps == 0)
            {
                throw new Exception("Invalid communication port configured!");
            }
            if (serviceName.Length == 0)
            {
                throw new Exception("Invalid service name configured!");
            }

            Uri hostUri = new Uri("https://localhost:" + portHttps.ToString() + "/" + serviceName);
            serviceHost = new WebServiceHost(serviceType, hostUri);
            
            WebHttpBinding binding = new WebHttpBinding(WebHttpSecurityMode.Transport);
            // StrongWildcard lets the endpoint accept requests for any host name, not only
            // localhost.
            binding.HostNameComparisonMode = HostNameComparisonMode.StrongWildcard;
            if (userValidator != null)
            {
                // With a validator, clients must send Basic credentials, which the custom
                // validator checks; without one, the transport requires no client credentials.
                binding.Security.Transport.ClientCredentialType = HttpClientCredentialType.Basic;
                serviceHost.Credentials.UserNameAuthentication.CustomUserNamePasswordValidator = userValidator;
                serviceHost.Credentials.UserNameAuthentication.UserNamePasswordValidationMode = 
                    System.ServiceModel.Security.UserNamePasswordValidationMode.Custom;
            }

            // The endpoint contract is IRequestHandler, the WCF Data Services request interface.
            serviceHost.AddServiceEndpoint(typeof(IRequestHandler), binding, hostUri);

            // and now activate the service...
            serviceHost.Open();
        }

        public ServiceHost(Type serviceType, int portHttps,
            string serviceName, UserNamePasswordValidator userValidator)
        {
            this.Initialize(serviceType, portHttps, serviceName, userValidator);
        }

        public ServiceHost(Type serviceType, int portHttps, string serviceName)
        {
            this.Initialize(serviceType, portHttps, serviceName, null);
        }

        ~ServiceHost()
        {
        }

        public void Dispose()
        {
            if (serviceHost != null)
            {
                // Errors from Close are ignored and the field is cleared, so Dispose can be called
                // more than once.
                try
                {
                    serviceHost.Close();
                }
                catch(Exception)
                {
                }
                serviceHost = null;
            }
            GC.SuppressFinalize(this);
        }
    }
}
