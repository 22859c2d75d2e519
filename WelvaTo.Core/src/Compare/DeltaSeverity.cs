/*
 * Grades a compare delta in three levels, Low through Critical.
 */
namespace WelvaTo.Core.Compare;

public enum DeltaSeverity
{
    Low,
    Medium,
    Critical
}
