/*
 * The two sides of the net, with Home as the default.
 */
namespace GallaVio.Core;

public enum Team
{
    Home,
    Away
}
