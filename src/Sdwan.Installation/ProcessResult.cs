/*
 * Captures a finished process's exit code and its standard output and error text.
 */
namespace Sdwan.Installation;

public sealed record ProcessResult(int ExitCode, string StandardOutput, string StandardError);
