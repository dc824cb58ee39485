/*
 * Lists the application theme choices: follow the system, light or dark.
 */
namespace Weave.Models;

public enum AppTheme
{
    System = 0,
    Light = 1,
    Dark = 2,
}
