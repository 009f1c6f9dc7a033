/*
 * View model for a recording capture session. It copies the ICaptureSession's state into bindable
 * properties that raise INotifyPropertyChanged, and it forwards the user's commands (start, pause,
 * resume, finish, cancel) to the session. Changes from the session are sorted by property name,
 * and a CurrentState change decides which controls show, which sound plays and what happens after
 * upload. ControlPlacer must be set before the session reaches Recording, because that branch
 * calls it with no null check. Initialize starts the Esc watcher, and the Exit state raises
 * ClosingRequest so the view can close.
 */
using GyStationNet.Model;
using GyStationNet.Model.Capture;
using GyStationNet.Model.Service;
using GyStationNet.Store;
using GyStationNet.UI.Service;
using System;
using System.ComponentModel;
using System.Threading.Tasks;

namespace GyStationNet.UI.Capture
{
    public class CaptureSessionViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Implemented by the view; both methods are called, in this order, each time the session
        /// enters Recording, with the session's current CaptureArea.
        /// </summary>
        public interface IControlPlacer
        {
            void PlaceRecorderControl(CaptureArea area);
            void PlaceProgressBar(CaptureArea area);
        }

        public IControlPlacer ControlPlacer { get; set; }

        /// <summary>
        /// Raised only when the session's state becomes Exit.
        /// </summary>
        public event EventHandler ClosingRequest;
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Every setter below compares before assigning, so setting an equal value raises no event;
        /// with no subscribers this returns early.
        /// </summary>
        protected virtual void OnPropertyChanged(string name)
        {
            if (PropertyChanged == null)
            {
                return;
            }
            PropertyChanged(this, new PropertyChangedEventArgs(name));
        }

        /// <summary>
        /// Manifest resource names handed to SoundPlayService, one per state change that plays a
        /// sound.
        /// </summary>
        public const string SoundResourceNameStart = "GyStationNet.Resources.start.wav";
        public const string SoundResourceNamePause = "GyStationNet.Resources.pause.wav";
        public const string SoundResourceNameStop = "GyStationNet.Resources.stop.wav";
        public const string SoundResourceNameUploaded = "GyStationNet.Resources.upload.wav";

        /// <summary>
        /// Key codes for Ctrl and Esc: Ctrl is checked through KeyStateService when finishing, and
        /// Esc is watched through KeyWatcher.
        /// </summary>
        public const int KeyCodeCtrl = 17;
        public const int KeyCodeEsc = 27;

        private bool _isTopmost;
        public bool IsTopmost
        {
            get { return _isTopmost; }
            set
            {
                if (_isTopmost == value)
                {
                    return;
                }
                _isTopmost = value;
                OnPropertyChanged("IsTopmost");
            }
        }

        private bool _isRecorderControlVisible;
        public bool IsRecorderControlVisible
        {
            get { return _isRecorderControlVisible; }
            set
            {
                if (_isRecorderControlVisible == value)
                {
                    return;
                }
                _isRecorderControlVisible = value;
                OnPropertyChanged("IsRecorderControlVisible");
            }
        }

        private RecordingState _recorderControlRecordingState;
        public RecordingState RecorderControlRecordingState
        {
            get { return _recorderControlRecordingState; }
            set
            {
                if (_recorderControlRecordingState == value)
                {
                    return;
                }
                _recorderControlRecordingState = value;
                OnPropertyChanged("RecorderControlRecordingState");
            }
        }

        private TimeSpan _elapsedTime;
        public TimeSpan ElapsedTime
        {
            get { return _elapsedTime; }
            set
            {
                if (_elapsedTime == value)
                {
                    return;
                }
                _elapsedTime = value;
                OnPropertyChanged("ElapsedTime");
            }
        }

        private TimeSpan _maxRecordingTime;
        public TimeSpan MaxRecordingTime
        {
            get { return _maxRecordingTime; }
            set
            {
                if (_maxRecordingTime == value)
                {
                    return;
                }
                _maxRecordingTime = value;
                OnPropertyChanged("MaxRecordingTime");
            }
        }

        private bool _isProgressBarVisible;
        public bool IsProgressBarVisible
        {
            get { return _isProgressBarVisible; }
            set
            {
                if (_isProgressBarVisible == value)
                {
                    return;
                }
                _isProgressBarVisible = value;
                OnPropertyChanged("IsProgressBarVisible");
            }
        }

        private int _progress;
        public int Progress
        {
            get { return _progress; }
            set
            {
                if (_progress == value)
                {
                    return;
                }
                _progress = value;
                OnPropertyChanged("Progress");
            }
        }

        private readonly ICaptureSession _captureSession;
        private readonly ISettingStore _settingStore;
        private readonly IShellService _shellService;
        private readonly SoundPlayService _soundPlayService;
        private readonly KeyStateService _keyStateService;
        private readonly KeyWatcher _keyWatcher;

        /// <summary>
        /// Passes the session's Error observable straight through, with no filtering or mapping.
        /// </summary>
        public IObservable<string> ErrorMessageEvent
        {
            get { return _captureSession.Error; }
        }

        public CaptureSessionViewModel(ICaptureSession captureSession, ISettingStore settingStore,
            IShellService shellService,
            SoundPlayService soundPlayService, KeyStateService keyStateService,
            Func<KeyWatcher> keyWatcherFactory)
        {
            _captureSession = captureSession;
            _settingStore = settingStore;
            _shellService = shellService;
            _soundPlayService = soundPlayService;
            _keyStateService = keyStateService;

            // The factory is called once, and this instance keeps the watcher; it watches nothing
            // until Initialize runs.
            _keyWatcher = keyWatcherFactory();

            // Subscriptions are made before the initial values are set. The recorder control
            // starts hidden in the Recording look and is only shown once the session reports
            // Recording. MaxRecordingTime is copied here so it is right even if the session never
            // raises a change for it.
            _captureSession.PropertyChanged += CaptureSession_PropertyChanged;
            _captureSession.MaxRecordingTimeExceeded += CaptureSession_MaxRecordingTimeExceeded;
            _keyWatcher.OnKeyPressed += OnExitKeyPressed;

            IsTopmost = true;
            RecorderControlRecordingState = RecordingState.Recording;
            IsRecorderControlVisible = false;
            IsProgressBarVisible = false;
            MaxRecordingTime = _captureSession.MaxRecordingTime;
        }

        public void Initialize()
        {
            _keyWatcher.StartWatching(KeyCodeEsc);
        }

        /// <summary>
        /// Hands off to Gyazo and ends this session by cancelling it.
        /// </summary>
        public async Task ChangeToCaptureImageMode()
        {
            await LaunchGyazoWinAndExit();
        }

        public void StartCapture(CaptureArea area)
        {
            _captureSession.StartRecording(area);
        }

        public async Task CancelCapture()
        {
            await _captureSession.Cancel();
        }

        public void PauseRecording()
        {
            _captureSession.PauseRecording();
        }

        public void ResumeRecording()
        {
            _captureSession.ResumeRecording();
        }

        /// <summary>
        /// The CanFinishRecording guard makes a call a no-op when the session refuses, for example
        /// when a button press and the max-time event both arrive. The browser choice is read at
        /// this moment, so the Ctrl state at the instant of finishing counts.
        /// </summary>
        public async Task FinishRecording()
        {
            if (!_captureSession.CanFinishRecording)
            {
                return;
            }
            var openBrowser = ShouldOpenBrowser();
            await _captureSession.FinishRecording(openBrowser);
        }

        public async Task CancelRecording()
        {
            await _captureSession.Cancel();
        }

        /// <summary>
        /// Calls FinishSession directly and skips the finish, upload and clipboard steps that
        /// FinishRecording goes through.
        /// </summary>
        public void ForceFinishCapture()
        {
            _captureSession.FinishSession();
        }

        /// <summary>
        /// Property names not listed here are ignored.
        /// </summary>
        private void CaptureSession_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "CurrentState")
            {
                CaptureSession_CurrentStateChanged();
            }
            else if (e.PropertyName == "ElapsedTime")
            {
                ElapsedTime = _captureSession.ElapsedTime;
            }
            else if (e.PropertyName == "Progress")
            {
                Progress = _captureSession.Progress;
            }
            else if (e.PropertyName == "MaxRecordingTime")
            {
                MaxRecordingTime = _captureSession.MaxRecordingTime;
            }
        }

        /// <summary>
        /// Handlers don't await this method. Because it awaits sound playback and clipboard work, a
        /// new state change can start being handled before an earlier one has finished.
        /// </summary>
        private async void CaptureSession_CurrentStateChanged()
        {
            var state = _captureSession.CurrentState;
            if (state is CaptureSessionState.Recording)
            {
                // Runs on every entry into Recording, including a resume after a pause, so the
                // controls are placed again each time.
                ControlPlacer.PlaceRecorderControl(_captureSession.CaptureArea);
                ControlPlacer.PlaceProgressBar(_captureSession.CaptureArea);
                RecorderControlRecordingState = RecordingState.Recording;
                IsRecorderControlVisible = true;
                IsProgressBarVisible = false;
                await PlaySoundIfNeededAsync(SoundResourceNameStart);
            }
            else if (state is CaptureSessionState.RecordingPausing)
            {
                RecorderControlRecordingState = RecordingState.Pausing;
            }
            else if (state is CaptureSessionState.RecordingPaused)
            {
                RecorderControlRecordingState = RecordingState.Paused;
                await PlaySoundIfNeededAsync(SoundResourceNamePause);
            }
            else if (state is CaptureSessionState.RecordingFinalizing)
            {
                // The progress bar takes the place of the recorder control, and the window stops
                // being topmost.
                IsTopmost = false;
                IsRecorderControlVisible = false;
                IsProgressBarVisible = true;
                await PlaySoundIfNeededAsync(SoundResourceNameStop);
            }
            else if (state is CaptureSessionState.Encoding)
            {
            }
            else if (state is CaptureSessionState.Uploading)
            {
            }
            else if (state is CaptureSessionState.WatingForFinish)
            {
                // The cast gives access to the URL and the browser choice that the state carries,
                // the choice having come from ShouldOpenBrowser at finish time.
                var s = (CaptureSessionState.WatingForFinish)state;
                var imageURL = s.ImageURL;
                if (s.OpenBrowser)
                {
                    _shellService.OpenURLInBrowser(imageURL.URLForBrowser);
                }
                else
                {
                    _shellService.SendBalloonMessage(
                        Multilingual.Search(Multilingual.Key.UrlCopiedTitle),
                        Multilingual.Search(Multilingual.Key.UrlCopiedMessage)
                    );
                }
                // The clipboard is set whether or not the browser opened. FinishSession runs only
                // after the clipboard and sound awaits have completed.
                await _shellService.SetClipboardText(imageURL.URLForClipboard);
                await PlaySoundIfNeededAsync(SoundResourceNameUploaded);
                _captureSession.FinishSession();
            }
            else if (state is CaptureSessionState.RecordingCancelling)
            {
                RecorderControlRecordingState = RecordingState.Cancelling;
            }
            else if (state is CaptureSessionState.Exit)
            {
                // The ?. makes this a no-op when no view has subscribed.
                ClosingRequest?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Goes through FinishRecording, so the same CanFinishRecording guard and Ctrl check apply
        /// as for a manual finish.
        /// </summary>
        private async void CaptureSession_MaxRecordingTimeExceeded(object sender, EventArgs e)
        {
            await FinishRecording();
        }

        private async void OnExitKeyPressed(object sender, EventArgs e)
        {
            // Esc only cancels while the user is still choosing an area; once recording has
            // started the key is ignored.
            if (_captureSession.CurrentState is CaptureSessionState.WatingForAreaSelect)
            {
                await _captureSession.Cancel();
            }
        }

        private async Task PlaySoundIfNeededAsync(string resourceName)
        {
            // The setting is read on every call, so a change takes effect on the next sound.
            var playSound = _settingStore.LoadPlaySound(true);
            if (playSound)
            {
                await _soundPlayService.PlaySoundAsync(resourceName);
            }
        }

        private bool ShouldOpenBrowser()
        {
            // ctrl押すとブラウザ開かないようにする
            var openBrowser = _settingStore.LoadOpenBrowser(true);
            // Holding Ctrl flips the stored setting. Setting on with Ctrl up gives true; setting
            // on with Ctrl held gives false; setting off with Ctrl held gives true; setting off
            // with Ctrl up gives false.
            if (openBrowser)
            {
                return !_keyStateService.IsKeyPressed(KeyCodeCtrl);
            }
            else
            {
                return _keyStateService.IsKeyPressed(KeyCodeCtrl);
            }
        }

        private async Task LaunchGyazoWinAndExit()
        {
            // The launch is not awaited; the cancel that follows ends this session.
            _shellService.LaunchGyazo();
            await CancelCapture();
        }

    }
}
