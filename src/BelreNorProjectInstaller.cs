/*
 * Registers a Windows service that runs as LocalSystem, and adjusts it just before installation.
 * The constructor builds the process and service installers. OnBeforeInstall then changes the
 * shared serviceInstaller field before the base install runs.
 */
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;
using System.IO;
using System;

namespace BelreNor
{
    [RunInstaller(true)]
    public class BelreNorProjectInstaller : Installer
    {
        /// <summary>
        /// Kept as a field so OnBeforeInstall can still change StartType after construction.
        /// </summary>
        private readonly ServiceInstaller serviceInstaller;

        public BelreNorProjectInstaller()
        {
            var processInstaller = new ServiceProcessInstaller()
            {
                Account = ServiceAccount.LocalSystem
            };
            serviceInstaller = new ServiceInstaller()
            {
                ServiceName = "BelreNorService",
                DisplayName = "BelreNor Service",
                Description = "Supporto elevato e accesso remoto per BelreNor.",
                StartType = ServiceStartMode.Automatic
            };
            Installers.Add(processInstaller);
            Installers.Add(serviceInstaller);
        }

        protected override void OnBeforeInstall(IDictionary savedState)
        {
            if (File.Exists(BelreNorServiceManager.GetSessionOwnerFilePath()))
            {
                serviceInstaller.StartType = ServiceStartMode.Manual;
            }
            string existing = Context.Parameters["assemblypath"];
            // The Contains check keeps a repeated install from appending the flag twice.
            if (!string.IsNullOrEmpty(existing) && !existing.Contains("--service"))
            {
                // Quoting keeps a path with spaces as one token: C:\My App\b.exe becomes "C:\My
                // App\b.exe" --service.
                Context.Parameters["assemblypath"] = "\"" + existing.Trim('"') + "\" --service";
            }
            // Runs last so the edited start type and path take effect.
            base.OnBeforeInstall(savedState);
        }
    }
}
