/*
 * Describes one available update as read-only data: version, optional notes, size, publish time
 * and a downgrade flag, all checked once at construction. The protected constructor builds a
 * release with no backend. The internal constructor also stores the backend, an opaque target and
 * the backend's channel. CheckResult is the only member that can be set after construction.
 */
using System;
using Ixvidor.Updater.Internal;

namespace Ixvidor.Updater;

/// <summary>
/// 一次可用的更新。
/// </summary>
public class UpdateRelease {
    /// <param name="version">版本号。</param>
    /// <param name="releaseNotes">更新说明，可选。</param>
    /// <param name="packageSize">包体大小（字节），可选。</param>
    /// <param name="isDowngrade">是否相对当前安装版本回退。</param>
    /// <param name="publishedAt">发布时间，可选。</param>
    protected UpdateRelease(
            string version,
            string? releaseNotes = null,
            long? packageSize = null,
            bool isDowngrade = false,
            DateTimeOffset? publishedAt = null) {
        // A null, empty or whitespace version throws before any property is set.
        ArgumentException.ThrowIfNullOrWhiteSpace(version);
        // A null size passes because the lifted comparison with null is false. For example, -1
        // throws, while null and 0 are accepted.
        if (packageSize < 0) {
            throw new ArgumentOutOfRangeException(nameof(packageSize));
        }

        Version = version;
        ReleaseNotes = releaseNotes;
        PackageSize = packageSize;
        IsDowngrade = isDowngrade;
        PublishedAt = publishedAt;
    }

    internal UpdateRelease(
            IUpdateBackend backend,
            string version,
            object? target,
            string? releaseNotes = null,
            long? packageSize = null,
            bool isDowngrade = false,
            DateTimeOffset? publishedAt = null)
            : this(version, releaseNotes, packageSize, isDowngrade, publishedAt) {
        Backend = backend;
        Target = target;
        // The channel is read now, so SourceChannel keeps the channel this release came from even
        // if the backend's channel changes later.
        SourceChannel = backend.Channel;
    }

    /// <summary>
    /// 版本号。
    /// </summary>
    public string Version { get; }

    /// <summary>
    /// 更新说明，可选。
    /// </summary>
    public string? ReleaseNotes { get; }

    /// <summary>
    /// 发布时间，可选。
    /// </summary>
    public DateTimeOffset? PublishedAt { get; }

    /// <summary>
    /// 包体大小（字节），可选。
    /// </summary>
    public long? PackageSize { get; }

    /// <summary>
    /// 是否相对当前安装版本回退。
    /// </summary>
    public bool IsDowngrade { get; }

    internal UpdateCheckResult? CheckResult { get; set; }

    /// <summary>
    /// 由哪个后端执行拉取。
    /// </summary>
    internal IUpdateBackend? Backend { get; }

    /// <summary>
    /// 不透明的目标标识，语义随 <see cref="Backend"/> 的实现而定。
    /// </summary>
    internal object? Target { get; }

    /// <summary>
    /// 产出该实例时后端的通道。
    /// </summary>
    internal string? SourceChannel { get; }
}
