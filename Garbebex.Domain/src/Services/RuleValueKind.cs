/*
 * Lists the three kinds of value a rule can hold: number, text or string list.
 */
namespace Garbebex.Domain.Services;

public enum RuleValueKind
{
    Number,
    Text,
    StringList
}
