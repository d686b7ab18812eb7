/*
 * A folder picker that completes at once with null, so callers take the cancel path.
 */
namespace SipClient.CustomerDisplay;

/// <summary>默认目录选择器：总是返回 null（等同于用户取消）。</summary>
internal sealed class NullFolderPicker : IFolderPicker
{
    public Task<string?> PickFolderAsync(CancellationToken ct = default) => Task.FromResult<string?>(null);
}
