#pragma warning disable CS4014
#pragma warning disable CS8618 // Non-nullable field uninitialized (XAML fields assigned by InitializeComponent)
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using WelvaTo.Core;
using WelvaTo.Core.Help;
using WelvaTo.Core.Imaging;
using WelvaTo.Core.Logging;
using WelvaTo.Core.Models;
using WelvaTo.Core.EVBENOR;
using WelvaTo.App.Services;
using WelvaTo.App.Services.Motd;
using WelvaTo.App.Views.Controls;
using Serilog;
using Microsoft.Win32;

namespace WelvaTo.App.Views.Pages;

public sealed partial class ImagingPage : Page
{
    // ── Log entry builders ────────────────────────────────────────────────────
    // Build the icon + label prefix of a log entry and add it to the entry's panel.
    private enum LogSev { Error, Warning, Change, Action }

    private static void AddLogEntryPrefix(LogSev sev, string label, byte r, byte g, byte b, ref di a)
    {
        // Action entries use a dot in the label colour; the other severities use their standard
        // icon.
        FrameworkElement icon = sev == LogSev.Action ? SevDot(Rgb(r, g, b)) : SevVisual(sev).Item3;
        icon.Width             = 13;
        icon.Height            = 13;
        icon.VerticalAlignment = VerticalAlignment.Center;

        var lab = new TextBlock { Text = label, FontSize = 11.5, Margin = new Thickness(7,0,0,0),
            Foreground = new SolidColorBrush(Color.FromRgb(r, g, b)), VerticalAlignment = VerticalAlignment.Center };

        var prefix = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0,0,22,0),
            VerticalAlignment = VerticalAlignment.Center };
        prefix.Children.Add(icon);
        prefix.Children.Add(lab);
        a.sp.Children.Add(prefix);
    }

    // Load-check lines: one per EVBENOR server with its active device count and stream load.
    private async Task AppendServerLoadLinesAsync(List<string> lines)
    {
        // The server list and device counts are fetched in parallel; the null cache means no
        // shared farm cache is used.
        var serversTask = _evbenor.GetServerNamesAsync((EvbenorFarmCache?)null);
        var devicesTask = _evbenor.GetActiveDeviceCountsAsync();
        await Task.WhenAll(serversTask, devicesTask);
        var servers = serversTask.Result;
        var devices = devicesTask.Result;
        var (user, pwd) = _settings.GetStoreCredentials();
        var loads = await Task.WhenAll(servers.Select(async pv =>
        {
            // For example, "evbenor01.corp.local" becomes "EVBENOR01". This is the key used to look up the
            // device count, which is 0 when missing.
            var host = pv.Split('.')[0].ToUpperInvariant(); // EVBENOR server name = first hostname segment
            int ops = await _evbenor.GetStreamLoadAsync(pv, user, pwd);
            return (host, ops);
        }));
        foreach (var (host, ops) in loads)
        {
            int dev = devices.GetValueOrDefault(host);
            // A negative stream load means the load could not be measured.
            string opsText = ops < 0 ? L.Get("Dlg_LoadWarn_NotMeasurable") : string.Format(L.Get("Dlg_LoadWarn_Ops"), ops);
            lines.Add(string.Format(L.Get("Dlg_LoadWarn_ServerLine"), host, dev, opsText));
            Serilog.Log.Information("Load check {Server}: activeDevices={Dev} streamOps={Ops}", host, dev, ops);
        }
    }

    // Re-evaluates readiness of the given targets in parallel, then refreshes the age label.
    private async Task RefreshTargetReadinessAsync(List<string> fqdns)
    {
        await Task.WhenAll(fqdns.Select(async fqdn =>
        {
            // When resolution fails, the name itself is used as the address.
            string address = HostnameResolver.ResolveIPv4(fqdn) ?? fqdn;
            var (ready, onlineSmbClosed, note, topic) = await EvaluateMtReadinessAsync(fqdn, address, CancellationToken.None);
            // Row updates go through the Dispatcher because the evaluations run off the UI thread.
            await Dispatcher.InvokeAsync(() => ApplyReadinessToRow(fqdn, ready, onlineSmbClosed, note, topic));
        }));
        await Dispatcher.InvokeAsync(() => RefreshButtonFactory.UpdateAgeLabel(_refreshArea));
    }

    private void LogForTarget(string target, string msg) => Log($"[{target}] {msg}");

    private void LogPullingVdisk(string target, string imagingEvbenor) =>
        LogForTarget(target, string.Format(L.Get("Log_PullingVDisk"), imagingEvbenor));

    private async Task<(bool Ok, DateTime RebootDeadline, string VerifiedBootTime)> RebootAndConfirmAsync(
        ImagingJobRow job, string target, string resolvedTarget, string storePath, string diskName,
        ReachabilityChecker reachChecker, bool forced, CancellationToken ct)
    {
        var (ok, deadline, bootTime) = await RebootAndVerifyAsync(job, target, resolvedTarget, storePath, diskName, reachChecker, forced, ct);
        if (!ok) return (false, deadline, bootTime);
        LogForTarget(target, L.Get("Log_RebootComplete"));
        return (true, deadline, bootTime);
    }

    // Batch preparation: size estimates, routing, Defender check, feedback listener and volume budgets.
    // Abort is true when the batch must not start.
    private async Task<(bool Abort, bool RoutingDone, bool ListenerOk)> PrepareBatchAsync(
        List<ImagingJobRow> validJobs, CancellationToken batchToken, List<string> batchBudgetKeys,
        Func<ImagingJobRow, Task<long>> estimateJob)
    {
        // The farm cache is created once and handed to routing and to every Defender check, so
        // those calls share one lookup of farm data for the whole batch.
        var farmCache = _evbenor.CreateFarmCache();
        // All size estimates finish before routing starts; routing then works with every job's
        // estimate in place.
        await Task.WhenAll(validJobs.Select(estimateJob));
        // Cancellation is checked between steps. RoutingDone tells the caller whether routing
        // already ran, so it knows what to undo.
        if (AbortBatchIfRequested(batchToken, validJobs)) return (true, false, false);

        await AssignImagingRoutingAsync(validJobs, farmCache);
        if (AbortBatchIfRequested(batchToken, validJobs)) return (true, true, false);

        try
        {
            // Each store is checked once, compared without case. Jobs with no selected store are
            // skipped.
            var checkedStores = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // The banner line is written only once per batch, while every affected server still
            // gets its own notification.
            bool warned = false;
            foreach (var job in validJobs)
            {
                if (string.IsNullOrEmpty(job.SelectedStore) || !checkedStores.Add(job.SelectedStore)) continue;
                foreach (var server in await _evbenor.CheckDefenderExclusionsAsync(job.SelectedStore, null, null, farmCache))
                {
                    if (!warned)
                    {
                        Log("WARNING: Windows Defender real-time protection is active!");
                        warned = true;
                    }
                    NotificationCenter.Add(HelpTopic.DefenderExclusions, NotificationSeverity.Action, $"{server} / {job.SelectedStore}");
                }
            }
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "Defender pre-flight check failed");
        }
        if (AbortBatchIfRequested(batchToken, validJobs)) return (true, true, false);

        bool listenerOk = await EnsureFeedbackListenerAsync();
        // Without the feedback listener no job can start, so every job is marked failed and the
        // batch aborts.
        if (!listenerOk)
        {
            foreach (var job in validJobs)
                job.SetStatus(L.Get("Imaging_Status_SecureChannelFailed"), n.Error);
            return (true, true, false);
        }

        // One budget per volume: jobs whose stores resolve to the same volume key share it. An
        // empty key gets no budget.
        var volumes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var job in validJobs)
        {
            string volumeKey = VolumeBatchBudget.ResolveVolumeKey(job.Store);
            if (!string.IsNullOrEmpty(volumeKey) && volumes.Add(volumeKey))
            {
                string budgetKey = TryBeginVolumeBudget(job.Store);
                // Keys are gathered in the caller's list so the caller can end these budgets after
                // the batch, including when a later step throws.
                if (budgetKey != null) batchBudgetKeys.Add(budgetKey);
            }
        }
        return (false, true, true);
    }

    // Runs one job with its progress slot, cancellation source and active-target bookkeeping.
    private async Task RunTrackedJobAsync(ImagingJobRow job, HashSet<ImagingJobRow> lockedRows,
        Func<CancellationTokenSource, Task> work)
    {
        job.Running = true;
        job.IsAborting = false;
        job.JobId = Guid.NewGuid();
        _progressBoard.Assign(job.JobId, job.ImagingTargetEvbenor, job.SlotOnTarget, job.Store?.StoreName ?? "");
        var jcts = new CancellationTokenSource();
        job.Cts = jcts;
        AddActiveTarget(job.TargetFqdn);
        try
        {
            // The work runs on the thread pool, so anything that touches the UI inside it must go
            // through the Dispatcher.
            await Task.Run(() => work(jcts));
        }
        finally
        {
            // Load was reserved only for jobs not on a shared UNC store, so only those release it.
            if (!job.StoreIsSharedUnc)
                _loadTracker.Release(job.ImagingTargetEvbenor, job.EstimatedUsedBytes);
            // This cleanup runs even when the job throws or is cancelled. The order releases load,
            // the progress slot and the active target before the job is unlocked and the run state
            // is refreshed.
            _progressBoard.Remove(job.JobId);
            RemoveActiveTarget(job.TargetFqdn);
            jcts.Dispose();
            job.Cts = null;
            job.IsAborting = false;
            job.Running = false;
            job.SetBatchLock(false);
            lockedRows.Remove(job);
            RefreshRunState();
        }
    }
}
