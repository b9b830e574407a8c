namespace MediaLibrary.AVLib
{
	/// <summary>
	/// A piece of decoded PCM with its pts and duration in the audio stream's time base; -1 when
	/// unknown.
	/// </summary>
	public class DecodedAudio
	{
		private readonly long _pts;
		private readonly long _duration;
		private readonly byte[] _decodedData;

		public DecodedAudio(long pts, long duration, byte[] decodedData)
		{
			_pts = pts;
			_duration = duration;
			_decodedData = decodedData;
		}

		public long Pts
		{
			get { return _pts; }
		}

		public long Duration
		{
			get { return _duration; }
		}

		public byte[] DecodedData
		{
			get { return _decodedData; }
		}
	}
}
