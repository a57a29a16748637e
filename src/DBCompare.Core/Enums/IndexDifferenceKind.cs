/*
 * Index attributes that can differ between the two sides, from uniqueness and primary status to
 * type, visibility and key parts.
 */
namespace DBCompare.Core.Enums;

public enum IndexDifferenceKind
{
    Unique,
    Primary,
    IndexType,
    Visibility,
    KeyParts
}
