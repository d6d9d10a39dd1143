/*
 * Severity levels for SIEM records, numbered 0 to 4, with Unknown as -1.
 */
namespace Torritix.TrustedDevice.Agent.Plugin.SIEMIntegration.Enums
{
    public enum SiemIntegrationSeverity
    {
        Unknown = -1,
        Fatal = 0,
        Error = 1,
        Warning = 2,
        Info = 3,
        High = 4
    }
}
