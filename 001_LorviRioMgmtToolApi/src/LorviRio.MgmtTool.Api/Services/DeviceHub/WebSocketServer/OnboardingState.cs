/*
 * Lists the onboarding stages of a socket: Pending, Onboarding, then Onboarded.
 */
namespace LorviRio.MgmtTool.Api.Services.DeviceHub.WebSocketServer;

public enum OnboardingState
{
    Pending,
    Onboarding,
    Onboarded,
}
