/*
 * Reports the application version from ClickOnce deployment information.
 */
using System;
using System.Windows.Forms;
using System.Reflection;
using DeviceDataLibrary;
using System.Resources;
using System.Deployment.Application;
using Microsoft.Win32;
using CenterSpace.NMath.Core;

namespace ModelBuilder.Utils
{
    /// <summary>
    /// Helper class containing utility functions specific to this application
    /// </summary>
    public class AppUtil
    {
        public static Version AssemblyVersion
        {
            get
            {
                return ApplicationDeployment.IsNetworkDeployed ? ApplicationDeployment.CurrentDeployment.CurrentVersion : new Version(0, 0, 0, 0);
            }
        }
    }
}
