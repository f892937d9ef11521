/*
 * Holds the settings of an audio reader: baud, input and output sample formats, sample-count
 * limits for decoding bits and sync, comparator thresholds, timeouts and channel options.
 * Instances come only from getDefaultConfiguration, which fills every field. They can then be
 * changed through the setters, or through setConfigurationParams, which splits a comma-separated
 * NAME=VALUE string and hands each pair to setConfiguration. Setting the baud or a sample rate
 * recomputes the dependent samples-per-bit and limit values through setInputDerivedFields and
 * setOutputDerivedFields, so a value written directly to one of those lasts only until the next
 * such call. getConfigurationParams writes a subset of the settings back in the same NAME=VALUE
 * form.
 */
using System;
using System.Globalization;

namespace FENLAFEN.Audio
{
	internal class AudioReaderConfiguration
	{
		public const string AUDIO_READER_CONFIGURATION_VERSION = "1.0.0.1";

		/// <summary>
		/// The numeric values 0, 1 and 2 are the same codes that setConfiguration parses and
		/// getConfigurationParams writes for the COMMAND_OUTPUT_LOGIC key.
		/// </summary>
		public enum COMMAND_OUTPUT_LOGIC
		{
			NON_INVERTED = 0,
			INVERTED = 1,
			NON_INVERTED_AND_INVERTED = 2
		}

		public enum TRANSMISSION_ALERT_MODE
		{
			NEVER,
			FIRST_REAL_BYTE,
			FIRST_REAL_PACKET,
			FIRST_CALIBRATION_BYTE
		}

		/// <summary>
		/// SINE and SQUARE travel as 0 and 1 under the INPUT_WAVE_FORM key, both when read and when
		/// written.
		/// </summary>
		public enum WAVE_FORM_SIGNAL_TYPE
		{
			SINE,
			SQUARE
		}

		/// <summary>
		/// Roughly one sixth. For baud and rate pairs without a fixed table row,
		/// setInputDerivedFields widens the sync window on each side by this fraction of the
		/// nominal sync length.
		/// </summary>
		private const float HALF_BYTE_MARGIN_PERCENTAGE = 0.16666667f;

		/// <summary>
		/// Compared exactly against 7350f when choosing between the fixed derived values and the
		/// general formula.
		/// </summary>
		private float readerBaud;

		private int inputSampleRateInHz;

		private int inputChannelConfig;

		private int inputAudioFormat;

		private int outputSampleRateInHz;

		private int outputChannelConfig;

		private int outputAudioFormat;

		/// <summary>
		/// Output-side samples per bit, set by setOutputDerivedFields from outputSampleRateInHz and
		/// readerBaud.
		/// </summary>
		private float outputSamplesPerBit;

		/// <summary>
		/// Input-side samples per bit. It and the half-bit, 3-bit and sync limits below are
		/// rewritten together by setInputDerivedFields, which sets all six in every branch.
		/// </summary>
		private float samplesPerBit;

		private float halfBitLimit;

		private float upper3BitLimit;

		private float lower3BitLimit;

		/// <summary>
		/// Integer bounds of the sync window in samples. In the formula case they come from five
		/// bit lengths, with the margin subtracted below and added above.
		/// </summary>
		private int upperSyncSampleLimit;

		private int lowerSyncSampleLimit;

		private int maxBitPosition;

		private short highComparatorThreshold;

		private short lowComparatorThreshold;

		private short highSample;

		private short lowSample;

		private short logicHigh;

		private short logicLow;

		private bool logicInverted;

		private int intraPacketTimeoutInMs;

		private int interPacketTimeoutInMs;

		private int interTransactionTimeoutInMs;

		private int increasingOutputInMs;

		private bool boostUsingEqualizer;

		private bool swapLeftRight;

		private bool bothLeftRight;

		private AudioReaderConfiguration.COMMAND_OUTPUT_LOGIC commandOutputLogic;

		private AudioReaderConfiguration.WAVE_FORM_SIGNAL_TYPE waveFormSignalType;

		private int waveFormFrequency;

		private AudioReaderConfiguration.TRANSMISSION_ALERT_MODE transmissionAlertMode;

		/// <summary>
		/// Private, so the only way to get an instance is getDefaultConfiguration. A bare instance
		/// would hold zero in every number and the first member of every enum.
		/// </summary>
		private AudioReaderConfiguration()
		{
		}

		/// <summary>
		/// Returns a fully populated configuration for 7350 baud at 44100 Hz on both input and
		/// output, with thresholds at ±1000, full 16-bit sample extremes, and the timeouts and
		/// channel options shown.
		/// </summary>
		public static AudioReaderConfiguration getDefaultConfiguration()
		{
			AudioReaderConfiguration audioReaderConfiguration = new AudioReaderConfiguration();
			// Both sample rates are still zero here, so this first derivation runs the formula
			// with rates of zero and yields zero samples per bit; the rate setters further down
			// replace those results.
			audioReaderConfiguration.setReaderBaud(7350f);
			audioReaderConfiguration.setOutputSamplesPerBit(6f);
			// Re-derives outputSamplesPerBit from the 44100 Hz row, which stores the same 6 set on
			// the line above.
			audioReaderConfiguration.setOutputSampleRateInHz(44100);
			audioReaderConfiguration.setOutputChannelConfig(2);
			audioReaderConfiguration.setOutputAudioFormat(16);
			audioReaderConfiguration.setSamplesPerBit(6f);
			audioReaderConfiguration.setHalfBitLimit(3f);
			audioReaderConfiguration.setUpper3BitLimit(21f);
			audioReaderConfiguration.setLower3BitLimit(3f);
			audioReaderConfiguration.setUpperSyncSampleLimit(35);
			audioReaderConfiguration.setLowerSyncSampleLimit(25);
			audioReaderConfiguration.setMaxBitPosition(1024);
			// Recomputes every input-side value from the 44100 Hz row, overwriting the explicit
			// samples-per-bit and limit calls above with the same numbers (6, 3, 21, 3, 35, 25).
			// The final values therefore come from the table, not from those calls.
			audioReaderConfiguration.setInputSampleRateInHz(44100);
			audioReaderConfiguration.setInputChannelConfig(2);
			audioReaderConfiguration.setInputAudioFormat(16);
			audioReaderConfiguration.setHighComparatorThreshold(1000);
			audioReaderConfiguration.setLowComparatorThreshold(-1000);
			audioReaderConfiguration.setHighSample(32767);
			audioReaderConfiguration.setLowSample(-32768);
			audioReaderConfiguration.setLogicHigh(1);
			audioReaderConfiguration.setLogicLow(0);
			audioReaderConfiguration.setLogicInverted(false);
			audioReaderConfiguration.setTransmissionAlertMode(AudioReaderConfiguration.TRANSMISSION_ALERT_MODE.FIRST_REAL_BYTE);
			audioReaderConfiguration.setIntraPacketTimeoutInMs(3000);
			audioReaderConfiguration.setInterPacketTimeoutInMs(5000);
			audioReaderConfiguration.setInterTransactionTimeoutInMs(10000);
			audioReaderConfiguration.setWaveFormSignalType(AudioReaderConfiguration.WAVE_FORM_SIGNAL_TYPE.SQUARE);
			audioReaderConfiguration.setWaveFormFrequency(3000);
			audioReaderConfiguration.setIncreasingOutputInMs(500);
			audioReaderConfiguration.setBothLeftRight(true);
			audioReaderConfiguration.setSwapLeftRight(false);
			audioReaderConfiguration.setBoostUsingEqualizer(false);
			audioReaderConfiguration.setCommandOutputLogic(AudioReaderConfiguration.COMMAND_OUTPUT_LOGIC.NON_INVERTED_AND_INVERTED);
			return audioReaderConfiguration;
		}

		/// <summary>
		/// Sets outputSamplesPerBit from readerBaud and outputSampleRateInHz. At exactly 7350 baud,
		/// four common rates take fixed values; any other pair uses rate divided by baud, so 16000
		/// Hz at 8000 baud gives 2. The comparison with 7350f is exact, so a baud of 7350.5 falls
		/// through to the formula.
		/// </summary>
		public static void setOutputDerivedFields(AudioReaderConfiguration config)
		{
			if (config.getReaderBaud() == 7350f && config.getOutputSampleRateInHz() == 44100)
			{
				config.setOutputSamplesPerBit(6f);
			}
			else if (config.getReaderBaud() == 7350f && config.getOutputSampleRateInHz() == 48000)
			{
				config.setOutputSamplesPerBit(6.531f);
			}
			else if (config.getReaderBaud() == 7350f && config.getOutputSampleRateInHz() == 32000)
			{
				config.setOutputSamplesPerBit(4.352f);
			}
			else if (config.getReaderBaud() == 7350f && config.getOutputSampleRateInHz() == 22050)
			{
				config.setOutputSamplesPerBit(3f);
			}
			else
			{
				// The integer rate is promoted to float before dividing. A baud of zero yields
				// infinity, or NaN when the rate is also zero, rather than an exception.
				config.setOutputSamplesPerBit(config.getOutputSampleRateInHz() / config.getReaderBaud());
			}
		}

		/// <summary>
		/// Recomputes samplesPerBit and all five input-side limits from readerBaud and
		/// inputSampleRateInHz, so any earlier manual setting of them is lost. Four rates at 7350
		/// baud take fixed rows and return early; every other pair falls through to the formula at
		/// the end.
		/// </summary>
		public static void setInputDerivedFields(AudioReaderConfiguration config)
		{
			// At 44100 Hz this row equals what the formula would give: 6 samples per bit, a
			// half-bit limit of 3, and 3-bit limits of 3 and 21.
			if (config.getReaderBaud() == 7350f && config.getInputSampleRateInHz() == 44100)
			{
				config.setSamplesPerBit(6f);
				config.setHalfBitLimit(3f);
				config.setLowerSyncSampleLimit(25);
				config.setUpperSyncSampleLimit(35);
				config.setLower3BitLimit(3f);
				config.setUpper3BitLimit(21f);
				return;
			}
			// The fixed rows need not match the formula. At 48000 Hz the formula would give sync
			// limits of 27 and 39 and an upper 3-bit limit near 22.86, not the 25, 35 and 21 set
			// here.
			if (config.getReaderBaud() == 7350f && config.getInputSampleRateInHz() == 48000)
			{
				config.setSamplesPerBit(6.531f);
				config.setHalfBitLimit(3.265f);
				config.setLowerSyncSampleLimit(25);
				config.setUpperSyncSampleLimit(35);
				config.setLower3BitLimit(3.265f);
				config.setUpper3BitLimit(21f);
				return;
			}
			if (config.getReaderBaud() == 7350f && config.getInputSampleRateInHz() == 32000)
			{
				config.setSamplesPerBit(4.352f);
				config.setHalfBitLimit(2.176f);
				config.setLowerSyncSampleLimit(18);
				config.setUpperSyncSampleLimit(26);
				config.setLower3BitLimit(2.176f);
				config.setUpper3BitLimit(15f);
				return;
			}
			if (config.getReaderBaud() == 7350f && config.getInputSampleRateInHz() == 22050)
			{
				config.setSamplesPerBit(3f);
				config.setHalfBitLimit(1.5f);
				config.setLowerSyncSampleLimit(12);
				config.setUpperSyncSampleLimit(18);
				config.setLower3BitLimit(1.5f);
				config.setUpper3BitLimit(10f);
				return;
			}
			// Worked example for 9600 baud at 48000 Hz: samplesPerBit is 5 and halfBitLimit is
			// 2.5. syncSamples is 25 and the margin about 4.17, so the sync limits are 25 - 4 = 21
			// and 25 + 5 = 30. The 3-bit limits are 2.5 and 17.5.
			float samplesPerBit = config.getInputSampleRateInHz() / config.getReaderBaud();
			config.setSamplesPerBit(samplesPerBit);
			config.setHalfBitLimit(config.getSamplesPerBit() / 2f);
			float syncSamples = 5f * samplesPerBit;
			float syncMargin = syncSamples * HALF_BYTE_MARGIN_PERCENTAGE;
			// Each term is rounded on its own, so the lower bound can sit above the exact
			// syncSamples minus syncMargin (21 against about 20.83 in the example), while the
			// upper bound can only grow.
			config.setLowerSyncSampleLimit((int)(Math.Floor(syncSamples) - Math.Floor(syncMargin)));
			config.setUpperSyncSampleLimit((int)(Math.Ceiling(syncSamples) + Math.Ceiling(syncMargin)));
			config.setLower3BitLimit(samplesPerBit / 2f);
			// The 3.5 literal is a double, so the product is computed in double and narrowed back
			// to float.
			config.setUpper3BitLimit((float)(samplesPerBit * 3.5));
		}

		public float getReaderBaud()
		{
			return this.readerBaud;
		}

		/// <summary>
		/// Re-derives both the input and the output fields, discarding any samples-per-bit or limit
		/// values that were set directly.
		/// </summary>
		public void setReaderBaud(float readerBaud)
		{
			this.readerBaud = readerBaud;
			AudioReaderConfiguration.setInputDerivedFields(this);
			AudioReaderConfiguration.setOutputDerivedFields(this);
		}

		public int getWaveFormFrequency()
		{
			return this.waveFormFrequency;
		}

		public void setWaveFormFrequency(int waveFormFrequency)
		{
			this.waveFormFrequency = waveFormFrequency;
		}

		public AudioReaderConfiguration.WAVE_FORM_SIGNAL_TYPE getWaveFormSignalType()
		{
			return this.waveFormSignalType;
		}

		public void setWaveFormSignalType(AudioReaderConfiguration.WAVE_FORM_SIGNAL_TYPE waveFormSignalType)
		{
			this.waveFormSignalType = waveFormSignalType;
		}

		public int getInputSampleRateInHz()
		{
			return this.inputSampleRateInHz;
		}

		/// <summary>
		/// Only the input-side derived fields are recomputed; outputSamplesPerBit is left as it
		/// was.
		/// </summary>
		public void setInputSampleRateInHz(int inputSampleRateInHz)
		{
			this.inputSampleRateInHz = inputSampleRateInHz;
			AudioReaderConfiguration.setInputDerivedFields(this);
		}

		public int getInputChannelConfig()
		{
			return this.inputChannelConfig;
		}

		public void setInputChannelConfig(int inputChannelConfig)
		{
			this.inputChannelConfig = inputChannelConfig;
		}

		public int getInputAudioFormat()
		{
			return this.inputAudioFormat;
		}

		public void setInputAudioFormat(int inputAudioFormat)
		{
			this.inputAudioFormat = inputAudioFormat;
		}

		public int getOutputSampleRateInHz()
		{
			return this.outputSampleRateInHz;
		}

		/// <summary>
		/// Only outputSamplesPerBit is recomputed; input-side limits are untouched.
		/// </summary>
		public void setOutputSampleRateInHz(int outputSampleRateInHz)
		{
			this.outputSampleRateInHz = outputSampleRateInHz;
			AudioReaderConfiguration.setOutputDerivedFields(this);
		}

		public int getOutputChannelConfig()
		{
			return this.outputChannelConfig;
		}

		public void setOutputChannelConfig(int outputChannelConfig)
		{
			this.outputChannelConfig = outputChannelConfig;
		}

		public int getOutputAudioFormat()
		{
			return this.outputAudioFormat;
		}

		public void setOutputAudioFormat(int outputAudioFormat)
		{
			this.outputAudioFormat = outputAudioFormat;
		}

		public float getOutputSamplesPerBit()
		{
			return this.outputSamplesPerBit;
		}

		/// <summary>
		/// A value set here lasts until the next setReaderBaud or setOutputSampleRateInHz call.
		/// </summary>
		public void setOutputSamplesPerBit(float outputSamplesPerBit)
		{
			this.outputSamplesPerBit = outputSamplesPerBit;
		}

		public float getSamplesPerBit()
		{
			return this.samplesPerBit;
		}

		/// <summary>
		/// A value set here, like one given to the half-bit, 3-bit or sync limit setters below,
		/// lasts until the next setReaderBaud or setInputSampleRateInHz call.
		/// </summary>
		public void setSamplesPerBit(float samplesPerBit)
		{
			this.samplesPerBit = samplesPerBit;
		}

		public float getHalfBitLimit()
		{
			return this.halfBitLimit;
		}

		public void setHalfBitLimit(float halfBitLimit)
		{
			this.halfBitLimit = halfBitLimit;
		}

		public float getUpper3BitLimit()
		{
			return this.upper3BitLimit;
		}

		public void setUpper3BitLimit(float upper3BitLimit)
		{
			this.upper3BitLimit = upper3BitLimit;
		}

		public float getLower3BitLimit()
		{
			return this.lower3BitLimit;
		}

		public void setLower3BitLimit(float lower3BitLimit)
		{
			this.lower3BitLimit = lower3BitLimit;
		}

		public int getUpperSyncSampleLimit()
		{
			return this.upperSyncSampleLimit;
		}

		public void setUpperSyncSampleLimit(int upperSyncSampleLimit)
		{
			this.upperSyncSampleLimit = upperSyncSampleLimit;
		}

		public int getLowerSyncSampleLimit()
		{
			return this.lowerSyncSampleLimit;
		}

		public void setLowerSyncSampleLimit(int lowerSyncSampleLimit)
		{
			this.lowerSyncSampleLimit = lowerSyncSampleLimit;
		}

		public int getMaxBitPosition()
		{
			return this.maxBitPosition;
		}

		public void setMaxBitPosition(int maxBitPosition)
		{
			this.maxBitPosition = maxBitPosition;
		}

		public short getHighComparatorThreshold()
		{
			return this.highComparatorThreshold;
		}

		public void setHighComparatorThreshold(short highComparatorThreshold)
		{
			this.highComparatorThreshold = highComparatorThreshold;
		}

		public short getLowComparatorThreshold()
		{
			return this.lowComparatorThreshold;
		}

		public void setLowComparatorThreshold(short lowComparatorThreshold)
		{
			this.lowComparatorThreshold = lowComparatorThreshold;
		}

		public short getHighSample()
		{
			return this.highSample;
		}

		public void setHighSample(short highSample)
		{
			this.highSample = highSample;
		}

		public short getLowSample()
		{
			return this.lowSample;
		}

		public void setLowSample(short lowSample)
		{
			this.lowSample = lowSample;
		}

		public bool isLogicInverted()
		{
			return this.logicInverted;
		}

		public short getLogicHigh()
		{
			return this.logicHigh;
		}

		public void setLogicHigh(short logicHigh)
		{
			this.logicHigh = logicHigh;
		}

		public short getLogicLow()
		{
			return this.logicLow;
		}

		public void setLogicLow(short logicLow)
		{
			this.logicLow = logicLow;
		}

		public void setLogicInverted(bool logicInverted)
		{
			this.logicInverted = logicInverted;
		}

		public AudioReaderConfiguration.TRANSMISSION_ALERT_MODE getTransmissionAlertMode()
		{
			return this.transmissionAlertMode;
		}

		public void setTransmissionAlertMode(AudioReaderConfiguration.TRANSMISSION_ALERT_MODE transmissionAlertMode)
		{
			this.transmissionAlertMode = transmissionAlertMode;
		}

		public int getIntraPacketTimeoutInMs()
		{
			return this.intraPacketTimeoutInMs;
		}

		public void setIntraPacketTimeoutInMs(int intraPacketTimeoutInMs)
		{
			this.intraPacketTimeoutInMs = intraPacketTimeoutInMs;
		}

		public int getInterPacketTimeoutInMs()
		{
			return this.interPacketTimeoutInMs;
		}

		public void setInterPacketTimeoutInMs(int interPacketTimeoutInMs)
		{
			this.interPacketTimeoutInMs = interPacketTimeoutInMs;
		}

		public int getInterTransactionTimeoutInMs()
		{
			return this.interTransactionTimeoutInMs;
		}

		public void setInterTransactionTimeoutInMs(int interTransactionTimeoutInMs)
		{
			this.interTransactionTimeoutInMs = interTransactionTimeoutInMs;
		}

		public AudioReaderConfiguration.COMMAND_OUTPUT_LOGIC getCommandOutputLogic()
		{
			return this.commandOutputLogic;
		}

		public void setCommandOutputLogic(AudioReaderConfiguration.COMMAND_OUTPUT_LOGIC commandOutputLogic)
		{
			this.commandOutputLogic = commandOutputLogic;
		}

		public int getIncreasingOutputInMs()
		{
			return this.increasingOutputInMs;
		}

		public void setIncreasingOutputInMs(int increasingOutputInMs)
		{
			this.increasingOutputInMs = increasingOutputInMs;
		}

		public bool getBoostUsingEqualizer()
		{
			return this.boostUsingEqualizer;
		}

		public void setBoostUsingEqualizer(bool boostUsingEqualizer)
		{
			this.boostUsingEqualizer = boostUsingEqualizer;
		}

		public bool getSwapLeftRight()
		{
			return this.swapLeftRight;
		}

		public void setSwapLeftRight(bool swapLeftRight)
		{
			this.swapLeftRight = swapLeftRight;
		}

		public bool getBothLeftRight()
		{
			return this.bothLeftRight;
		}

		public void setBothLeftRight(bool bothLeftRight)
		{
			this.bothLeftRight = bothLeftRight;
		}

		/// <summary>
		/// Lists the fields one per line as the name, a tab, "= " and the value. string.Format uses
		/// the current culture, so floats may print with a comma; enums print by member name and
		/// bools as True or False. Waveform settings, the transmission alert mode and
		/// outputSamplesPerBit are not included.
		/// </summary>
		public string toString()
		{
			string text = "";
			text += string.Format("readerBaud\t= {0}\n", this.readerBaud);
			text += string.Format("inputSampleRateInHz\t= {0}\n", this.inputSampleRateInHz);
			text += string.Format("inputChannelConfig\t= {0}\n", this.inputChannelConfig);
			text += string.Format("inputAudioFormat\t= {0}\n", this.inputAudioFormat);
			text += string.Format("outputSampleRateInHz\t= {0}\n", this.outputSampleRateInHz);
			text += string.Format("outputChannelConfig\t= {0}\n", this.outputChannelConfig);
			text += string.Format("outputAudioFormat\t= {0}\n", this.outputAudioFormat);
			text += string.Format("samplePerBit\t= {0}\n", this.samplesPerBit);
			text += string.Format("halfBitLimit\t= {0}\n", this.halfBitLimit);
			text += string.Format("upper3BitLimit\t= {0}\n", this.upper3BitLimit);
			text += string.Format("lower3BitLimit\t= {0}\n", this.lower3BitLimit);
			text += string.Format("upperSyncSampleLimit\t= {0}\n", this.upperSyncSampleLimit);
			text += string.Format("lowerSyncSampleLimit\t= {0}\n", this.lowerSyncSampleLimit);
			text += string.Format("maxBitPosition\t= {0}\n", this.maxBitPosition);
			text += string.Format("highComparatorThreshold\t= {0}\n", this.highComparatorThreshold);
			text += string.Format("lowComparatorThreshold\t= {0}\n", this.lowComparatorThreshold);
			text += string.Format("highSample\t= {0}\n", this.highSample);
			text += string.Format("lowSample\t= {0}\n", this.lowSample);
			text += string.Format("logicHigh\t= {0}\n", this.logicHigh);
			text += string.Format("logicLow\t= {0}\n", this.logicLow);
			text += string.Format("logicInverted\t= {0}\n", this.logicInverted);
			text += string.Format("intraPacketTimeoutInMs\t= {0}\n", this.intraPacketTimeoutInMs);
			text += string.Format("interPacketTimeoutInMs\t= {0}\n", this.interPacketTimeoutInMs);
			text += string.Format("interTransactionTimeoutInMs\t= {0}\n", this.interTransactionTimeoutInMs);
			text += string.Format("commandOutputLogic\t= {0}\n", this.commandOutputLogic);
			text += string.Format("increasingOutputInMs\t= {0}\n", this.increasingOutputInMs);
			text += string.Format("boostUsingEqualizer\t= {0}\n", this.boostUsingEqualizer);
			text += string.Format("swapLeftRight\t= {0}\n", this.swapLeftRight);
			return text + string.Format("bothLeftRight\t= {0}\n", this.bothLeftRight);
		}

		/// <summary>
		/// Applies one named setting given as text. Names match case-insensitively, and an unknown
		/// name changes nothing. Each branch parses inside its own try and swallows any failure, so
		/// a malformed or out-of-range value leaves the current setting unchanged and no error
		/// reaches the caller.
		/// </summary>
		public void setConfiguration(string name, string value)
		{
			try
			{
				if (string.Compare(name, "INPUT_SAMPLE_RATE_IN_HZ", StringComparison.CurrentCultureIgnoreCase) == 0)
				{
					try
					{
						// Going through the setter recomputes the input-side derived values,
						// replacing any SAMPLES_PER_BIT or limit values applied earlier.
						int num = Convert.ToInt32(value);
						this.setInputSampleRateInHz(num);
					}
					catch (Exception)
					{
					}
				}
				else if (string.Compare(name, "INPUT_WAVE_FORM", StringComparison.CurrentCultureIgnoreCase) == 0)
				{
					try
					{
						int num = Convert.ToInt32(value);
						// Only 0 and 1 are accepted; any other number is silently ignored.
						if (num == 0)
						{
							this.setWaveFormSignalType(AudioReaderConfiguration.WAVE_FORM_SIGNAL_TYPE.SINE);
						}
						else if (num == 1)
						{
							this.setWaveFormSignalType(AudioReaderConfiguration.WAVE_FORM_SIGNAL_TYPE.SQUARE);
						}
					}
					catch (Exception)
					{
					}
				}
				else if (string.Compare(name, "WAVE_FORM_FREQUENCY_IN_HZ", StringComparison.CurrentCultureIgnoreCase) == 0)
				{
					try
					{
						int num = Convert.ToInt32(value);
						this.setWaveFormFrequency(num);
					}
					catch (Exception)
					{
					}
				}
				else if (string.Compare(name, "HALF_BIT_LIMIT", StringComparison.CurrentCultureIgnoreCase) == 0)
				{
					try
					{
						// Decimal settings are parsed with the invariant culture, so the separator
						// is a point. The integer branches use Convert without a culture and so
						// follow the current one.
						float num = (float)Convert.ToDouble(value, CultureInfo.InvariantCulture);
						this.setHalfBitLimit(num);
					}
					catch (Exception)
					{
					}
				}
				else if (string.Compare(name, "INPUT_AUDIO_FORMAT", StringComparison.CurrentCultureIgnoreCase) == 0)
				{
					try
					{
						int num = Convert.ToInt32(value);
						this.setInputAudioFormat(num);
					}
					catch (Exception)
					{
					}
				}
				else if (string.Compare(name, "OUTPUT_AUDIO_FORMAT", StringComparison.CurrentCultureIgnoreCase) == 0)
				{
					try
					{
						int num = Convert.ToInt32(value);
						this.setOutputAudioFormat(num);
					}
					catch (Exception)
					{
					}
				}
				else if (string.Compare(name, "INPUT_CHANNEL_CONFIG", StringComparison.CurrentCultureIgnoreCase) == 0)
				{
					try
					{
						int num = Convert.ToInt32(value);
						this.setInputChannelConfig(num);
					}
					catch (Exception)
					{
					}
				}
				else if (string.Compare(name, "INTER_PACKET_TIMEOUT_MS", StringComparison.CurrentCultureIgnoreCase) == 0)
				{
					try
					{
						int num = Convert.ToInt32(value);
						this.setInterPacketTimeoutInMs(num);
					}
					catch (Exception)
					{
					}
				}
				else if (string.Compare(name, "INTER_TRANSACTION_TIMEOUT_MS", StringComparison.CurrentCultureIgnoreCase) == 0)
				{
					try
					{
						int num = Convert.ToInt32(value);
						this.setInterTransactionTimeoutInMs(num);
					}
					catch (Exception)
					{
					}
				}
				else if (string.Compare(name, "INTRA_PACKET_TIMEOUT_MS", StringComparison.CurrentCultureIgnoreCase) == 0)
				{
					try
					{
						int num = Convert.ToInt32(value);
						this.setIntraPacketTimeoutInMs(num);
					}
					catch (Exception)
					{
					}
				}
				else if (string.Compare(name, "LOWER_3BIT_LIMIT", StringComparison.CurrentCultureIgnoreCase) == 0)
				{
					try
					{
						float num = (float)Convert.ToDouble(value, CultureInfo.InvariantCulture);
						this.setLower3BitLimit(num);
					}
					catch (Exception)
					{
					}
				}
				else if (string.Compare(name, "LOWER_SYNC_SAMPLE_LIMIT", StringComparison.CurrentCultureIgnoreCase) == 0)
				{
					try
					{
						int num = Convert.ToInt32(value);
						this.setLowerSyncSampleLimit(num);
					}
					catch (Exception)
					{
					}
				}
				else if (string.Compare(name, "MAX_BIT_POSITION", StringComparison.CurrentCultureIgnoreCase) == 0)
				{
					try
					{
						int num = Convert.ToInt32(value);
						this.setMaxBitPosition(num);
					}
					catch (Exception)
					{
					}
				}
				else if (string.Compare(name, "READER_BAUD", StringComparison.CurrentCultureIgnoreCase) == 0)
				{
					try
					{
						// Parsed as an integer, so a fractional baud such as 7350.5 throws and is
						// ignored. On success the setter re-derives both input and output values.
						int num = Convert.ToInt32(value);
						this.setReaderBaud(num);
					}
					catch (Exception)
					{
					}
				}
				else if (string.Compare(name, "SAMPLES_PER_BIT", StringComparison.CurrentCultureIgnoreCase) == 0)
				{
					try
					{
						float num = (float)Convert.ToDouble(value, CultureInfo.InvariantCulture);
						this.setSamplesPerBit(num);
					}
					catch (Exception)
					{
					}
				}
				else if (string.Compare(name, "UPPER_3BIT_LIMIT", StringComparison.CurrentCultureIgnoreCase) == 0)
				{
					try
					{
						float num = (float)Convert.ToDouble(value, CultureInfo.InvariantCulture);
						this.setUpper3BitLimit(num);
					}
					catch (Exception)
					{
					}
				}
				else if (string.Compare(name, "UPPER_SYNC_SAMPLE_LIMIT", StringComparison.CurrentCultureIgnoreCase) == 0)
				{
					try
					{
						int num = Convert.ToInt32(value);
						this.setUpperSyncSampleLimit(num);
					}
					catch (Exception)
					{
					}
				}
				else if (string.Compare(name, "OUTPUT_SAMPLE_RATE_IN_HZ", StringComparison.CurrentCultureIgnoreCase) == 0)
				{
					try
					{
						int num = Convert.ToInt32(value);
						this.setOutputSampleRateInHz(num);
					}
					catch (Exception)
					{
					}
				}
				else if (string.Compare(name, "LOGIC_INVERTED", StringComparison.CurrentCultureIgnoreCase) == 0)
				{
					try
					{
						// Convert.ToBoolean accepts only True or False text, in any case, so 1 or
						// 0 fails here and is ignored, unlike the flags parsed as numbers further
						// down.
						bool flag = Convert.ToBoolean(value);
						this.setLogicInverted(flag);
					}
					catch (Exception)
					{
					}
				}
				else if (string.Compare(name, "HIGH_COMPARATOR_THRESHOLD", StringComparison.CurrentCultureIgnoreCase) == 0)
				{
					try
					{
						// Parsed as a 16-bit value, so anything outside -32768 to 32767 throws and
						// leaves the threshold unchanged.
						short num2 = Convert.ToInt16(value);
						this.setHighComparatorThreshold(num2);
					}
					catch (Exception)
					{
					}
				}
				else if (string.Compare(name, "LOW_COMPARATOR_THRESHOLD", StringComparison.CurrentCultureIgnoreCase) == 0)
				{
					try
					{
						short num3 = Convert.ToInt16(value);
						this.setLowComparatorThreshold(num3);
					}
					catch (Exception)
					{
					}
				}
				else if (string.Compare(name, "HIGH_SAMPLE", StringComparison.CurrentCultureIgnoreCase) == 0)
				{
					try
					{
						short num4 = Convert.ToInt16(value);
						this.setHighSample(num4);
					}
					catch (Exception)
					{
					}
				}
				else if (string.Compare(name, "LOW_SAMPLE", StringComparison.CurrentCultureIgnoreCase) == 0)
				{
					try
					{
						short num5 = Convert.ToInt16(value);
						this.setLowSample(num5);
					}
					catch (Exception)
					{
					}
				}
				else if (string.Compare(name, "LOGIC_HIGH", StringComparison.CurrentCultureIgnoreCase) == 0)
				{
					try
					{
						short num6 = Convert.ToInt16(value);
						this.setLogicHigh(num6);
					}
					catch (Exception)
					{
					}
				}
				else if (string.Compare(name, "LOGIC_LOW", StringComparison.CurrentCultureIgnoreCase) == 0)
				{
					try
					{
						short num7 = Convert.ToInt16(value);
						this.setLogicLow(num7);
					}
					catch (Exception)
					{
					}
				}
				else if (string.Compare(name, "COMMAND_OUTPUT_LOGIC", StringComparison.CurrentCultureIgnoreCase) == 0)
				{
					try
					{
						int num = Convert.ToInt32(value);
						// Values other than 0, 1 and 2 fall through the switch and leave the
						// setting as it was.
						switch (num)
						{
						case 0:
							this.setCommandOutputLogic(AudioReaderConfiguration.COMMAND_OUTPUT_LOGIC.NON_INVERTED);
							break;
						case 1:
							this.setCommandOutputLogic(AudioReaderConfiguration.COMMAND_OUTPUT_LOGIC.INVERTED);
							break;
						case 2:
							this.setCommandOutputLogic(AudioReaderConfiguration.COMMAND_OUTPUT_LOGIC.NON_INVERTED_AND_INVERTED);
							break;
						}
					}
					catch (Exception)
					{
					}
				}
				else if (string.Compare(name, "INCREASING_OUTPUT_IN_MS", StringComparison.CurrentCultureIgnoreCase) == 0)
				{
					try
					{
						// Parsed as Int16 even though the field is an int, so the largest accepted
						// value is 32767 ms.
						short num = Convert.ToInt16(value);
						this.setIncreasingOutputInMs(num);
					}
					catch (Exception)
					{
					}
				}
				else if (string.Compare(name, "BOOST_USING_EQUALIZER", StringComparison.CurrentCultureIgnoreCase) == 0)
				{
					try
					{
						// Any positive number turns the flag on, and zero or a negative number
						// turns it off. TRUE or FALSE text fails to parse and is ignored.
						short num = Convert.ToInt16(value);
						this.setBoostUsingEqualizer(num > 0);
					}
					catch (Exception)
					{
					}
				}
				else if (string.Compare(name, "SWAP_LEFT_RIGHT", StringComparison.CurrentCultureIgnoreCase) == 0)
				{
					try
					{
						short num = Convert.ToInt16(value);
						this.setSwapLeftRight(num > 0);
					}
					catch (Exception)
					{
					}
				}
				else if (string.Compare(name, "BOTH_LEFT_RIGHT", StringComparison.CurrentCultureIgnoreCase) == 0)
				{
					try
					{
						short num = Convert.ToInt16(value);
						this.setBothLeftRight(num > 0);
					}
					catch (Exception)
					{
					}
				}
			}
			catch (Exception)
			{
			}
		}

		/// <summary>
		/// Parses text like NAME=VALUE,NAME=VALUE and applies the pairs in order, so a later pair
		/// wins over an earlier one. INPUT_SAMPLE_RATE_IN_HZ or READER_BAUD placed after
		/// SAMPLES_PER_BIT or a limit recomputes and overwrites it. A null string throws
		/// NullReferenceException at the Split call.
		/// </summary>
		public void setConfigurationParams(string configParams)
		{
			// Empty entries from doubled, leading or trailing commas are dropped.
			string[] pairs = configParams.Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries);
			if (pairs.Length > 0)
			{
				for (int i = 0; i < pairs.Length; i++)
				{
					string[] nameAndValue = pairs[i].Split(new string[] { "=" }, StringSplitOptions.RemoveEmptyEntries);
					// A pair must split into exactly two non-empty parts: "A=" or "=B" give one
					// part and "A=B=C" gives three, so all of these are skipped without effect.
					if (nameAndValue.Length == 2)
					{
						// Name and value are upper-cased and trimmed. Names are compared
						// case-insensitively anyway, and upper-cased values still parse as numbers
						// or as TRUE and FALSE.
						string name = nameAndValue[0].ToUpper().Trim();
						string value = nameAndValue[1].ToUpper().Trim();
						this.setConfiguration(name, value);
					}
				}
			}
		}

		/// <summary>
		/// Writes eight settings in the form setConfigurationParams reads, with no leading comma.
		/// Booleans become 1 or 0, matching the positive-number rule used when reading them back.
		/// With the defaults the result is
		/// INPUT_SAMPLE_RATE_IN_HZ=44100,WAVE_FORM_FREQUENCY_IN_HZ=3000,INCREASING_OUTPUT_IN_MS=500,BOOST_USING_EQUALIZER=0,SWAP_LEFT_RIGHT=0,BOTH_LEFT_RIGHT=1,INPUT_WAVE_FORM=1,COMMAND_OUTPUT_LOGIC=2.
		/// </summary>
		public string getConfigurationParams()
		{
			string text = "";
			text += "INPUT_SAMPLE_RATE_IN_HZ=" + this.getInputSampleRateInHz();
			text += ",WAVE_FORM_FREQUENCY_IN_HZ=" + this.getWaveFormFrequency();
			text += ",INCREASING_OUTPUT_IN_MS=" + this.getIncreasingOutputInMs();
			text += ",BOOST_USING_EQUALIZER=" + (this.getBoostUsingEqualizer() ? "1" : "0");
			text += ",SWAP_LEFT_RIGHT=" + (this.getSwapLeftRight() ? "1" : "0");
			text += ",BOTH_LEFT_RIGHT=" + (this.getBothLeftRight() ? "1" : "0");
			// Any waveform other than SINE is written as 1.
			text += ",INPUT_WAVE_FORM=" + ((this.getWaveFormSignalType() == AudioReaderConfiguration.WAVE_FORM_SIGNAL_TYPE.SINE) ? "0" : "1");
			if (this.getCommandOutputLogic() == AudioReaderConfiguration.COMMAND_OUTPUT_LOGIC.NON_INVERTED)
			{
				text += ",COMMAND_OUTPUT_LOGIC=0";
			}
			else if (this.getCommandOutputLogic() == AudioReaderConfiguration.COMMAND_OUTPUT_LOGIC.INVERTED)
			{
				text += ",COMMAND_OUTPUT_LOGIC=1";
			}
			else
			{
				// Both NON_INVERTED_AND_INVERTED and any value outside the enum's members end up
				// here and are written as 2.
				text += ",COMMAND_OUTPUT_LOGIC=2";
			}
			return text;
		}
	}
}
