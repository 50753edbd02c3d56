namespace GallaVio.Core
{
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::GallaVio.Core.GraphicsSettings))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::GallaVio.Core.KeyBindings))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::GallaVio.Core.InputBind))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::GallaVio.Core.PlayerProfile))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::GallaVio.Core.UpdateManifest))]
    [global::System.Text.Json.Serialization.JsonSourceGenerationOptions(WriteIndented = true)]
    internal partial class AppJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext
    {
    }
}
