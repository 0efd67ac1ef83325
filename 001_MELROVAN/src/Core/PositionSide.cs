/*
 * Names the two directions a margin position can take: long or short.
 */
namespace MELROVAN.Core;

public enum PositionSide
{
    Long,
    Short
}
