/*
 * Runs as a Windows service that hosts DNAAuthService over a local named pipe while started and
 * closes the host on stop; Main hands the service to the service control manager.
 */
using System;
using System.ServiceModel;
using System.ServiceProcess;
using DNA.WPF.Common;
using Ralmefen.DNA.Common;

namespace DNAService
{
    public class DNAWindowsService : ServiceBase
    {
        public ServiceHost serviceHost = null;
        public DNAWindowsService()
        {
            this.ServiceName = "Ralmefen Authenticator WPF Service";
        }

        public static void Main()
        {
            Run(new DNAWindowsService());
        }

        protected override void OnStart(string[] args)
        {
            // A host left from an earlier start is closed first, so OnStart never opens a second
            // listener on the same pipe.
            if (serviceHost != null)
            {
                serviceHost.Close();
            }

            // Create a ServiceHost for the DNAAuthService type and provide the base address.
            serviceHost = new ServiceHost(typeof(DNAAuthService), new Uri[] { new Uri("net.pipe://localhost/dnawcf") });

            // The relative address is appended to the pipe base address, so clients connect to the
            // base URI followed by /PipeReverse.
            serviceHost.AddServiceEndpoint(typeof(IDNAAuthServiceContract), new NetNamedPipeBinding(), "PipeReverse");

            serviceHost.Open();
        }

        protected override void OnStop()
        {
            if (serviceHost != null)
            {
                serviceHost.Close();
                serviceHost = null;
            }
        }
    }
}
