/*
 * Checks request preparation and the tool catalog without any pipe or CAD. Requests are prepared
 * against a fixed ready status: a valid rectangle passes, a repeated field or unknown tool is
 * refused, and the frame form's nested origin is accepted while separate originX/originY fields
 * are not. Duplicate detection and the schema of an argument-free tool are tested directly on the
 * catalog.
 */
using System.Text.Json;
using RenvaTro.Contracts;
using RenvaTro.Domain;
using Xunit;

namespace RenvaTro.Tests;

public class ToolCatalogTests
{
    /// <summary>
    /// A fixed, ready status: process 42, session-a, document doc-1.
    /// </summary>
    private static CadStatus Ready() =>
        new(42, "session-a", "24.3", DateTimeOffset.UtcNow, CadReadiness.Ready, new DocumentState("doc-1", "Drawing1.dwg"), "");

    private static JsonElement Json(string text) => JsonDocument.Parse(text).RootElement;

    [Fact]
    public void RectangleRequestIsPreparedWhileRepeatedFieldAndUnknownToolAreRefused()
    {
        var valid = ToolPlanFactory.Prepare(Ready(), "draw.rectangle", Json("""{"first":{"x":0,"y":0},"opposite":{"x":100,"y":60}}"""));
        Assert.True(valid.Ready, valid.Message);
        Assert.Equal("draw.rectangle", valid.Plan!.Step.ToolId);

        // JsonDocument keeps both first properties, so the factory sees the repeat and answers
        // duplicate_arguments.
        var repeated = ToolPlanFactory.Prepare(Ready(), "draw.rectangle", Json("""{"first":{"x":0,"y":0},"opposite":{"x":100,"y":60},"first":{"x":5,"y":5}}"""));
        Assert.Equal("duplicate_arguments", repeated.ErrorCode);

        var unknown = ToolPlanFactory.Prepare(Ready(), "draw.teapot", Json("{}"));
        Assert.Equal("tool_not_registered", unknown.ErrorCode);
    }

    [Fact]
    public void FrameFormPayloadWithOriginPointIsPreparedForCreateAndModify()
    {
        // The shape and serializer options of the desktop's frame settings form.
        var options = new JsonSerializerOptions(JsonSerializerDefaults.Web) { DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull };
        // Null-valued members would be left out by these options. The same element must prepare
        // for both create and modify.
        var form = JsonSerializer.SerializeToElement(new { paper = "A3", orientation = "landscape", scale = 2m, origin = new CadPoint(10, 20), binding = true, divisions = true, centerMarks = true, draftTitle = true, additional = false }, options);
        foreach (var tool in new[] { "frame.geometry.create", "frame.geometry.modify" })
            Assert.True(ToolPlanFactory.Prepare(Ready(), tool, form).Ready, tool);
        var separate = JsonSerializer.SerializeToElement(new { paper = "A3", originX = 10, originY = 20 }, options);
        // Origin given as separate originX and originY fields is refused as invalid_arguments.
        Assert.Equal("invalid_arguments", ToolPlanFactory.Prepare(Ready(), "frame.geometry.create", separate).ErrorCode);
    }

    [Fact]
    public void RepeatedFieldIsFoundInsideNestedArraysOnly()
    {
        // A repeated dx inside an object nested in an array counts as a duplicate.
        Assert.True(ToolCatalog.HasDuplicateFields(Json("""{"segments":[{"dx":1},{"dx":2,"dx":3}]}""")));
        // Names are compared case-sensitively, so DX and dx are not duplicates, and equal names in
        // different array items are not either.
        Assert.False(ToolCatalog.HasDuplicateFields(Json("""{"segments":[{"dx":1},{"dx":2}],"DX":1,"dx":1}""")));
        // A default, undefined element reports no duplicates.
        Assert.False(ToolCatalog.HasDuplicateFields(default));
    }

    [Fact]
    public void SchemaOfEmptyArgumentToolAdmitsOnlyAnEmptyObject()
    {
        var schema = ToolCatalog.Schema("gb.layers.setup");
        Assert.Equal("object", schema.GetProperty("type").GetString());
        Assert.Empty(schema.GetProperty("properties").EnumerateObject());
        Assert.False(schema.GetProperty("additionalProperties").GetBoolean());
        // Having no required list means the empty object passes the schema.
        Assert.False(schema.TryGetProperty("required", out _));
    }
}
