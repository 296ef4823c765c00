/*
 * Checks for a newer release, offers it, and installs it. Check runs a lookup limited to 15
 * seconds; a found release goes to Offer, which fills the release box. Accept then installs with a
 * 15-minute limit, reporting percentages through Download until the installer reports a stage, and
 * calls restart when it finishes. Both operations link their timeouts to the shared lifetime
 * source, so closing the window or calling Stop aborts them and suppresses their error messages.
 * While Installing is set, closing is refused.
 */
using System;
using System.ComponentModel;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;

namespace Bridator.Desktop;

public partial class UpdateWindow : Window
{
    private readonly DesktopProfile profile;
    private readonly Action restart;
    /// <summary>
    /// Cancelled by Stop and by closing; checked after each failure so a closed window shows no
    /// message.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    private WindowsRelease? available;
    /// <summary>
    /// Set only once the installer reports its first stage; until then the download can still be
    /// cancelled.
    /// </summary>
    internal bool Installing { get; private set; }

    internal UpdateWindow(DesktopProfile profile, Action restart)
    {
        InitializeComponent();
        this.profile = profile;
        this.restart = restart;
        VersionText.Text = "Версия " + DesktopUpdates.Current;
    }

    internal async void Check(bool automatic)
    {
        // A manual check shows the window at once; an automatic one stays hidden unless a release
        // is found.
        if (!automatic) Show();
        if (!DesktopUpdates.Enabled)
        {
            FinishCheck("Канал обновлений для этой сборки не настроен.");
            return;
        }
        try
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
            timeout.CancelAfter(TimeSpan.FromSeconds(15));
            var release = await DesktopUpdates.CheckAsync(timeout.Token);
            // The window may have closed during the await, so return before touching the UI.
            if (lifetime.IsCancellationRequested) return;
            if (release is null)
            {
                FinishCheck("Установлена последняя версия.");
                return;
            }
            Offer(release);
            if (!IsVisible) Show();
            Activate();
        }
        catch (Exception)
        {
            if (!lifetime.IsCancellationRequested) FinishCheck("Не удалось проверить обновления. Попробуйте позже.");
        }
    }

    internal void FinishCheck(string message)
    {
        // A hidden window from an automatic check closes silently instead of appearing only to
        // report nothing.
        if (IsVisible) Finish(message);
        else Close();
    }

    internal void Offer(WindowsRelease release)
    {
        available = release;
        // Finish resets the buttons and hides progress first; the lines below then show Install
        // again and rename Later.
        Finish("Bridator скачает обновление и перезапустится. Вход в аккаунт сохранится.");
        ReleaseVersion.Text = "Доступна версия " + release.Version;
        // Bytes to megabytes with at most one decimal: 1572864 bytes gives 1.5 МБ.
        ReleaseSize.Text = $"{release.Size / 1024.0 / 1024.0:0.#} МБ";
        ReleaseBox.Visibility = Visibility.Visible;
        Later.Content = "Позже";
        Install.Visibility = Visibility.Visible;
    }

    private void Finish(string message)
    {
        Status.Text = message;
        Progress.Visibility = Visibility.Collapsed;
        Status.HorizontalAlignment = HorizontalAlignment.Left;
        Later.Content = "Закрыть";
        Install.Visibility = Visibility.Collapsed;
    }

    internal void Download(int percent)
    {
        Status.HorizontalAlignment = HorizontalAlignment.Stretch;
        Status.Text = $"Загружаем обновление · {percent} %";
        Progress.Visibility = Visibility.Visible;
        Progress.IsIndeterminate = false;
        Progress.Value = percent;
    }

    private async void Accept(object sender, RoutedEventArgs e)
    {
        // Ignores repeated clicks while an install is already running.
        if (available is null || Installing) return;
        ReleaseBox.Visibility = Visibility.Collapsed;
        Install.Visibility = Visibility.Collapsed;
        // Clicking Later now closes the window; because Installing is still false, OnClosing
        // cancels lifetime and aborts the download.
        Later.Content = "Отменить";
        Download(0);
        try
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
            timeout.CancelAfter(TimeSpan.FromMinutes(15));
            await DesktopUpdates.InstallAsync(available, Download, stage =>
            {
                // From the first stage on, cancelling is disabled and closing is refused.
                Installing = true;
                Later.IsEnabled = false;
                Status.Text = stage;
                Progress.IsIndeterminate = true;
            }, profile.Origin, timeout.Token);
            // Cleared before restart so the window can close again.
            Installing = false;
            restart();
        }
        catch (Exception)
        {
            // Re-enables Later so the user can close the window after the failure message.
            Installing = false;
            Later.IsEnabled = true;
            if (!lifetime.IsCancellationRequested)
                Finish("Обновление не завершено. Текущая версия продолжает работать.");
        }
    }

    internal void Stop() => lifetime.Cancel();

    private void Dismiss(object sender, RoutedEventArgs e) => Close();

    protected override void OnClosing(CancelEventArgs e)
    {
        if (Installing) e.Cancel = true;
        else lifetime.Cancel();
        base.OnClosing(e);
    }
}
