/*
 * Steps of the first-run guide, in unlock order: sign in, connect the CAD program, make a first
 * drawing, done.
 */
namespace RenvaTro.Desktop;

internal enum OnboardingStep
{
    SignIn,
    ConnectCad,
    FirstDrawing,
    Done
}
