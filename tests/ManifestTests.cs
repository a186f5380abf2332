/*
 * Exercises manifest parsing and layer resolution on JSON text built by a helper. The helper wraps
 * a body object under a header with schema version 2 and interaction id "wave". Failing inputs go
 * through a second helper that also requires a null manifest. The tests compare reason codes, the
 * validator's full ordered error list, and the flattened layer specs resolved from a parsed body.
 */
using System.Linq;
using NorlaTra.InteractionAnimationApi.Authoring;
using Xunit;

public sealed class ManifestTests
{
    /// <summary>
    /// The head argument replaces the whole header, so header tests can pass a version or id that
    /// the default would hide.
    /// </summary>
    private static string Manifest(string body, string head = @"""schemaVersion"": 2, ""interactionId"": ""wave""")
        => "{ " + head + @", ""body"": { " + body + " } }";

    private static string Reason(string json)
    {
        Assert.False(InteractionAnimationManifest.TryParse(json, out var manifest, out string reason));
        Assert.Null(manifest);
        return reason;
    }

    [Fact]
    public void Text_that_is_empty_or_not_a_manifest_object_is_refused()
    {
        Assert.Equal("manifest.empty", Reason(" \n"));
        Assert.Equal("manifest.json_invalid", Reason(@"{ ""schemaVersion"": "));
        // The literal null is valid JSON but not an object, and it is reported as invalid JSON
        // rather than empty.
        Assert.Equal("manifest.json_invalid", Reason("null"));
    }

    [Fact]
    public void Header_rules_are_reported_in_order()
    {
        Assert.Equal("manifest.schema_version_unsupported", Reason(Manifest("", @"""schemaVersion"": 1, ""interactionId"": ""wave""")));
        Assert.Equal("manifest.interaction_id_missing", Reason(Manifest("", @"""schemaVersion"": 2, ""interactionId"": "" """)));
        var report = InteractionAnimationManifestValidator.Parse(@"{ ""schemaVersion"": 3 }", out _);
        // Parse keeps collecting after the first fault, so version 3 with no id reports both codes
        // in header order.
        Assert.Equal(new[] { "manifest.schema_version_unsupported", "manifest.interaction_id_missing" }, report.Errors);
    }

    [Fact]
    public void Body_layer_rules_count_reserved_names_viewers_and_yields()
    {
        string Layers(int count) => @"""fullBodyLayer"": ""Body"", ""layers"": [" + string.Join(",", Enumerable.Range(0, count).Select(i => $@"{{ ""name"": ""L{i}"" }}")) + "]";
        Assert.True(InteractionAnimationManifest.TryParse(Manifest(Layers(7)), out _, out _));
        // Seven named layers alongside a full-body layer parse, but an eighth is refused.
        Assert.Equal("body.layers_too_many", Reason(Manifest(Layers(8))));
        Assert.Equal("body.layer_reserved_name", Reason(Manifest(@"""firstPersonArmsLayer"": ""Base Layer""")));
        Assert.Equal("body.layer_reserved_name", Reason(Manifest(@"""layers"": [ { ""name"": ""SpecialAnimations"" } ]")));
        // "Remote" with a capital letter is not a known viewer, while "remote" is accepted in the
        // resolve test.
        Assert.Equal("body.layer_viewer_unknown", Reason(Manifest(@"""layers"": [ { ""name"": ""A"", ""viewers"": [""remote"", ""Remote""] } ]")));
        Assert.Equal("body.layer_yield_unknown", Reason(Manifest(@"""layers"": [ { ""name"": ""A"", ""yieldTo"": [""crouch""] } ]")));
    }

    [Fact]
    public void Resolve_flattens_full_body_arms_and_named_layers_of_a_parsed_manifest()
    {
        Assert.True(InteractionAnimationManifest.TryParse(Manifest(
            @"""fullBodyLayer"": ""Body"", ""firstPersonArmsLayer"": ""Arms"", ""layers"": [ { ""name"": ""Head"", ""viewers"": [""remote"", ""localThirdPerson""], ""weight"": 0.5, ""yieldTo"": [""sprint"", ""handsOnWall""] }, { ""name"": "" "" }, { ""name"": ""Tail"", ""viewers"": [] } ]"),
            out var manifest, out string reason), reason);
        var specs = InteractionAnimationLayerSpecs.Resolve(manifest.body);
        // The full-body layer comes first and the arms layer second, then the named layers in
        // order; the layer whose name is only a space is left out.
        Assert.Equal(new[] { "Body", "Arms", "Head", "Tail" }, System.Array.ConvertAll(specs, s => s.Name));
        Assert.Equal((InteractionAnimationViewerMask.All, InteractionAnimationLayerSpecs.FollowRampWeight), (specs[0].Viewers, specs[0].Weight));
        Assert.Equal(InteractionAnimationLayerSpecs.FollowRampWeight, specs[1].Weight);
        Assert.Equal(InteractionAnimationViewerMask.Remote | InteractionAnimationViewerMask.LocalThirdPerson, specs[2].Viewers);
        Assert.Equal(0.5f, specs[2].Weight);
        Assert.Equal(InteractionAnimationLayerYield.Sprint | InteractionAnimationLayerYield.HandsOnWall, specs[2].Yield);
        // An empty viewers list resolves to all viewers, and a layer without yieldTo yields to
        // nothing.
        Assert.Equal((InteractionAnimationViewerMask.All, InteractionAnimationLayerYield.None), (specs[3].Viewers, specs[3].Yield));
    }
}
