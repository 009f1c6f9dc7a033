/*
 * Drives a capture session view model from the console, with one Program instance serving as its
 * session, setting store, shell service and control placer. Main wires these in, calls start,
 * pause, resume and finish in that order, then waits until the view model asks to close. Each
 * session call walks CurrentState through a fixed series of states via Enter, so the view model
 * sees every intermediate state. The first command-line argument is used as both URLs of the
 * uploaded image.
 */
using GyStationNet.Model;
using GyStationNet.Model.Capture;
using GyStationNet.Model.Service;
using GyStationNet.Store;
using GyStationNet.UI.Capture;
using GyStationNet.UI.Service;
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using static GyStationNet.Model.Capture.CaptureSessionState;

namespace GyStationNet.Example
{
    // A caller of its own: the session, which enters its next states at once, the settings, the
    // shell service and the placer, each printing what it is asked.
    public class Program : ICaptureSession, ISettingStore, IShellService, CaptureSessionViewModel.IControlPlacer
    {
        /// <summary>
        /// Kept static so the session and setting members can read the command line; Main sets it
        /// before building anything.
        /// </summary>
        private static string[] _args;

        public static async Task Main(string[] args)
        {
            _args = args;
            var program = new Program();
            var keyStateService = new KeyStateService();
            // The factory lets the view model create its own KeyWatcher, and every watcher it
            // makes shares this one KeyStateService.
            var viewModel = new CaptureSessionViewModel(program, program, program,
                new SoundPlayService(), keyStateService, () => new KeyWatcher(keyStateService));
            viewModel.ControlPlacer = program;
            var closing = new TaskCompletionSource<bool>();
            // SetResult throws if ClosingRequest is raised a second time; the final await in Main
            // returns only after the first raise.
            viewModel.ClosingRequest += (sender, e) => closing.SetResult(true);
            viewModel.Initialize();
            viewModel.StartCapture(new CaptureArea(100, 50, 640, 480));
            viewModel.PauseRecording();
            viewModel.ResumeRecording();
            await viewModel.FinishRecording();
            await closing.Task;
        }

        public event PropertyChangedEventHandler PropertyChanged;
        public event EventHandler MaxRecordingTimeExceeded;
        /// <summary>
        /// The session starts here, and only StartRecording moves it on.
        /// </summary>
        public CaptureSessionState CurrentState { get; private set; } = new WatingForAreaSelect();
        public CaptureArea CaptureArea { get; private set; }
        public TimeSpan ElapsedTime { get; }
        public int Progress { get; }
        public TimeSpan MaxRecordingTime { get; }
        /// <summary>
        /// True only in Recording and RecordingPaused; the in-between RecordingPausing state does
        /// not count.
        /// </summary>
        public bool CanFinishRecording => CurrentState is Recording || CurrentState is RecordingPaused;
        public IObservable<string> Error => null;

        private void Enter(params CaptureSessionState[] states)
        {
            foreach (var state in states)
            {
                // Prints each state's type name, then raises PropertyChanged once per state, so a
                // call that passes several states notifies the view model several times in
                // sequence.
                Console.WriteLine(state.GetType().Name);
                CurrentState = state;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("CurrentState"));
            }
        }

        public void StartRecording(CaptureArea area)
        {
            CaptureArea = area;
            Enter(new Recording());
        }

        public void PauseRecording() => Enter(new RecordingPausing(), new RecordingPaused());
        public void ResumeRecording() => Enter(new Recording());
        /// <summary>
        /// Runs on the thread pool, so these notifications reach the view model off the caller's
        /// thread; with no command-line argument, _args[0] throws inside the task and the task
        /// faults.
        /// </summary>
        public Task FinishRecording(bool openBrowser) => Task.Run(() => Enter(new RecordingFinalizing(),
            new Encoding(), new Uploading(), new WatingForFinish(new ImageURL(_args[0], _args[0]), openBrowser)));

        public Task Cancel()
        {
            Enter(new RecordingCancelling(), new Exit());
            return Task.CompletedTask;
        }

        public void FinishSession() => Enter(new Exit());
        /// <summary>
        /// The default holds only when the flag is absent: default true with args {url, --no-sound}
        /// gives false, and a false default stays false.
        /// </summary>
        public bool LoadPlaySound(bool defaultValue) => defaultValue && !_args.Contains("--no-sound");
        public bool LoadOpenBrowser(bool defaultValue) => defaultValue && !_args.Contains("--no-browser");
        public void OpenURLInBrowser(string url) => Console.WriteLine("browser: " + url);
        public void SendBalloonMessage(string title, string message) => Console.WriteLine("balloon: " + title + " | " + message);

        public Task SetClipboardText(string text)
        {
            Console.WriteLine("clipboard: " + text);
            return Task.CompletedTask;
        }

        public void LaunchGyazo() => Console.WriteLine("image capture launched");
        public void PlaceRecorderControl(CaptureArea area) => Console.WriteLine($"recorder control at {area.X},{area.Y}");
        public void PlaceProgressBar(CaptureArea area) => Console.WriteLine($"progress bar at {area.X},{area.Y}");
    }
}
