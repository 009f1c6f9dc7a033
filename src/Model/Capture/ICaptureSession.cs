using System;
using System.ComponentModel;
using System.Threading.Tasks;

namespace GyStationNet.Model.Capture
{
    /// <summary>
    /// One capture session; it raises PropertyChanged with the name of each property that changes.
    /// </summary>
    public interface ICaptureSession : INotifyPropertyChanged
    {
        CaptureSessionState CurrentState { get; }
        CaptureArea CaptureArea { get; }
        TimeSpan ElapsedTime { get; }
        int Progress { get; }
        TimeSpan MaxRecordingTime { get; }
        bool CanFinishRecording { get; }
        IObservable<string> Error { get; }

        event EventHandler MaxRecordingTimeExceeded;

        void StartRecording(CaptureArea area);
        void PauseRecording();
        void ResumeRecording();
        Task FinishRecording(bool openBrowser);
        Task Cancel();
        void FinishSession();
    }
}
