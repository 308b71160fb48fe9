/*
 * One external command with its arguments, failure tolerance and elevation need.
 */
namespace Sdwan.Installation;

public sealed record CommandSpec(string FileName, string Arguments, bool IgnoreFailure = false, bool RequiresElevation = true);
