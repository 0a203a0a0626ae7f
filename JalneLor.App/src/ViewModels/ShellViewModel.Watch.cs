using JalneLor.Core.I18n;
using JalneLor.Licensing.Client;

namespace JalneLor.App.ViewModels;

public partial class ShellViewModel
{
    /// <summary>
    /// Watches a cloud purchase: polls the cloud summary until its storage options change (the payment was
    /// confirmed) or 15 minutes pass. Signing out cancels it.
    /// </summary>
    private void WatchCloud()
    {
        _cloudWatch?.Cancel();
        var watch = _cloudWatch = new CancellationTokenSource(TimeSpan.FromMinutes(15));
        var before = _cloud?.Plans.Select(p => p.Code).Order().ToList() ?? [];
        _ = WatchCloudAsync(before, watch.Token);
    }

    private async Task WatchCloudAsync(List<string> before, CancellationToken ct)
    {
        try
        {
            while (true)
            {
                await Task.Delay(TimeSpan.FromSeconds(20), ct);
                if (License.Cloud is null || !IsSignedIn) return;
                JalneLor.Licensing.Core.CloudSummary summary;
                try { summary = await License.Cloud.GetSummaryAsync(ct); }
                catch (CloudException) { continue; }   // retried at the next poll
                if (summary.Plans.Select(p => p.Code).Order().SequenceEqual(before)) continue;
                ApplyCloud(summary);
                await LoadCloudOffersAsync(summary);
                CloudSay(Loc.T("Votre option de stockage est active."), false);
                return;
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { App.Log(ex); }
    }
}
