namespace Lanverel.AssistantHarness
{
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Lanverel.AssistantHarness.AssistantRunReport))]
    public partial class AssistantHarnessJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext
    {
    }
}
