/*
 * Settings for the management hub: keep-alive timeout, retrying of onboarding tasks, lower and
 * upper bounds for hash-validation retry seconds, and a concurrency limit.
 */
namespace LorviRio.MgmtTool.Shared.Configuration;

public class ManagementHubConfig
{
	public bool Enabled { get; set; } = true;
	public int KeepAliveTimeout { get; set; } = 30;
	public bool RetryOnboardingTasks { get; set; } = true;
	public int RetryHashValidationSecondsLowerBound { get; set; } = 10;
	public int RetryHashValidationSecondsUpperBound { get; set; } = 25;

	/// <summary>
	/// Below -1: the number of processors is used
	/// </summary>
	public int MaxConcurrentHashValidations { get; set; } = -2;
}
