/*
 * Classifies an item as identical, present on one side only, or present on both but different.
 */
namespace DBCompare.Core.Enums;

public enum ComparisonStatus
{
    Identical,
    SourceOnly,
    TargetOnly,
    Different
}
