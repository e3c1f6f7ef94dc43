/*
 * The role of one line of an assistant reply as it is split for display.
 */
namespace RenvaTro.Domain;

public enum ReplyLineKind
{
    Plain,
    ReminderTitle,
    Reminder,
    BasisTitle,
    Basis,
    Assumption,
    Failure,
    Success
}
