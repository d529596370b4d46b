/*
 * Plain holder for a shortcut's target, working directory, arguments and icon.
 */
namespace SYRONEX
{
    internal sealed class InstallerShortcutLink { internal string Target, WorkingDirectory, Arguments, Icon; }
}
