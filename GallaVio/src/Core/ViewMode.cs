/*
 * Camera view modes, with DynamicChase as the default.
 */
namespace GallaVio.Core;

public enum ViewMode
{
    DynamicChase,
    FullCourt,
    BroadcastSide
}
