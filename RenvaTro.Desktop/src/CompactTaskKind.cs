/*
 * Kinds of the compact task card shown in the chat and on the mini bar: a running or progressing
 * task, cloud planning, a question or a confirmation waiting for the user, a success, a result
 * that needs attention, and plain help or information text.
 */
namespace RenvaTro.Desktop;

internal enum CompactTaskKind
{
    Running,
    Progress,
    Planning,
    Question,
    Confirmation,
    Success,
    Attention,
    Help,
    Information
}
