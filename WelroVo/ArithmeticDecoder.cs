/*
 * Decodes binary decisions from a series of streams taken from a region slice, either by adaptive
 * arithmetic decoding against per-context probability states or by reading raw bits in bypass
 * mode. The constructor loads the first stream, and LoadNextStream moves to the next one,
 * resetting either the arithmetic registers or the raw-bit state. DecodeDecision narrows the
 * interval, picks a path through the exchange helpers, which also update the context, and then
 * Renormalize shifts the registers and pulls in bytes through ByteIn.
 */
using System.IO;
using System.Threading;
using WelroVo;

internal class ArithmeticDecoder
{
	private uint interval;

	private uint codeRegister;

	/// <summary>
	/// Counts the bits left before ByteIn must feed the code register another byte.
	/// </summary>
	private ushort bitCounter;

	private readonly Stream[] streams;

	private int streamIndex;

	private Stream stream;

	/// <summary>
	/// Carries over between bytes, so a byte after 0xFF gives one bit fewer in both modes.
	/// </summary>
	private bool lastByteWasFF;

	private bool bypass;

	private byte rawByte;

	private int rawBitsLeft;

	private byte ReadByte()
	{
		return (byte)stream.ReadByte();
	}

	private void StepBackOverMarker()
	{
		if (stream.Position <= 0)
		{
			return;
		}
		if (stream.Position >= stream.Length)
		{
			return;
		}
		Thread.Sleep(DicomGlobal.GetRegWord("MQDecoderSleepMs", 1));
		stream.Seek(-1L, SeekOrigin.Current);
	}

	public ArithmeticDecoder(RegionSlice slice)
	{
		streams = slice.Streams;
		streamIndex = -1;
		LoadNextStream(false);
	}

	private void ResetRawState()
	{
		rawBitsLeft = 0;
		lastByteWasFF = false;
	}

	private void Initialize()
	{
		byte nextByte = ReadByte();
		codeRegister = (uint)(nextByte << 16);
		lastByteWasFF = nextByte == byte.MaxValue;
		ByteIn();
		codeRegister <<= 7;
		bitCounter -= 7;
		interval = 32768u;
	}

	private void ByteIn()
	{
		byte nextByte = ReadByte();
		if (!lastByteWasFF)
		{
			lastByteWasFF = nextByte == byte.MaxValue;
			codeRegister += (uint)(nextByte << 8);
			bitCounter = 8;
			return;
		}
		// After 0xFF, a byte up to 143 adds seven bits, shifted by 9. A larger byte is stepped
		// back over and a fixed value is added instead.
		if (nextByte <= 143)
		{
			lastByteWasFF = false;
			codeRegister += (uint)(nextByte << 9);
			bitCounter = 7;
			return;
		}
		StepBackOverMarker();
		codeRegister += 65280u;
		bitCounter = 8;
	}

	public bool DecodeDecision(BitContext state)
	{
		if (bypass)
		{
			if (rawBitsLeft == 0)
			{
				rawByte = ReadByte();
				// After a 0xFF byte only seven bits count, so the top bit of this byte is never
				// returned.
				rawBitsLeft = (lastByteWasFF ? 7 : 8);
				lastByteWasFF = rawByte == byte.MaxValue;
			}
			rawBitsLeft--;
			return (rawByte & (1 << rawBitsLeft)) > 0;
		}
		interval -= state.probability;
		uint num = state.probability << 16;
		// Below the probability scaled into the upper half means the LPS sub-interval. For
		// example, interval 0x8000 minus probability 0x5601 leaves 0x29FF with bit 15 clear, so an
		// MPS result still goes through MpsExchange and renormalizes.
		if (codeRegister < num)
		{
			bool lpsResult = LpsExchange(state);
			Renormalize();
			return lpsResult;
		}
		codeRegister -= num;
		if ((interval & 0x8000) != 0)
		{
			return state.mps;
		}
		bool mpsResult = MpsExchange(state);
		Renormalize();
		return mpsResult;
	}

	public int DecodeBits(BitContext state, int count)
	{
		int value = 0;
		int decoded = 0;
		while (decoded < count)
		{
			// Bits are built most significant first, so decisions 1, 0, 1 give 5, all from one
			// context.
			value = value * 2 + (DecodeDecision(state) ? 1 : 0);
			decoded++;
		}
		return value;
	}

	private bool LpsExchange(BitContext state)
	{
		bool result;
		// When the remaining interval is smaller than the LPS share, the roles swap and the MPS
		// value is returned.
		if (interval < state.probability)
		{
			interval = state.probability;
			result = state.mps;
			state.NextMps();
			return result;
		}
		interval = state.probability;
		result = !state.mps;
		if (state.SwitchesMpsOnLps())
		{
			state.mps = !state.mps;
		}
		state.NextLps();
		return result;
	}

	private bool MpsExchange(BitContext state)
	{
		bool result;
		if (interval < state.probability)
		{
			result = !state.mps;
			if (state.SwitchesMpsOnLps())
			{
				state.mps = !state.mps;
			}
			state.NextLps();
			return result;
		}
		result = state.mps;
		state.NextMps();
		return result;
	}

	private void Renormalize()
	{
		do
		{
			if (bitCounter == 0)
			{
				ByteIn();
			}
			interval <<= 1;
			codeRegister <<= 1;
			bitCounter--;
		}
		while ((interval & 0x8000) == 0);
	}

	public override string ToString()
	{
		return codeRegister.ToString("X8") + "/" + interval.ToString("X4") + "/" + bitCounter.ToString();
	}

	internal bool LoadNextStream(bool rawMode)
	{
		// A null entry or a read past the last stream returns false.
		stream = ++streamIndex < streams.Length ? streams[streamIndex] : null;
		if (stream == null)
		{
			return false;
		}
		// Rewinds each stream before it is used.
		stream.Position = 0L;
		bypass = rawMode;
		if (rawMode)
		{
			ResetRawState();
		}
		else
		{
			Initialize();
		}
		return true;
	}
}
