/*
 * Stage identifiers, currently containing only Beach, which is also the default.
 */
namespace GallaVio.Core;

public enum StageType
{
    Beach,
}
