using System;
using ArrowFlow.UI;

namespace ArrowFlow.Tests
{
	// A microphone for the voice tests, with no device behind it: it counts its starts and stops,
	// and each read hands over one 60 fps frame of a steady 440 Hz tone (or of silence).
	// StartOk false is a device that will not open.
	internal sealed class FakeVoiceMic : VoiceMic
	{
		public bool StartOk { get; set; } = true;
		public bool Silent { get; set; }
		public int Started { get; private set; }
		public int Stopped { get; private set; }
		/// <summary>Samples handed over so far.</summary>
		public int Delivered { get; private set; }

		private bool _open;
		private long _phase;

		public override int MixRate => 44100;

		public override bool Start()
		{
			Started++;
			_open = StartOk;
			return StartOk;
		}

		public override int Read(float[] into, int offset, int max)
		{
			if (!_open)
				return 0;
			int count = Math.Min(MixRate / 60, max);
			for (int i = 0; i < count; i++, _phase++)
				into[offset + i] = Silent ? 0f : 0.5f * MathF.Sin(2f * MathF.PI * 440f * _phase / MixRate);
			Delivered += count;
			return count;
		}

		public override void Stop()
		{
			Stopped++;
			_open = false;
		}
	}
}
