/*
 * Tests the capture session view model by having the test class play its session, settings store,
 * shell service and control placer, recording every call in one queue that the assertions compare
 * in order. Tests move the session between states through Enter, which raises CurrentState changes
 * synchronously, and they check the view model's visible properties and the calls it made in
 * response. Work that may finish on other threads is awaited with WaitUntil. Real key presses come
 * from xdotool through WithKeyHeld. Played sound is detected by the size of the file named in
 * PLAYED_WAV.
 */
using GyStationNet.Model;
using GyStationNet.Model.Capture;
using GyStationNet.Model.Service;
using GyStationNet.Store;
using GyStationNet.UI.Capture;
using GyStationNet.UI.Service;
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xunit;
using static GyStationNet.Model.Capture.CaptureSessionState;

namespace GyStationNet.Tests
{
    // The recording window's part: this class is the session, settings store, shell service and
    // placer, and logs the calls to them. Run under stubs/with-stubs.
    public class CaptureSessionViewModelTests : ICaptureSession, ISettingStore, IShellService,
        CaptureSessionViewModel.IControlPlacer, IDisposable
    {
        /// <summary>
        /// Concurrent because calls can arrive from thread-pool work such as time-limit finishes,
        /// key polling and uploads, while the test thread reads the queue.
        /// </summary>
        private readonly ConcurrentQueue<object> _calls = new ConcurrentQueue<object>();
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own temporary file, and
        /// Dispose deletes it.
        /// </summary>
        private readonly string _playedWav = Path.GetTempFileName();
        private readonly KeyStateService _keyStateService = new KeyStateService();
        private readonly CaptureSessionViewModel _viewModel;
        /// <summary>
        /// Set by the factory below. The Esc test subscribes to it before Initialize, so it relies
        /// on the factory having run by then.
        /// </summary>
        private KeyWatcher _keyWatcher;
        /// <summary>
        /// Both settings are returned regardless of the default the view model passes in.
        /// </summary>
        private bool _playSound;
        private bool _openBrowser;

        public CaptureSessionViewModelTests()
        {
            // Must be set before any sound plays, so it comes before the view model is built.
            Environment.SetEnvironmentVariable("PLAYED_WAV", _playedWav);
            _viewModel = new CaptureSessionViewModel(this, this, this, new SoundPlayService(),
                _keyStateService, () => _keyWatcher = new KeyWatcher(_keyStateService));
            _viewModel.ControlPlacer = this;
        }

        public void Dispose() => File.Delete(_playedWav);

        public event PropertyChangedEventHandler PropertyChanged;
        public event EventHandler MaxRecordingTimeExceeded;
        public CaptureSessionState CurrentState { get; private set; } = new WatingForAreaSelect();
        /// <summary>
        /// Deliberately differs from the area each test passes to StartCapture, so placement
        /// assertions can tell which area the view model used.
        /// </summary>
        public CaptureArea CaptureArea { get; } = new CaptureArea(10, 20, 300, 200);
        public TimeSpan ElapsedTime { get; private set; }
        public int Progress { get; private set; }
        public TimeSpan MaxRecordingTime { get; private set; }
        /// <summary>
        /// Settable so a test can make the session refuse to finish; starts true.
        /// </summary>
        public bool CanFinishRecording { get; private set; } = true;
        public IObservable<string> Error => null;
        void ICaptureSession.StartRecording(CaptureArea area) => _calls.Enqueue(area);
        void ICaptureSession.PauseRecording() => _calls.Enqueue("PauseRecording");
        void ICaptureSession.ResumeRecording() => _calls.Enqueue("ResumeRecording");
        /// <summary>
        /// Returns an already-completed task, so awaiting these session calls adds no delay.
        /// </summary>
        Task ICaptureSession.FinishRecording(bool openBrowser) => Log("FinishRecording " + openBrowser);
        Task ICaptureSession.Cancel() => Log("Cancel");
        void ICaptureSession.FinishSession() => _calls.Enqueue("FinishSession");
        bool ISettingStore.LoadPlaySound(bool defaultValue) => _playSound;
        bool ISettingStore.LoadOpenBrowser(bool defaultValue) => _openBrowser;
        void IShellService.OpenURLInBrowser(string url) => _calls.Enqueue("OpenURLInBrowser " + url);
        void IShellService.SendBalloonMessage(string title, string message) => _calls.Enqueue(title + " | " + message);
        Task IShellService.SetClipboardText(string text) => Log("SetClipboardText " + text);
        void IShellService.LaunchGyazo() => _calls.Enqueue("LaunchGyazo");
        void CaptureSessionViewModel.IControlPlacer.PlaceRecorderControl(CaptureArea area) => _calls.Enqueue(Tuple.Create("RecorderControl", area));
        void CaptureSessionViewModel.IControlPlacer.PlaceProgressBar(CaptureArea area) => _calls.Enqueue(Tuple.Create("ProgressBar", area));

        private Task Log(string call)
        {
            _calls.Enqueue(call);
            return Task.CompletedTask;
        }

        private void Raise(string propertyName) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

        /// <summary>
        /// The view model's handler runs inside Raise, so assertions written straight after Enter
        /// see its synchronous reaction.
        /// </summary>
        private void Enter(CaptureSessionState state)
        {
            CurrentState = state;
            Raise("CurrentState");
        }

        // Mono leaves the sound device to its finalizer, and only closing it writes the file.
        private bool SoundPlayed()
        {
            // Collects and then waits for finalizers, so the device is closed and the file written
            // before its size is read.
            GC.Collect();
            GC.WaitForPendingFinalizers();
            // Counts as played only if the file holds more than 44 bytes, the size of a plain WAV
            // header.
            return new FileInfo(_playedWav).Length > 44;
        }

        private static async Task<bool> WaitUntil(Func<bool> condition, double seconds = 10)
        {
            var stopwatch = Stopwatch.StartNew();
            // Polls every 20 ms until the time runs out; with seconds = 1 that is about 50 checks.
            // The final check is returned, so a condition met right at the deadline still counts.
            while (!condition() && stopwatch.Elapsed.TotalSeconds < seconds)
            {
                await Task.Delay(20);
            }
            return condition();
        }

        private async Task WithKeyHeld(string key, int keyCode, Func<Task> action)
        {
            Process.Start("xdotool", "keydown " + key).WaitForExit();
            try
            {
                // Waits until the key state reports the key as down, so the action never runs
                // before the press is visible.
                Assert.True(await WaitUntil(() => _keyStateService.IsKeyPressed(keyCode)));
                await action();
            }
            finally
            {
                // Releases in finally and waits until the key reads as up, so a failed action
                // cannot leave the key held for later tests.
                Process.Start("xdotool", "keyup " + key).WaitForExit();
                Assert.True(await WaitUntil(() => !_keyStateService.IsKeyPressed(keyCode)));
            }
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public async Task StartPauseAndResumeReachTheSessionAndTheControlFollowsTheState(bool playSound)
        {
            _playSound = playSound;
            var area = new CaptureArea(1, 2, 3, 4);
            // The progress bar is forced visible here so the test can see that entering Recording
            // hides it.
            _viewModel.StartCapture(area);
            _viewModel.IsProgressBarVisible = true;
            Enter(new Recording());
            // The StartRecording argument comes first, then both placements, which use the
            // session's CaptureArea rather than the area passed in.
            Assert.Equal(new object[] { area, Tuple.Create("RecorderControl", CaptureArea), Tuple.Create("ProgressBar", CaptureArea) }, _calls);
            Assert.True(_viewModel.IsRecorderControlVisible);
            Assert.False(_viewModel.IsProgressBarVisible);
            // With sound off, the wait is cut to one second, and the test expects no sound in that
            // time.
            Assert.Equal(playSound, await WaitUntil(SoundPlayed, playSound ? 10 : 1));

            _viewModel.PauseRecording();
            Enter(new RecordingPausing());
            Assert.Equal(RecordingState.Pausing, _viewModel.RecorderControlRecordingState);
            Enter(new RecordingPaused());
            Assert.Equal(RecordingState.Paused, _viewModel.RecorderControlRecordingState);
            _viewModel.ResumeRecording();
            Enter(new Recording());
            Assert.Equal(RecordingState.Recording, _viewModel.RecorderControlRecordingState);
            // Skips the three entries checked above; only the pause and resume calls may follow
            // them.
            Assert.Equal(new[] { "PauseRecording", "ResumeRecording" }, _calls.Skip(3).OfType<string>());
        }

        [Theory]
        [InlineData(true, false, true)]
        [InlineData(false, false, false)]
        [InlineData(true, true, false)]
        [InlineData(false, true, true)]
        public async Task FinishPassesTheBrowserSettingInvertedWhileCtrlIsHeld(bool setting, bool ctrl, bool openBrowser)
        {
            _openBrowser = setting;
            // The truth table is setting XOR ctrl: a true setting with ctrl held gives False, and
            // a false setting with ctrl held gives True.
            await (ctrl ? WithKeyHeld("ctrl", CaptureSessionViewModel.KeyCodeCtrl, _viewModel.FinishRecording) : _viewModel.FinishRecording());
            Assert.Equal(new[] { "FinishRecording " + openBrowser }, _calls);
        }

        [Fact]
        public async Task FinishDoesNothingWhenTheSessionCannotFinishTheTimeLimitFinishesAndFinalizingShowsTheProgressBar()
        {
            CanFinishRecording = false;
            await _viewModel.FinishRecording();
            // Invokes the field-like event directly; this throws NullReferenceException if the
            // view model has not subscribed to it.
            MaxRecordingTimeExceeded(this, EventArgs.Empty);
            // While CanFinishRecording is false, neither the direct call nor the time limit may
            // reach the session.
            Assert.Empty(_calls);
            CanFinishRecording = true;
            _openBrowser = true;
            MaxRecordingTimeExceeded(this, EventArgs.Empty);
            // Waited for because the time-limit finish may complete off this thread; the True
            // confirms the browser setting was passed through.
            Assert.True(await WaitUntil(() => _calls.Contains("FinishRecording True")));

            Enter(new RecordingFinalizing());
            Assert.False(_viewModel.IsTopmost);
            Assert.False(_viewModel.IsRecorderControlVisible);
            Assert.True(_viewModel.IsProgressBarVisible);
        }

        [Theory]
        [InlineData(true, "en-US", "OpenURLInBrowser browser-url")]
        [InlineData(false, "en-US", "URL copied | The URL has been copied to the clipboard.")]
        [InlineData(false, "ja-JP", "URLをコピーしました | URLをクリップボードにコピーしました。")]
        public async Task AnUploadOpensTheBrowserOrSendsTheBalloonThenCopiesTheURLAndFinishes(bool openBrowser, string culture, string shown)
        {
            _playSound = true;
            var uiCulture = CultureInfo.CurrentUICulture;
            CultureInfo.CurrentUICulture = new CultureInfo(culture);
            try
            {
                // The culture is restored right after Enter, yet the expected text follows it, so
                // the text is chosen while that culture is in effect.
                Enter(new WatingForFinish(new ImageURL("browser-url", "clipboard-url"), openBrowser));
            }
            finally
            {
                CultureInfo.CurrentUICulture = uiCulture;
            }

            Assert.True(await WaitUntil(() => _calls.Contains("FinishSession")));
            // Order matters: the browser or balloon comes first, then the clipboard copy, then
            // FinishSession.
            Assert.Equal(new[] { shown, "SetClipboardText clipboard-url", "FinishSession" }, _calls);
            Assert.True(await WaitUntil(SoundPlayed));
        }

        [Fact]
        public async Task CancelImageModeAndForceFinishReachTheSessionAndExitRequestsClosing()
        {
            await _viewModel.CancelCapture();
            await _viewModel.CancelRecording();
            await _viewModel.ChangeToCaptureImageMode();
            _viewModel.ForceFinishCapture();
            // The five entries come from the four calls, in the order they were made.
            Assert.Equal(new[] { "Cancel", "Cancel", "LaunchGyazo", "Cancel", "FinishSession" }, _calls);

            Enter(new RecordingCancelling());
            Assert.Equal(RecordingState.Cancelling, _viewModel.RecorderControlRecordingState);
            // Subscribes through handler.Invoke and expects ClosingRequest to fire while Exit is
            // being entered.
            Assert.Raises<EventArgs>(handler => _viewModel.ClosingRequest += handler.Invoke,
                handler => _viewModel.ClosingRequest -= handler.Invoke, () => Enter(new Exit()));
        }

        [Fact]
        public async Task EscCancelsOnlyWhileWaitingForTheArea()
        {
            var presses = 0;
            // Counts every press the watcher sees, whatever the state, so the test can tell a
            // press that was ignored from one that was never detected.
            _keyWatcher.OnKeyPressed += (sender, e) => presses++;
            _viewModel.Initialize();
            Enter(new Recording());
            // Held and then released for a few polls each: one press, seen going up.
            await WithKeyHeld("Escape", CaptureSessionViewModel.KeyCodeEsc, async () =>
            {
                Assert.True(await WaitUntil(() => presses == 1));
                // 300 ms spans six 50 ms polls, so the watcher sees the key held and then released
                // before the next hold.
                await Task.Delay(300);
            });
            await Task.Delay(300);
            // Only after returning to this state should a press reach the session as Cancel.
            Enter(new WatingForAreaSelect());
            await WithKeyHeld("Escape", CaptureSessionViewModel.KeyCodeEsc,
                async () => Assert.True(await WaitUntil(() => _calls.Contains("Cancel"))));

            // Both holds were detected, but only the second, made while waiting for the area,
            // cancelled.
            Assert.Equal(2, presses);
            Assert.Single(_calls, "Cancel");
        }

        [Fact]
        public void ElapsedTimeProgressAndMaxRecordingTimeFollowTheSessionAndNothingElseDoes()
        {
            // Values are set before the events are raised, so the view model must read them from
            // the session when it forwards each change.
            ElapsedTime = TimeSpan.FromSeconds(5);
            Progress = 40;
            MaxRecordingTime = TimeSpan.FromSeconds(60);
            var changed = false;
            _viewModel.PropertyChanged += (sender, e) => changed = true;
            // An unrelated session property must not produce any view model notification.
            Raise("CaptureArea");
            Assert.False(changed);
            Assert.PropertyChanged(_viewModel, "ElapsedTime", () => Raise("ElapsedTime"));
            Assert.PropertyChanged(_viewModel, "Progress", () => Raise("Progress"));
            Assert.PropertyChanged(_viewModel, "MaxRecordingTime", () => Raise("MaxRecordingTime"));
            Assert.Equal(new object[] { ElapsedTime, Progress, MaxRecordingTime },
                new object[] { _viewModel.ElapsedTime, _viewModel.Progress, _viewModel.MaxRecordingTime });
        }

        [Fact]
        public void EachSoundNameIsAnEmbeddedResource()
        {
            // GetManifestResourceStream returns null for a name the assembly does not embed, so
            // each constant must match an embedded resource exactly.
            Assert.All(new[]
            {
                CaptureSessionViewModel.SoundResourceNameStart, CaptureSessionViewModel.SoundResourceNamePause,
                CaptureSessionViewModel.SoundResourceNameStop, CaptureSessionViewModel.SoundResourceNameUploaded,
            }, name => Assert.NotNull(typeof(CaptureSessionViewModel).Assembly.GetManifestResourceStream(name)));
        }
    }
}
