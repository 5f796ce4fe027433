using System;
using System.ServiceProcess;
using System.ComponentModel;
using System.Configuration.Install;
using Microsoft.Win32;

namespace SharpProxyService
{
    [RunInstaller(true)]
    public class SharpProxyServiceInstaller : Installer
    { 
        public SharpProxyServiceInstaller()
        {
            // The service runs as LocalSystem, so no user name or password is set.
            ServiceProcessInstaller process = new ServiceProcessInstaller();
            ServiceInstaller serviceAdmin = new ServiceInstaller();
            process.Account = ServiceAccount.LocalSystem;
            process.Username = null;
            process.Password = null;
            serviceAdmin.DisplayName = SharpProxyService.TheServiceName;
            // The service must be started by hand.
            serviceAdmin.StartType = ServiceStartMode.Manual;  
            serviceAdmin.ServiceName = SharpProxyService.TheServiceName;
            Installers.Add(process);
            Installers.Add(serviceAdmin);
            // The key exists only once the service is registered; otherwise this is skipped. Bit
            // 256 is ORed in and the other Type bits are kept.
            RegistryKey reg = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + serviceAdmin.ServiceName, true);
            if (reg != null && reg.GetValue("Type") != null)
                reg.SetValue("Type", (int)reg.GetValue("Type") | 256);
       }
    }
}
