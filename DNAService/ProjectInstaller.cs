/*
 * Registers a Windows service that runs as LocalSystem and starts automatically, then starts it as
 * soon as registration finishes. Install first looks for a service with the same name. If one
 * exists, it stops it, waits until it is Stopped and uninstalls it through a separate
 * ServiceInstaller. Only then does the base install run the process and service installers that
 * the constructor added. Each step is written to the Application event log.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration.Install;
using System.Diagnostics;
using System.Linq;
using System.ServiceProcess;

namespace DNAService
{
    /// <summary>
    /// Installer Class
    /// </summary>
    [System.ComponentModel.RunInstaller(true)]
    public class ProjectInstaller : System.Configuration.Install.Installer
    {
        private ServiceProcessInstaller process;
        private ServiceInstaller service;
        private const string serviceName = "Ralmefen Authenticator WPF Service";
        /// <summary>
        /// Construstor
        /// </summary>
        public ProjectInstaller()
        {
            process = new ServiceProcessInstaller();
            process.Account = ServiceAccount.LocalSystem;
            service = new ServiceInstaller();
            service.ServiceName = serviceName;
            service.StartType = ServiceStartMode.Automatic;
            // Automatic start mode applies only from the next boot, so this handler starts the
            // service right away.
            service.AfterInstall += Service_AfterInstall;
            Installers.Add(process);
            Installers.Add(service);
        }
        /// <summary>
        /// Installer override method
        /// </summary>
        /// <param name="stateSaver"></param>
        public override void Install(IDictionary stateSaver)
        {
            WriteToEventLog("Starting Ralmefen Authenticator WPF Service install");
            // Takes one snapshot of installed services, which both the existence check and Single
            // below read.
            var services = System.ServiceProcess.ServiceController.GetServices();
            // Test if service already exists
            if (services.All(s => s.ServiceName != serviceName))
            {
                // Service doesnt exist so goto standard install routine
                WriteToEventLog("Ralmefen Ralmefen Authenticator WPF Service not exists");
            }
            else
            {
                // Service exists
                // Use the Linq API to read the information we need about the service.
                System.ServiceProcess.ServiceController sc = services.Single(s => s.ServiceName == serviceName);
                //Stop the service
                sc.Refresh();
                // Stop is sent only when the service is neither stopped nor already stopping, so a
                // stopping service is only waited on.
                if (sc.Status != ServiceControllerStatus.Stopped && sc.Status != ServiceControllerStatus.StopPending)
                {
                    sc.Stop();
                }
                // Has no timeout, so it blocks until the old service reaches Stopped.
                sc.WaitForStatus(ServiceControllerStatus.Stopped);
                WriteToEventLog("Current Ralmefen Authenticator WPF Service stopped");
                // Unistall existing service
                ServiceInstaller ServiceInstallerObj = new ServiceInstaller();
                // This standalone installer is not in this Installer's collection, so it is given
                // a context of its own before Uninstall runs.
                InstallContext Context = new InstallContext();
                ServiceInstallerObj.Context = Context;
                ServiceInstallerObj.ServiceName = serviceName;
                ServiceInstallerObj.Uninstall(null);
                WriteToEventLog("Current Ralmefen Authenticator WPF Service uninstalled");
            }
            // Install new or updated service
            base.Install(stateSaver);
            WriteToEventLog("Ralmefen Ralmefen Authenticator WPF Service install complete");
        }

        private void Service_AfterInstall(object sender, InstallEventArgs e)
        {
            // The sender is the ServiceInstaller registered in the constructor, so this opens the
            // newly installed service; Start does not wait for it to be running.
            using (var ctl = new ServiceController(((ServiceInstaller)sender).ServiceName))
            {
                ctl.Start();
            }
        }
        /// <summary>
        /// Write progress to event log
        /// </summary>
        /// <param name="line"></param>
        void WriteToEventLog(string line)
        {
            using (EventLog eventLog = new EventLog("Application"))
            {
                eventLog.Source = "Ralmefen Authenticator WPF Service Installer";
                // Every entry uses event ID 101 and category 1.
                eventLog.WriteEntry(line, EventLogEntryType.Information, 101, 1);
            }
        }
    }
}
