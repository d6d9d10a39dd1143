namespace Torritix.TrustedDevice.Agent.Plugin.SIEMIntegration.Interfaces
{
    /// <summary>
    /// Callers start SIEM reporting through this one method, which takes and returns nothing.
    /// </summary>
    public interface ISiemIntegrationPlugin
    {
        void PerformSiemReporting();
    }
}
