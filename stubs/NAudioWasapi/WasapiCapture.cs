// Stand-in for NAudio.Wasapi's WasapiCapture and WasapiLoopbackCapture (only the members Capturix
// calls): a device that delivers a steady tone in WASAPI's shared-mode format (48 kHz, 2 channels,
// IEEE float) every 10 ms on a timer; the loopback plays 440 Hz and the microphone 660 Hz.
using NAudio.Wave;

namespace NAudio.CoreAudioApi
{
    public class WasapiCapture : IWaveIn
    {
        private readonly double _frequency;
        private System.Threading.Timer? _timer;
        private long _framesDelivered;
        private DateTime _started;

        public WasapiCapture() : this(660) { }

        protected WasapiCapture(double frequency) => _frequency = frequency;

        /// <summary>
        /// The format is fixed at 48 kHz stereo float here, whereas NAudio's WasapiCapture reports
        /// the device's shared-mode mix format, which can differ.
        /// </summary>
        public WaveFormat WaveFormat { get; set; } = WaveFormat.CreateIeeeFloatWaveFormat(48_000, 2);

        public event EventHandler<WaveInEventArgs>? DataAvailable;
        public event EventHandler<StoppedEventArgs>? RecordingStopped;

        public void StartRecording()
        {
            _started = DateTime.UtcNow;
            _framesDelivered = 0;
            _timer = new System.Threading.Timer(_ => Deliver(), null, 10, 10);
        }

        private void Deliver()
        {
            lock (this)
            {
                long due = (long)((DateTime.UtcNow - _started).TotalSeconds * WaveFormat.SampleRate);
                int frames = (int)(due - _framesDelivered);
                if (frames <= 0 || _timer is null) return;
                var buffer = new byte[frames * WaveFormat.Channels * 4];
                for (int i = 0; i < frames; i++)
                {
                    var sample = (float)(0.25 * Math.Sin(2 * Math.PI * _frequency * (_framesDelivered + i) / WaveFormat.SampleRate));
                    for (int c = 0; c < WaveFormat.Channels; c++)
                        BitConverter.GetBytes(sample).CopyTo(buffer, (i * WaveFormat.Channels + c) * 4);
                }
                _framesDelivered = due;
                DataAvailable?.Invoke(this, new WaveInEventArgs(buffer, buffer.Length));
            }
        }

        public void StopRecording()
        {
            lock (this)
            {
                if (_timer is null) return;
                _timer.Dispose();
                _timer = null;
            }
            RecordingStopped?.Invoke(this, new StoppedEventArgs());
        }

        public void Dispose() => StopRecording();
    }
}

namespace NAudio.Wave
{
    public class WasapiLoopbackCapture() : CoreAudioApi.WasapiCapture(440);
}
