/*
 * Reports one step's position, the total step count, a message and whether it is an error.
 */
namespace Sdwan.Installation;

public sealed record InstallProgress(int StepIndex, int TotalSteps, string Message, bool IsError = false);
