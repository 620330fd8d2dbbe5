using System.Text.Json.Serialization;
using Confio;

namespace Ixvidor.Updater;

/// <summary>
/// 升级相关的持久化偏好。
/// </summary>
/// <param name="Channel">用户选择的发布通道。<see langword="null"/> 表示跟随构建默认。</param>
/// <param name="NotifyUpdates">自动检查到新版本时，是否在界面给出提示。</param>
public record UpdatePreferences(string? Channel = null, bool NotifyUpdates = false) {
    /// <summary>
    /// 创建默认值。
    /// </summary>
    public UpdatePreferences() : this(Channel: null, NotifyUpdates: false) { }

    public string? Channel { get; set; } = Channel;

    public bool NotifyUpdates { get; set; } = NotifyUpdates;
}

[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
[JsonSerializable(typeof(UpdatePreferences))]
internal partial class UpdatePreferencesContext : JsonSerializerContext, ISettingsContext;
