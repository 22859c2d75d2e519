/*
 * Three outcomes a parse can report: success, failure or incomplete.
 */
namespace MelnoNia.Agent;

public enum IwParseStatus
{
    Success,
    Failed,
    Incomplete,
}
