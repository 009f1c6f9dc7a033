using System.Media;
using System.Threading.Tasks;

namespace GyStationNet.Model.Service
{
    /// <summary>
    /// Plays the WAV sounds embedded in this assembly.
    /// </summary>
    public class SoundPlayService
    {
        /// <summary>
        /// Plays the manifest resource of that name to its end, off the caller's thread. The task
        /// completes when the sound has played.
        /// </summary>
        public Task PlaySoundAsync(string resourceName)
        {
            return Task.Run(() =>
            {
                using (var stream = typeof(SoundPlayService).Assembly.GetManifestResourceStream(resourceName))
                using (var player = new SoundPlayer(stream))
                {
                    player.PlaySync();
                }
            });
        }
    }
}
