using System.Windows;
using Elwig.Helpers;
using Elwig.Services;

namespace Elwig.Windows;

/// <summary>
/// Base of every window that shows data of the database. When the window is loaded, OnInit and
/// then OnRenewContext run, each with a fresh AppDbContext. App.HintContextChange marks the data
/// of all such windows as stale (HintContextChange) and queues TryContextReload, which renews the
/// context once. The lock keeps two renewals from running at the same time.
/// </summary>
public abstract class ContextWindow : Window
{
    private bool _renewPending = false;
    private bool _lockContext = false;

    /// <summary>
    /// False until the first OnRenewContext has finished, so that handlers raised while the window
    /// is built do not query the database.
    /// </summary>
    protected bool HasContextLoaded { get; private set; } = false;

    public ContextWindow() : base()
    {
        Loaded += OnLoaded;
    }

    public void HintContextChange()
    {
        _renewPending = true;
    }

    /// <summary>
    /// Renews the context if it was hinted stale. A renewal that is running already (or the first
    /// load) takes care of it.
    /// </summary>
    public async Task TryContextReload()
    {
        if (!_renewPending || _lockContext || !HasContextLoaded)
            return;
        await RenewContext();
    }

    /// <summary>
    /// Waits for a running renewal and then renews the context if it is still stale, so that the
    /// lists show what was just saved.
    /// </summary>
    protected async Task EnsureContextRenewed()
    {
        while (_lockContext)
            await Task.Delay(10);
        if (_renewPending)
            await RenewContext();
    }

    /// <summary>
    /// Renews the context whether or not it was hinted stale (after a write that failed).
    /// </summary>
    protected async Task ForceContextReload()
    {
        _renewPending = true;
        await EnsureContextRenewed();
    }

    /// <summary>
    /// A failure is shown; the window stays open and the next hint tries again.
    /// </summary>
    private async Task RenewContext()
    {
        _lockContext = true;
        try
        {
            // A hint that arrives during the renewal sets the flag again and leads to another one.
            _renewPending = false;
            using var ctx = new AppDbContext();
            await OnRenewContext(ctx);
        }
        catch (Exception ex)
        {
            InteractionService.ShowException("Daten laden", ex);
        }
        finally
        {
            _lockContext = false;
        }
    }

    private async void OnLoaded(object sender, RoutedEventArgs evt)
    {
        _lockContext = true;
        try
        {
            using var ctx = new AppDbContext();
            await OnInit(ctx);
        }
        catch (Exception ex)
        {
            InteractionService.ShowException("Fenster initialisieren", ex);
        }
        finally
        {
            _lockContext = false;
        }
        await RenewContext();
        HasContextLoaded = true;
        if (_renewPending)
            await RenewContext();
    }

    /// <summary>
    /// Runs once, when the window has been loaded, before the first OnRenewContext.
    /// </summary>
    protected virtual Task OnInit(AppDbContext ctx)
    {
        return Task.CompletedTask;
    }

    /// <summary>
    /// Runs when the window has been loaded and on every renewal: reloads lists and inputs from the
    /// given context.
    /// </summary>
    protected virtual Task OnRenewContext(AppDbContext ctx)
    {
        return Task.CompletedTask;
    }
}
