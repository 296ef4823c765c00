/*
 * Runs one pairing attempt for each launch string. ReceiveLaunchAsync cancels any earlier attempt,
 * reports stages through a local callback that picks server or device wording, then shows success
 * or an error. The operation field is non-null only while an attempt runs. WindowClosing uses it
 * to turn a close into a cancellation, and the finally block then closes the window three seconds
 * later.
 */
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Media;

namespace Bridator.Desktop;

public partial class MainWindow : Window
{
    private CancellationTokenSource? operation;
    /// <summary>
    /// Set by a close request during an attempt; switches the cancellation message and schedules
    /// the delayed close.
    /// </summary>
    private bool closeAfterPair;

    public MainWindow(bool browserLaunchReady)
    {
        InitializeComponent();
        if (!browserLaunchReady)
            UpdateStatus("Windows не смогла настроить запуск из браузера.", true);
    }

    public async Task ReceiveLaunchAsync(string launch)
    {
        // A new launch cancels the previous attempt; that attempt's catch and finally then see a
        // different operation and keep the new source, status and progress.
        operation?.Cancel();
        var current = operation = new CancellationTokenSource();
        Progress.IsIndeterminate = true;
        var stage = PairingStage.Starting;
        // Device wording applies only when the launch parses and the request is marked as a
        // device; a failed parse leaves it false.
        var device = StartupRequest.TryParse(launch, out var request) && request!.Device;
        // Stage callback for the pairing; only the waiting and saved stages have device-specific
        // text.
        void Stage(PairingStage next)
        {
            stage = next;
            if (device && next is PairingStage.WaitingForServer or PairingStage.DeviceSaved)
                ShowDeviceStage(next);
            else
                ShowStage(next);
        }
        try
        {
            // The return-route launch skips pairing and only reopens the app.
            if (launch == RouteReturnStore.Route)
            {
                await new RouteReturn("com.example.bridator.media").OpenAsync(operation.Token);
                // While the attempt is still registered, this Close is refused by WindowClosing,
                // which sets closeAfterPair so the finally block closes the window three seconds
                // later.
                Close();
            }
            else
            {
                var result = await new RustPlusPairing(request!).ReceiveAsync(operation.Token, Stage, false, true, true);
                ShowSuccess();
                try
                {
                    if (!result.Launched) await new RouteReturn(result.Package).OpenAsync(CancellationToken.None);
                    await Task.Delay(TimeSpan.FromSeconds(3));
                    Close();
                }
                catch { UpdateStatus("Сервер подключён. Вернитесь в Bridator вручную.", true); }
            }
        }
        catch (OperationCanceledException) { if (operation == current) UpdateStatus(closeAfterPair ? "Подключение отменено. Окно закроется." : "Подключение отменено.", true); }
        catch { UpdateStatus("Начните подключение заново в Bridator.", true); }
        finally
        {
            // Cleared only if no newer launch has replaced it.
            if (operation == current) { Progress.IsIndeterminate = false; operation = null; }
            if (closeAfterPair)
            {
                await Task.Delay(TimeSpan.FromSeconds(3));
                Close();
            }
        }
    }

    private void ShowStage(PairingStage stage)
    {
        // Any stage not listed, such as DeviceSaved, falls to the saving text.
        var (step, title, text) = stage switch
        {
            PairingStage.Starting => ("Шаг 1 из 3", "Проверяем запрос", "Готовим подключение к вашему аккаунту Bridator."),
            PairingStage.WaitingForSteam => ("Шаг 2 из 3", "Войдите через Steam", "Завершите вход Facepunch в открывшемся окне браузера."),
            PairingStage.SteamApproved => ("Шаг 2 из 3", "Готовим Rust+", "Запускаем приёмник игровых данных после входа."),
            PairingStage.WaitingForServer => ("Шаг 3 из 3", "Привяжите сервер в Rust", "Откройте Esc → Сессия → Pairing и нажмите «Привязать сервер»."),
            _ => ("Шаг 3 из 3", "Сохраняем сервер", "Сервер появится в списке Bridator после сохранения.")
        };
        Stage.Text = step;
        StageTitle.Text = title;
        UpdateStatus(text);
    }

    private void ShowSuccess()
    {
        Stage.Text = "Подключение завершено";
        StageTitle.Text = "Сервер подключён";
        UpdateStatus("Вернитесь в Bridator. Сервер уже доступен в списке.");
    }

    private void ShowDeviceStage(PairingStage stage)
    {
        Stage.Text = "Шаг 3 из 3";
        StageTitle.Text = stage is PairingStage.WaitingForServer ? "Привяжите устройство" : "Передаём устройство";
        UpdateStatus(stage is PairingStage.WaitingForServer
            ? "В Rust удерживайте E на устройстве и выберите Pair."
            : "Bridator проверит устройство на выбранном сервере.");
    }

    /// <summary>
    /// Errors also overwrite both headings; the live-region event lets screen readers announce the
    /// new status.
    /// </summary>
    private void UpdateStatus(string text, bool error = false)
    {
        if (error)
        {
            Stage.Text = "Подключение остановлено";
            StageTitle.Text = "Не удалось подключиться";
        }
        Status.Text = text;
        Status.Foreground = error ? new SolidColorBrush(Color.FromRgb(255, 154, 138)) : new SolidColorBrush(Color.FromRgb(197, 197, 197));
        UIElementAutomationPeer.FromElement(Status)?.RaiseAutomationEvent(AutomationEvents.LiveRegionChanged);
    }

    private void WindowClosing(object sender, System.ComponentModel.CancelEventArgs args)
    {
        if (operation is null) return;
        args.Cancel = true;
        closeAfterPair = true;
        operation.Cancel();
    }
}
