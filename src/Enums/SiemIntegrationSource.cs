/*
 * Record origins that a repository can filter on, numbered 0 to 4, with Unknown as -1.
 */
namespace Torritix.TrustedDevice.Agent.Plugin.SIEMIntegration.Enums
{
    public enum SiemIntegrationSource
    {
        Unknown = -1,
        BiosVerification = 0,
        ImageCapture = 1,
        BiosEvents = 2,
        IndicatorsOfAttack = 3,
        SecurityScore = 4
    }
}
