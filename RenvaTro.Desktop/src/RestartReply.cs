/*
 * What an older assistant instance answered on its restart pipe: it exited, it is busy and stays,
 * or no pipe answered (a legacy build without the restart server).
 */
namespace RenvaTro.Desktop;

internal enum RestartReply
{
    Exited,
    Busy,
    Legacy
}
