/*
 * Holds one breadcrumb: its title, whether it is current, and the command that jumps to it.
 */
namespace Ballast.UI;

public sealed record Crumb(string Title, bool IsCurrent, Command Jump);
