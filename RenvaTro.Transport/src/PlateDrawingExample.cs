/*
 * Builds a fixed sample plan: a 100 by 60 rectangle with four radius-5 holes set 10 units in from
 * its corners and a radius-15 hole at its centre. The plan is serialized as "steps" JSON and
 * parsed against the target status.
 */
using System.Text.Json;
using RenvaTro.Contracts;
using RenvaTro.Domain;

namespace RenvaTro.Transport;

public static class PlateDrawingExample
{
    public static PlanPreparation Prepare(CadStatus target, bool remote)
    {
        // When remote is true the whole drawing is shifted to start at (5000, 5000), so the centre
        // hole lands at (5050, 5030).
        var localX = remote ? 5000 : 0;
        var localY = remote ? 5000 : 0;
        var commands = new List<object>
        {
            new { toolId = "draw.rectangle", arguments = new { first = new { x = localX, y = localY }, opposite = new { x = localX + 100, y = localY + 60 } } }
        };
        foreach (var hole in new[] { (x: 10, y: 10), (x: 90, y: 10), (x: 90, y: 50), (x: 10, y: 50), (x: 50, y: 30) })
        {
            commands.Add(new
            {
                toolId = "draw.circle",
                arguments = new
                {
                    center = new { x = localX + hole.x, y = localY + hole.y },
                    radius = hole is { x: 50, y: 30 } ? 15 : 5
                }
            });
        }

        return ToolPlanFactory.Parse(target, JsonSerializer.Serialize(new { steps = commands }), null, 8);
    }
}
