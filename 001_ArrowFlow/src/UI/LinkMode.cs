/*
 * Three link modes; ShowCode is zero and so the default value.
 */
namespace ArrowFlow.UI;

public enum LinkMode
{
    ShowCode,
    EnterCode,
    Choose,
}
