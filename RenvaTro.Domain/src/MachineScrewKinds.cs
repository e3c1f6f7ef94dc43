/*
 * Head shape and drive of a built-in machine screw (GB/T 67, 68, 818, 819.1).
 */
namespace RenvaTro.Domain;

public enum MachineScrewHead
{
    Pan,
    Countersunk
}

public enum MachineScrewDrive
{
    Slot,
    CrossRecess
}
