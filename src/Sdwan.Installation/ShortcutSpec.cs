/*
 * Immutable description of a shortcut's location, target, working directory, icon, text and
 * optional arguments.
 */
namespace Sdwan.Installation;

public sealed record ShortcutSpec(
    string ShortcutPath,
    string TargetPath,
    string WorkingDirectory,
    string IconPath,
    string Description,
    string Arguments = "");
