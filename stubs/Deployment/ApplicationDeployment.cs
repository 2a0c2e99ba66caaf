// Stand-in for ClickOnce's System.Deployment.Application, which Mono does not implement: this program
// is never installed by ClickOnce here, so there is no deployment to query or update.
using System;

namespace System.Deployment.Application
{
    public class ApplicationDeployment
    {
        public static bool IsNetworkDeployed { get { return false; } }

        public static ApplicationDeployment CurrentDeployment
        {
            get { throw new InvalidDeploymentException("Application identity is not set."); }
        }

        public Version CurrentVersion { get { throw new InvalidDeploymentException("Application identity is not set."); } }

        public UpdateCheckInfo CheckForDetailedUpdate() { throw new InvalidDeploymentException("Application identity is not set."); }

        public bool Update() { throw new InvalidDeploymentException("Application identity is not set."); }
    }

    public class UpdateCheckInfo
    {
        public bool UpdateAvailable { get; set; }
        public Version AvailableVersion { get; set; }
    }

    public class InvalidDeploymentException : SystemException
    {
        public InvalidDeploymentException(string message) : base(message) { }
    }

    public class DeploymentDownloadException : SystemException
    {
        public DeploymentDownloadException(string message) : base(message) { }
    }
}
