/*
 * A planning provider: turns a planning request into the model's raw JSON reply text, which
 * PlanningReplyParser then reads. Name is shown to the user; Mode tells the remote service from a
 * local one.
 */
namespace RenvaTro.Domain;

public interface IPlanningProvider
{
    string Name { get; }
    PlanningProviderMode Mode { get; }
    Task<string> PlanAsync(PlanningRequest request, CancellationToken cancellationToken);
}
