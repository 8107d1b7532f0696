/*
 * Bridges a voice module to OpenAL through P/Invoke, and the constructor picks either a Windows or
 * an Android native library from the detected platform. Capture opens the default microphone at
 * 8000 Hz mono 16-bit, and ReadSamples drains whatever the device has buffered into a caller array
 * through a shared scratch buffer. Playback is addressed by integer stream ids. OpenStream makes
 * one OpenAL source with six buffers, TrySubmit fills a free buffer and queues it, and Pump or the
 * next TrySubmit reclaims buffers the source has finished with. On Android, microphone access goes
 * through a RECORD_AUDIO permission flow: the hosting activity is reached by reflection, a request
 * is sent, and the answer arrives through a subscribed PermissionsChanged event that the caller
 * collects with TryTakePermissionResult. Shutdown detaches that event, closes capture and tears
 * down every stream.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using Engine;
using Game;
using LanriZo.Modules;

namespace LanriZo.Engine
{
	/// <summary>VoiceAudioEngine: OpenAL capture / playback glue.</summary>
	public sealed class VoiceAudioEngine : IVoiceAudioPort
	{
		/// <summary>
		/// Every DllImport in the nested Win and Android classes binds to one of these names, and
		/// LibraryName reports which one is in use.
		/// </summary>
		private const string WinLibrary = "openal32.dll";
		private const string AndroidLibrary = "libopenal.so";

		/// <summary>
		/// ALC enum values passed to alcGetIntegerv and alcGetString; AlcNoError is the zero value
		/// that alcGetError returns when no error is pending.
		/// </summary>
		private const int AlcCaptureSamples = 0x0312;
		private const int AlcCaptureDefaultDeviceSpecifier = 0x0311;
		private const int AlcCaptureDeviceSpecifier = 0x0310;
		private const int AlcNoError = 0;

		/// <summary>
		/// AL enum values used for the buffer format, source parameters and source state queries
		/// below.
		/// </summary>
		private const int AlFormatMono16 = 0x1101;
		private const int AlGain = 0x100A;
		private const int AlPosition = 0x1004;
		private const int AlSourceState = 0x1010;
		private const int AlBuffersQueued = 0x1015;
		private const int AlBuffersProcessed = 0x1016;
		private const int AlPlaying = 0x1012;
		private const int AlStopped = 0x1014;
		private const int AlInitial = 0x1013;

		/// <summary>
		/// Capture ring size requested from OpenAL and also the length of m_readScratch, so one
		/// ReadSamples call returns at most 1600 samples, which is 0.2 seconds of audio at 8000 Hz.
		/// </summary>
		private const int CaptureBufferSamples = 1600;
		/// <summary>
		/// Buffers per playback stream; once all six are queued, TrySubmit refuses more data until
		/// PumpStream reclaims a processed one.
		/// </summary>
		private const int StreamBufferCount = 6;

		/// <summary>
		/// Platform flags fixed by the constructor. Whenever m_windows is false, every native call
		/// goes to the Android bindings, so a host that is neither Windows nor Android also loads
		/// libopenal.so.
		/// </summary>
		private readonly bool m_windows;
		private readonly bool m_android;

		/// <summary>
		/// Native capture handle; IntPtr.Zero means closed, and IsCapturing, ReadSamples and
		/// StopCapture all test that value.
		/// </summary>
		private nint m_captureDevice;
		private string m_captureDeviceName = string.Empty;
		/// <summary>
		/// Open playback streams keyed by id. Ids start at 1 and only increase, which leaves 0 free
		/// to signal failure from OpenStream.
		/// </summary>
		private readonly Dictionary<int, Stream> m_streams = new Dictionary<int, Stream>();
		private int m_nextStreamId = 1;
		/// <summary>
		/// Reused receive array for alcCaptureSamples, sized to the capture ring so one read never
		/// exceeds it.
		/// </summary>
		private readonly short[] m_readScratch = new short[CaptureBufferSamples];
		/// <summary>
		/// One-element array shared by single-handle calls such as alGenSources,
		/// alSourceQueueBuffers and alSourceUnqueueBuffers, so those calls allocate nothing; each
		/// call overwrites it, so its content is only meaningful right after a call.
		/// </summary>
		private readonly int[] m_one = new int[1];

		public VoiceAudioEngine()
		{
			// Android is recognised by whether the Mono.Android Application type can be loaded,
			// and that probe is skipped on Windows.
			m_windows = RuntimeInformation.IsOSPlatform(OSPlatform.Windows);
			m_android = !m_windows && System.Type.GetType("Android.App.Application, Mono.Android") != null;
		}

		// ---------------------------------------------------------- availability

		public bool IsPlaybackAvailable => CurrentContext() != IntPtr.Zero;

		/// <summary>
		/// Capture counts as running exactly while a handle is held, because TryStartCapture stores
		/// the handle only after alcCaptureStart reported no error.
		/// </summary>
		public bool IsCapturing => m_captureDevice != IntPtr.Zero;

		// ---------------------------------------------------------------- capture

		public bool TryStartCapture(out VoiceCaptureFailure failure, out string reason)
		{
			// The success outputs are set first so that every return path leaves both of them
			// defined.
			failure = VoiceCaptureFailure.None;
			reason = null;
			if (m_captureDevice != IntPtr.Zero)
			{
				return true; // already open — idempotent
			}
			// Android 6.0+ (API 23): alcCaptureOpenDevice without a granted RECORD_AUDIO
			// returns NULL silently, so refuse unless the permission is confirmed as granted.
			if (m_android && (!ResolvePermissionObjects() || CheckRecordAudio() != 0))
			{
				// Reached only on Android, when the activity methods could not be resolved or
				// CheckSelfPermission returned anything other than 0; m_permissionDetail carries
				// the cause, such as "engine-activity-null" or the last denial text.
				failure = VoiceCaptureFailure.NoPermission;
				reason = "android-record-audio-not-granted (" + m_permissionDetail + ")";
				return false;
			}
			// Opens the default device (null name) at 8000 Hz, mono 16-bit, with a 1600-sample
			// ring; at 2 bytes per sample that ring holds 3200 bytes.
			nint device = CaptureOpen(IntPtr.Zero, 8000u, AlFormatMono16, CaptureBufferSamples);
			if (device == IntPtr.Zero)
			{
				// No handle exists yet, so the error is read from the null device to explain why
				// opening failed.
				int probe = CaptureError(IntPtr.Zero);
				failure = VoiceCaptureFailure.NoDevice;
				reason = "alcCaptureOpenDevice returned NULL (alcError=" + probe + ")";
				return false;
			}
			// Opening only allocates the device and recording starts here; the error check right
			// after decides whether the device is kept.
			CaptureStart(device);
			int err = CaptureError(device);
			if (err != AlcNoError)
			{
				// The device is closed on failure so the handle does not leak and m_captureDevice
				// stays zero, which keeps IsCapturing false.
				CaptureClose(device);
				failure = VoiceCaptureFailure.Busy;
				reason = "alcCaptureStart failed (alcError=" + err + ")";
				return false;
			}
			m_captureDevice = device;
			// No name was passed to the open call, so the default capture device specifier names
			// the device that was opened.
			m_captureDeviceName = ReadDeviceName();
			ModLog.Info("[ZalneRex][voice] OpenAL capture device opened: " + m_captureDeviceName + " · "
				+ 8000 + " Hz mono16（库=" + LibraryName + "）");
			return true;
		}

		public void StopCapture()
		{
			if (m_captureDevice == IntPtr.Zero)
			{
				return;
			}
			// Stops before closing, then zeroes the handle so that a second StopCapture, or the
			// one inside Shutdown, returns at the guard.
			CaptureStop(m_captureDevice);
			CaptureClose(m_captureDevice);
			m_captureDevice = IntPtr.Zero;
			ModLog.Info("[ZalneRex][voice] OpenAL capture device closed");
		}

		/// <summary>
		/// Non-blocking read. It writes between 0 and min(available, maxSamples, 1600) samples
		/// starting at target[offset], and sets reason only on failure, so a zero result with a
		/// null reason just means nothing was buffered yet.
		/// </summary>
		public int ReadSamples(short[] target, int offset, int maxSamples, out string reason)
		{
			reason = null;
			if (m_captureDevice == IntPtr.Zero)
			{
				reason = "capture-not-open";
				return 0;
			}
			// Caller window check. For example, a target of length 320 with offset 160 and
			// maxSamples 160 passes, while maxSamples 161 fails with bad-target.
			if (target == null || maxSamples <= 0 || offset < 0 || offset + maxSamples > target.Length)
			{
				reason = "bad-target";
				return 0;
			}
			// Asks how many samples OpenAL has buffered; the size argument 4 is the byte size of
			// the single int that receives the value.
			CaptureInteger(m_captureDevice, AlcCaptureSamples, 4, out int available);
			int err = CaptureError(m_captureDevice);
			if (err != AlcNoError)
			{
				reason = "alcGetIntegerv(ALC_CAPTURE_SAMPLES) error=" + err;
				return 0;
			}
			// Example: with 500 available and maxSamples 320, the call takes 320 and leaves 180
			// for the next call; with 0 available it returns 0 and no reason.
			int take = available < maxSamples ? available : maxSamples;
			if (take <= 0)
			{
				return 0;
			}
			// Clamps to the scratch length so alcCaptureSamples cannot write past m_readScratch
			// when a caller asks for more than 1600 samples.
			if (take > m_readScratch.Length)
			{
				take = m_readScratch.Length;
			}
			CaptureSamples(m_captureDevice, m_readScratch, take);
			err = CaptureError(m_captureDevice);
			if (err != AlcNoError)
			{
				reason = "alcCaptureSamples error=" + err;
				return 0;
			}
			// Samples pass through the scratch array, so the native call always writes from index
			// 0 of a known-size array and the caller's offset is applied in managed code.
			Array.Copy(m_readScratch, 0, target, offset, take);
			return take;
		}

		// --------------------------------------------------------------- playback

		public int OpenStream(out string reason)
		{
			reason = null;
			// Playback needs an OpenAL context that is already current; this class never creates
			// one, so without one no stream opens and 0 is returned.
			if (CurrentContext() == IntPtr.Zero)
			{
				reason = "no-playback-context";
				return 0;
			}
			// The id is committed only after the source and buffers exist (the counter is bumped
			// and the map entry inserted), so a failed open uses up no id.
			Stream stream = new Stream { Id = m_nextStreamId };
			// All six slots start free; Free[i] false means Buffers[i] is currently queued on the
			// source.
			for (int i = 0; i < stream.Buffers.Length; i++)
			{
				stream.Free[i] = true;
			}
			GenSources(1, m_one);
			stream.Source = m_one[0];
			// A zero source name is treated as failure; the generated name is read back from
			// m_one[0].
			if (stream.Source == 0)
			{
				reason = "alGenSources failed (alError=" + AlError() + ")";
				return 0;
			}
			GenBuffers(stream.Buffers.Length, stream.Buffers);
			int err = AlError();
			if (err != 0)
			{
				// If buffer generation fails, the source just created is deleted so the failed
				// open leaves nothing allocated.
				DeleteSources(1, new int[] { stream.Source });
				reason = "alGenBuffers failed (alError=" + err + ")";
				return 0;
			}
			// Places the source just in front of the listener at full gain; TrySubmit later
			// replaces the gain with the value passed to each submission.
			Source3f(stream.Source, AlPosition, 0.0f, 0.0f, -0.1f);
			Sourcef(stream.Source, AlGain, 1.0f);
			m_nextStreamId++;
			m_streams[stream.Id] = stream;
			return stream.Id;
		}

		/// <summary>
		/// Steps: validate the input, reclaim finished buffers, take the first free slot, upload
		/// count samples as 8000 Hz mono 16-bit, queue the buffer, update the gain if it changed,
		/// and restart the source if it is not playing. Any failure returns false with a reason,
		/// and a full queue counts as a failure.
		/// </summary>
		public bool TrySubmit(int streamId, short[] pcm, int offset, int count, float gain, out string reason)
		{
			reason = null;
			if (!m_streams.TryGetValue(streamId, out Stream stream))
			{
				reason = "unknown-stream-" + streamId;
				return false;
			}
			// Same window rule as ReadSamples: offset plus count must fit inside pcm.
			if (pcm == null || count <= 0 || offset < 0 || offset + count > pcm.Length)
			{
				reason = "bad-pcm";
				return false;
			}
			if (CurrentContext() == IntPtr.Zero)
			{
				reason = "no-playback-context";
				return false;
			}
			// Reclaims processed buffers first, so a stream that already finished playing has free
			// slots even if Pump has not run since.
			PumpStream(stream);
			int slot = -1;
			for (int i = 0; i < stream.Free.Length; i++)
			{
				if (stream.Free[i])
				{
					slot = i;
					break;
				}
			}
			// All six buffers are still queued, so the caller has to wait or drop this chunk.
			if (slot < 0)
			{
				reason = "queue-full-" + stream.Queued + "/" + StreamBufferCount;
				return false;
			}
			int buffer = stream.Buffers[slot];
			// The size is in bytes, two per 16-bit sample, so 160 samples upload 320 bytes. With
			// offset 0 the whole array is handed over and only the first count samples are read;
			// with any other offset the range is copied into a new array so the data starts at
			// index 0.
			BufferData(buffer, AlFormatMono16, offset == 0 ? pcm : pcm[offset..(offset + count)], count * 2, 8000);
			int err = AlError();
			if (err != 0)
			{
				reason = "alBufferData error=" + err;
				return false;
			}
			// Queues the single buffer just filled, passed through the shared one-element array.
			m_one[0] = buffer;
			QueueBuffers(stream.Source, 1, m_one);
			err = AlError();
			if (err != 0)
			{
				reason = "alSourceQueueBuffers error=" + err;
				return false;
			}
			// Slot bookkeeping changes only after queueing succeeded, so a failed upload or queue
			// leaves the slot free for the next try.
			stream.Free[slot] = false;
			stream.Queued++;
			// LastGain starts as NaN, so the first submit always sets the gain. After that
			// alSourcef runs only when the gain moves by at least 0.001: a change from 0.5 to
			// 0.5005 is skipped, while 0.5 to 0.502 is applied.
			if (float.IsNaN(stream.LastGain) || Math.Abs(stream.LastGain - gain) >= 0.001f)
			{
				Sourcef(stream.Source, AlGain, gain);
				stream.LastGain = gain;
			}
			// A source in any state other than playing is started here, which covers a new source
			// and one that ran dry and stopped; starting it resumes playback with the newly queued
			// data.
			GetSourcei(stream.Source, AlSourceState, out int state);
			if (state != AlPlaying)
			{
				SourcePlay(stream.Source);
				err = AlError();
				if (err != 0)
				{
					reason = "alSourcePlay error=" + err;
					return false;
				}
			}
			// The timestamp comes from the last Pump rather than a fresh clock read, so it can lag
			// by up to one Pump interval and stays 0 if Pump has never run.
			stream.LastSubmitMs = m_nowMs;
			return true;
		}

		/// <summary>
		/// Unknown ids are ignored, so closing the same id twice does nothing. The stream leaves
		/// the map before the native teardown, so later Pump calls no longer visit it.
		/// </summary>
		public void CloseStream(int streamId)
		{
			if (!m_streams.TryGetValue(streamId, out Stream stream))
			{
				return;
			}
			m_streams.Remove(streamId);
			// OpenAL only allows queued buffers to be removed once they are processed, and
			// stopping the source marks every queued buffer processed, so the loop below can
			// unqueue all of them before deletion.
			SourceStop(stream.Source);
			GetSourcei(stream.Source, AlBuffersQueued, out int queued);
			// The loop count is the queued count read once after stopping; the unqueued names are
			// discarded because all six buffers are deleted right after.
			while (queued-- > 0)
			{
				m_one[0] = 0;
				UnqueueBuffers(stream.Source, 1, m_one);
			}
			DeleteBuffers(stream.Buffers.Length, stream.Buffers);
			DeleteSources(1, new int[] { stream.Source });
			AlError(); // clear any error AL may have set during teardown
		}

		/// <summary>
		/// Millisecond clock sampled once per Pump and copied onto streams by TrySubmit.
		/// </summary>
		private long m_nowMs;

		/// <summary>
		/// Meant to be called regularly. It refreshes the clock and reclaims finished buffers on
		/// every open stream, but never starts or stops playback.
		/// </summary>
		public void Pump()
		{
			m_nowMs = Environment.TickCount64;
			foreach (Stream stream in m_streams.Values)
			{
				PumpStream(stream);
			}
		}

		/// <summary>
		/// Unqueues each buffer the source reports as processed and marks its slot free again. The
		/// unqueued name is matched against this stream's six buffers; a slot that is already free
		/// is left alone, and Queued never drops below zero.
		/// </summary>
		private void PumpStream(Stream stream)
		{
			if (stream.Source == 0)
			{
				return;
			}
			// Example: with 4 buffers queued and 3 processed, three buffers are unqueued, three
			// slots are freed, and Queued becomes 1.
			GetSourcei(stream.Source, AlBuffersProcessed, out int done);
			for (int i = 0; i < done; i++)
			{
				m_one[0] = 0;
				UnqueueBuffers(stream.Source, 1, m_one);
				int unqueued = m_one[0];
				for (int k = 0; k < stream.Buffers.Length; k++)
				{
					if (stream.Buffers[k] == unqueued)
					{
						if (!stream.Free[k])
						{
							stream.Free[k] = true;
							if (stream.Queued > 0)
							{
								stream.Queued--;
							}
						}
						// Stops at the first slot holding the unqueued name, since each buffer
						// name occupies one slot.
						break;
					}
				}
			}
			// Reads and discards the AL error flag so an error raised by this loop is not reported
			// by the next checked call in TrySubmit.
			AlError();
		}

		/// <summary>
		/// Diagnostic one-liner covering platform, library, context, capture state, device name,
		/// permission detail and stream count; the only native call it makes is the context query.
		/// </summary>
		public string Describe() => "audio=" + (m_windows ? "windows" : m_android ? "android" : "other")
			+ " lib=" + LibraryName
			+ " playback=" + (IsPlaybackAvailable ? "context" : "no-context")
			+ " capture=" + (m_captureDevice == IntPtr.Zero ? "closed" : "open")
			+ " device=\"" + m_captureDeviceName + "\""
			+ " permission=" + m_permissionDetail + (m_awaitingPermissionResult ? "(awaiting-result)" : "")
			+ " streams=" + m_streams.Count;

		/// <summary>
		/// The order matters: the permission event is detached first, then capture is closed, then
		/// each stream is closed from a copy of the keys, because CloseStream removes entries from
		/// the map.
		/// </summary>
		public void Shutdown()
		{
			UnhookPermissionsChanged();
			StopCapture();
			List<int> ids = new List<int>(m_streams.Keys);
			for (int i = 0; i < ids.Count; i++)
			{
				CloseStream(ids[i]);
			}
			m_streams.Clear();
		}

		// ------------------------------------------------------- raw AL / ALC

		private string LibraryName => m_windows ? WinLibrary : AndroidLibrary;

		/// <summary>
		/// Each wrapper from here on picks the Windows or Android binding by m_windows alone and
		/// adds no checking, so callers read alGetError or alcGetError themselves.
		/// </summary>
		private nint CurrentContext() => m_windows ? Win.GetCurrentContext() : Android.GetCurrentContext();

		private int CaptureError(nint device) => m_windows ? Win.GetError(device) : Android.GetError(device);

		private nint CaptureOpen(nint name, uint frequency, int format, int bufferSize) => m_windows
			? Win.CaptureOpenDevice(name, frequency, format, bufferSize)
			: Android.CaptureOpenDevice(name, frequency, format, bufferSize);

		private void CaptureStart(nint device)
		{
			if (m_windows)
			{
				Win.CaptureStart(device);
			}
			else
			{
				Android.CaptureStart(device);
			}
		}

		private void CaptureStop(nint device)
		{
			if (m_windows)
			{
				Win.CaptureStop(device);
			}
			else
			{
				Android.CaptureStop(device);
			}
		}

		private bool CaptureClose(nint device) => m_windows ? Win.CaptureCloseDevice(device) : Android.CaptureCloseDevice(device);

		private void CaptureSamples(nint device, short[] buffer, int count)
		{
			if (m_windows)
			{
				Win.CaptureSamples(device, buffer, count);
			}
			else
			{
				Android.CaptureSamples(device, buffer, count);
			}
		}

		private void CaptureInteger(nint device, int param, int size, out int value)
		{
			if (m_windows)
			{
				Win.GetInteger(device, param, size, out value);
			}
			else
			{
				Android.GetInteger(device, param, size, out value);
			}
		}

		private int AlError() => m_windows ? Win.AlError() : Android.AlError();

		private void GenSources(int count, int[] sources)
		{
			if (m_windows)
			{
				Win.GenSources(count, sources);
			}
			else
			{
				Android.GenSources(count, sources);
			}
		}

		private void DeleteSources(int count, int[] sources)
		{
			if (m_windows)
			{
				Win.DeleteSources(count, sources);
			}
			else
			{
				Android.DeleteSources(count, sources);
			}
		}

		private void GenBuffers(int count, int[] buffers)
		{
			if (m_windows)
			{
				Win.GenBuffers(count, buffers);
			}
			else
			{
				Android.GenBuffers(count, buffers);
			}
		}

		private void DeleteBuffers(int count, int[] buffers)
		{
			if (m_windows)
			{
				Win.DeleteBuffers(count, buffers);
			}
			else
			{
				Android.DeleteBuffers(count, buffers);
			}
		}

		private void BufferData(int buffer, int format, short[] data, int size, int frequency)
		{
			if (m_windows)
			{
				Win.BufferData(buffer, format, data, size, frequency);
			}
			else
			{
				Android.BufferData(buffer, format, data, size, frequency);
			}
		}

		private void QueueBuffers(int source, int count, int[] buffers)
		{
			if (m_windows)
			{
				Win.QueueBuffers(source, count, buffers);
			}
			else
			{
				Android.QueueBuffers(source, count, buffers);
			}
		}

		private void UnqueueBuffers(int source, int count, int[] buffers)
		{
			if (m_windows)
			{
				Win.UnqueueBuffers(source, count, buffers);
			}
			else
			{
				Android.UnqueueBuffers(source, count, buffers);
			}
		}

		private void SourcePlay(int source)
		{
			if (m_windows)
			{
				Win.SourcePlay(source);
			}
			else
			{
				Android.SourcePlay(source);
			}
		}

		private void SourceStop(int source)
		{
			if (m_windows)
			{
				Win.SourceStop(source);
			}
			else
			{
				Android.SourceStop(source);
			}
		}

		private void GetSourcei(int source, int param, out int value)
		{
			if (m_windows)
			{
				Win.GetSourcei(source, param, out value);
			}
			else
			{
				Android.GetSourcei(source, param, out value);
			}
		}

		private void Sourcef(int source, int param, float value)
		{
			if (m_windows)
			{
				Win.Sourcef(source, param, value);
			}
			else
			{
				Android.Sourcef(source, param, value);
			}
		}

		private void Source3f(int source, int param, float x, float y, float z)
		{
			if (m_windows)
			{
				Win.Source3f(source, param, x, y, z);
			}
			else
			{
				Android.Source3f(source, param, x, y, z);
			}
		}

		private string ReadDeviceName()
		{
			nint ptr = m_windows ? Win.GetString(IntPtr.Zero, AlcCaptureDefaultDeviceSpecifier)
				: Android.GetString(IntPtr.Zero, AlcCaptureDefaultDeviceSpecifier);
			if (ptr == IntPtr.Zero)
			{
				return "<none>";
			}
			string name = Marshal.PtrToStringAnsi(ptr);
			return string.IsNullOrEmpty(name) ? "<unnamed>" : name;
		}

		/// <summary>
		/// Cdecl bindings with exact entry point names into libopenal.so; the Win class declares
		/// the same entry points against openal32.dll.
		/// </summary>
		private static class Android
		{
			[DllImport(AndroidLibrary, EntryPoint = "alcGetCurrentContext", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
			public static extern nint GetCurrentContext();

			[DllImport(AndroidLibrary, EntryPoint = "alcGetError", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
			public static extern int GetError(nint device);

			[DllImport(AndroidLibrary, EntryPoint = "alcGetString", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
			public static extern nint GetString(nint device, int param);

			[DllImport(AndroidLibrary, EntryPoint = "alcGetIntegerv", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
			public static extern void GetInteger(nint device, int param, int size, out int value);

			[DllImport(AndroidLibrary, EntryPoint = "alcCaptureOpenDevice", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
			public static extern nint CaptureOpenDevice(nint name, uint frequency, int format, int bufferSize);

			/// <summary>
			/// The ALC boolean result is marshalled as a single byte.
			/// </summary>
			[DllImport(AndroidLibrary, EntryPoint = "alcCaptureCloseDevice", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
			[return: MarshalAs(UnmanagedType.I1)]
			public static extern bool CaptureCloseDevice(nint device);

			[DllImport(AndroidLibrary, EntryPoint = "alcCaptureStart", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
			public static extern void CaptureStart(nint device);

			[DllImport(AndroidLibrary, EntryPoint = "alcCaptureStop", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
			public static extern void CaptureStop(nint device);

			[DllImport(AndroidLibrary, EntryPoint = "alcCaptureSamples", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
			public static extern void CaptureSamples(nint device, [Out] short[] buffer, int samples);

			[DllImport(AndroidLibrary, EntryPoint = "alGetError", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
			public static extern int AlError();

			[DllImport(AndroidLibrary, EntryPoint = "alGenSources", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
			public static extern void GenSources(int count, [Out] int[] sources);

			[DllImport(AndroidLibrary, EntryPoint = "alDeleteSources", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
			public static extern void DeleteSources(int count, int[] sources);

			[DllImport(AndroidLibrary, EntryPoint = "alGenBuffers", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
			public static extern void GenBuffers(int count, [Out] int[] buffers);

			[DllImport(AndroidLibrary, EntryPoint = "alDeleteBuffers", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
			public static extern void DeleteBuffers(int count, int[] buffers);

			[DllImport(AndroidLibrary, EntryPoint = "alBufferData", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
			public static extern void BufferData(int buffer, int format, short[] data, int size, int frequency);

			[DllImport(AndroidLibrary, EntryPoint = "alSourceQueueBuffers", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
			public static extern void QueueBuffers(int source, int count, int[] buffers);

			/// <summary>
			/// [Out] lets the native call write the unqueued buffer names back into the managed
			/// array.
			/// </summary>
			[DllImport(AndroidLibrary, EntryPoint = "alSourceUnqueueBuffers", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
			public static extern void UnqueueBuffers(int source, int count, [Out] int[] buffers);

			[DllImport(AndroidLibrary, EntryPoint = "alSourcePlay", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
			public static extern void SourcePlay(int source);

			[DllImport(AndroidLibrary, EntryPoint = "alSourceStop", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
			public static extern void SourceStop(int source);

			[DllImport(AndroidLibrary, EntryPoint = "alGetSourcei", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
			public static extern void GetSourcei(int source, int param, out int value);

			[DllImport(AndroidLibrary, EntryPoint = "alSourcef", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
			public static extern void Sourcef(int source, int param, float value);

			[DllImport(AndroidLibrary, EntryPoint = "alSource3f", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
			public static extern void Source3f(int source, int param, float x, float y, float z);
		}

		/// <summary>
		/// Same entry points and signatures as the Android class, bound to openal32.dll.
		/// </summary>
		private static class Win
		{
			[DllImport(WinLibrary, EntryPoint = "alcGetCurrentContext", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
			public static extern nint GetCurrentContext();

			[DllImport(WinLibrary, EntryPoint = "alcGetError", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
			public static extern int GetError(nint device);

			[DllImport(WinLibrary, EntryPoint = "alcGetString", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
			public static extern nint GetString(nint device, int param);

			[DllImport(WinLibrary, EntryPoint = "alcGetIntegerv", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
			public static extern void GetInteger(nint device, int param, int size, out int value);

			[DllImport(WinLibrary, EntryPoint = "alcCaptureOpenDevice", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
			public static extern nint CaptureOpenDevice(nint name, uint frequency, int format, int bufferSize);

			[DllImport(WinLibrary, EntryPoint = "alcCaptureCloseDevice", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
			[return: MarshalAs(UnmanagedType.I1)]
			public static extern bool CaptureCloseDevice(nint device);

			[DllImport(WinLibrary, EntryPoint = "alcCaptureStart", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
			public static extern void CaptureStart(nint device);

			[DllImport(WinLibrary, EntryPoint = "alcCaptureStop", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
			public static extern void CaptureStop(nint device);

			[DllImport(WinLibrary, EntryPoint = "alcCaptureSamples", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
			public static extern void CaptureSamples(nint device, [Out] short[] buffer, int samples);

			[DllImport(WinLibrary, EntryPoint = "alGetError", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
			public static extern int AlError();

			[DllImport(WinLibrary, EntryPoint = "alGenSources", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
			public static extern void GenSources(int count, [Out] int[] sources);

			[DllImport(WinLibrary, EntryPoint = "alDeleteSources", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
			public static extern void DeleteSources(int count, int[] sources);

			[DllImport(WinLibrary, EntryPoint = "alGenBuffers", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
			public static extern void GenBuffers(int count, [Out] int[] buffers);

			[DllImport(WinLibrary, EntryPoint = "alDeleteBuffers", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
			public static extern void DeleteBuffers(int count, int[] buffers);

			[DllImport(WinLibrary, EntryPoint = "alBufferData", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
			public static extern void BufferData(int buffer, int format, short[] data, int size, int frequency);

			[DllImport(WinLibrary, EntryPoint = "alSourceQueueBuffers", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
			public static extern void QueueBuffers(int source, int count, int[] buffers);

			[DllImport(WinLibrary, EntryPoint = "alSourceUnqueueBuffers", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
			public static extern void UnqueueBuffers(int source, int count, [Out] int[] buffers);

			[DllImport(WinLibrary, EntryPoint = "alSourcePlay", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
			public static extern void SourcePlay(int source);

			[DllImport(WinLibrary, EntryPoint = "alSourceStop", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
			public static extern void SourceStop(int source);

			[DllImport(WinLibrary, EntryPoint = "alGetSourcei", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
			public static extern void GetSourcei(int source, int param, out int value);

			[DllImport(WinLibrary, EntryPoint = "alSourcef", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
			public static extern void Sourcef(int source, int param, float value);

			[DllImport(WinLibrary, EntryPoint = "alSource3f", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
			public static extern void Source3f(int source, int param, float x, float y, float z);
		}

		/// <summary>
		/// Per-stream state: one OpenAL source, six buffer names and a parallel Free array. Queued
		/// is changed in step with Free, so Queued plus the number of free slots is always six.
		/// </summary>
		private sealed class Stream
		{
			public int Id;
			public int Source;
			public readonly int[] Buffers = new int[StreamBufferCount];
			public readonly bool[] Free = new bool[StreamBufferCount];
			public int Queued;
			/// <summary>
			/// Stays NaN until the first submit so that TrySubmit's gain comparison always applies
			/// the first gain it is given.
			/// </summary>
			public float LastGain = float.NaN;
			public long LastSubmitMs;
		}

		// ------------------------------------------------- RECORD_AUDIO (Android)

		private const int PermissionRequestCode = 21297;
		/// <summary>
		/// Permission string passed to CheckSelfPermission, RequestPermissions and the rationale
		/// query, and matched against the package's requested permissions.
		/// </summary>
		private const string RecordAudioPermission = "android.permission.RECORD_AUDIO";

		/// <summary>
		/// Reflection cache filled by ResolvePermissionObjects. m_activity holds the engine
		/// activity when one exists; otherwise it holds the application context, which only
		/// supports the permission check.
		/// </summary>
		private object m_activity;
		private MethodInfo m_checkPermission;
		private MethodInfo m_requestPermissions;
		private MethodInfo m_shouldShowRationale;
		private MethodInfo m_startActivity;
		/// <summary>
		/// Starts true and becomes false only when the package's requested permissions were read
		/// and lack RECORD_AUDIO, so a manifest that cannot be read never blocks a request.
		/// </summary>
		private bool m_permissionDeclared = true;
		private EventInfo m_permissionsEvent;
		private Delegate m_permissionsHandler;
		/// <summary>
		/// True only while this instance's handler is attached to PermissionsChanged;
		/// RequestPermission refuses to ask without it.
		/// </summary>
		private bool m_permissionsHooked;
		/// <summary>
		/// Set when the rationale method is missing or has thrown; permanent denial is then judged
		/// by counting requests.
		/// </summary>
		private bool m_rationaleBroken;
		private object m_packageManager;
		private MethodInfo m_getPackageInfo;
		private string m_packageName;
		/// <summary>
		/// Set by a result that was a denial and cleared by a grant; IsPermanentlyDenied returns
		/// false while it is unset.
		/// </summary>
		private bool m_permissionDeniedOnce;
		private int m_permissionRequestCount;
		/// <summary>
		/// Request and result handshake. RequestPermission sets the awaiting flag,
		/// OnPermissionsChanged clears it, stores the evaluated state and detail in the next fields
		/// and raises m_hasPermissionResult, and TryTakePermissionResult later consumes it.
		/// </summary>
		private bool m_awaitingPermissionResult;
		private bool m_hasPermissionResult;
		private VoicePermissionState m_permissionResultState;
		private string m_permissionResultDetail = string.Empty;
		/// <summary>
		/// Short text describing the latest permission step; many methods overwrite it, and it
		/// appears in Describe and in failure reasons.
		/// </summary>
		private string m_permissionDetail = "not-android";

		public bool IsPermissionRequired => m_android;

		/// <summary>
		/// Checks run in this order: non-Android needs nothing; unresolved activity methods give
		/// Unavailable; a 0 from CheckSelfPermission gives Granted; an undeclared permission gives
		/// Unavailable; no request yet gives Unknown; anything else is Denied or PermanentlyDenied.
		/// </summary>
		public VoicePermissionState QueryPermission(out string detail)
		{
			if (!m_android)
			{
				detail = "not-android";
				return VoicePermissionState.NotRequired;
			}
			if (!ResolvePermissionObjects() || m_checkPermission == null)
			{
				detail = m_permissionDetail;
				return VoicePermissionState.Unavailable;
			}
			// 0 is Android's granted value; CheckRecordAudio returns -1 on any failure, which
			// counts as not granted.
			if (CheckRecordAudio() == 0)
			{
				m_permissionDetail = "granted";
				detail = "granted";
				return VoicePermissionState.Granted;
			}
			if (!m_permissionDeclared)
			{
				detail = "android-record-audio-not-declared（需要把 RECORD_AUDIO 加进 APK 的 AndroidManifest.xml 并重新打包）";
				return VoicePermissionState.Unavailable;
			}
			if (m_permissionRequestCount == 0)
			{
				detail = "not-requested-yet";
				return VoicePermissionState.Unknown;
			}
			detail = DescribeDenied();
			return IsPermanentlyDenied() ? VoicePermissionState.PermanentlyDenied : VoicePermissionState.Denied;
		}

		/// <summary>
		/// Opens the system dialog and returns true once the call has gone out; the user's answer
		/// arrives later through OnPermissionsChanged and is not this method's result.
		/// </summary>
		public bool RequestPermission(out string reason)
		{
			reason = null;
			if (!m_android)
			{
				reason = "not-android";
				return false;
			}
			if (!ResolvePermissionObjects() || m_activity == null || m_requestPermissions == null)
			{
				reason = "android-activity-unavailable: " + m_permissionDetail;
				return false;
			}
			if (!m_permissionDeclared)
			{
				reason = "android-record-audio-not-declared（需要把 RECORD_AUDIO 加进 APK 的 AndroidManifest.xml 并重新打包）";
				return false;
			}
			if (!m_permissionsHooked)
			{
				// Never pop a dialog whose answer the mod cannot observe.
				reason = "android-permission-result-channel-unavailable: " + m_permissionDetail;
				return false;
			}
			// Only one request may be outstanding, so a repeat call before the answer arrives
			// returns false.
			if (m_awaitingPermissionResult)
			{
				reason = "android-permission-awaiting-result";
				return false;
			}
			try
			{
				// RequestPermissions(string[], int) is invoked with the single permission and this
				// class's request code, which OnPermissionsChanged uses to recognise its own
				// answer.
				m_requestPermissions.Invoke(m_activity, new object[] { new string[] { RecordAudioPermission }, PermissionRequestCode });
				// The request is marked as awaiting only after the invoke returned, so a call that
				// throws leaves no pending state.
				m_awaitingPermissionResult = true;
				m_permissionRequestCount++;
				m_permissionDetail = "requested-" + m_permissionRequestCount;
				ModLog.Info("[ZalneRex][voice] Called Activity.RequestPermissions(android.permission.RECORD_AUDIO, requestCode=" + PermissionRequestCode + ")；等待用户答复");
				return true;
			}
			catch (Exception ex)
			{
				reason = "android-request-permission-failed: " + ex.GetType().Name + " " + ex.Message;
				return false;
			}
		}

		/// <summary>EngineActivity.PermissionsChanged 事件 → 直接投影本状态机。不依赖帧 tick。</summary>
		private void OnPermissionsChanged(int requestCode)
		{
			// Results carrying any other request code are ignored.
			if (requestCode != PermissionRequestCode)
			{
				return;
			}
			// A result that arrives with no pending request is dropped, so an unexpected answer
			// cannot overwrite the stored state.
			if (!m_awaitingPermissionResult)
			{
				ModLog.Warn("[ZalneRex][voice] Received a record-permission result that was not awaited（requestCode=" + requestCode + "）→ 忽略");
				return;
			}
			m_awaitingPermissionResult = false;
			// The callback carries only the request code, so the permission is checked again here
			// to decide the outcome.
			m_permissionResultState = EvaluatePermissionResult(out string detail);
			m_permissionResultDetail = detail;
			m_hasPermissionResult = true;
			ModLog.Info("[ZalneRex][voice] Record permission result: " + m_permissionResultState + "（" + detail + "）");
		}

		/// <summary>
		/// One-shot mailbox: the stored result is returned once and the flag is cleared, so later
		/// calls return false until another result arrives.
		/// </summary>
		public bool TryTakePermissionResult(out VoicePermissionState state, out string detail)
		{
			if (!m_hasPermissionResult)
			{
				state = VoicePermissionState.Unknown;
				detail = null;
				return false;
			}
			m_hasPermissionResult = false;
			state = m_permissionResultState;
			detail = m_permissionResultDetail;
			return true;
		}

		/// <summary>
		/// A grant clears the denial flag. A denial sets it before IsPermanentlyDenied runs, so
		/// even the first denial counts as permanent when the rationale query returns false.
		/// </summary>
		private VoicePermissionState EvaluatePermissionResult(out string detail)
		{
			if (CheckRecordAudio() == 0)
			{
				m_permissionDeniedOnce = false;
				m_permissionDetail = "granted";
				detail = "granted";
				return VoicePermissionState.Granted;
			}
			detail = DescribeDenied();
			m_permissionDeniedOnce = true;
			return IsPermanentlyDenied() ? VoicePermissionState.PermanentlyDenied : VoicePermissionState.Denied;
		}

		private string DescribeDenied()
		{
			// Once the rationale query has failed or is missing, the text shows unknown instead of
			// calling the query again.
			string rationale = m_rationaleBroken ? "unknown" : (ShouldShowRationale() ? "true" : "false");
			string d = "android-record-audio-denied (rationale=" + rationale + ", requests=" + m_permissionRequestCount + ")";
			m_permissionDetail = d;
			return d;
		}

		/// <summary>
		/// After a denial, a false rationale is read as permanent denial. Without the rationale
		/// method, two or more requests count as permanent: the first denied request gives Denied,
		/// and a second denial gives PermanentlyDenied.
		/// </summary>
		private bool IsPermanentlyDenied()
		{
			if (!m_permissionDeniedOnce)
			{
				return false;
			}
			if (m_rationaleBroken)
			{
				// Platform didn't expose shouldShowRequestPermissionRationale: count requests.
				return m_permissionRequestCount >= 2;
			}
			return !ShouldShowRationale();
		}

		private bool ShouldShowRationale()
		{
			if (m_shouldShowRationale == null || m_activity == null)
			{
				return false;
			}
			try
			{
				// Any result that is not a boxed bool counts as false.
				object box = m_shouldShowRationale.Invoke(m_activity, new object[] { RecordAudioPermission });
				return box is bool flagged && flagged;
			}
			catch (Exception ex)
			{
				// A throwing call sets m_rationaleBroken, which disables further rationale queries
				// on this instance.
				m_rationaleBroken = true;
				m_permissionDetail = "rationale-failed: " + ex.GetType().Name + " " + ex.Message;
				return false;
			}
		}

		/// <summary>
		/// Builds an Intent for this package's app details settings screen entirely through
		/// reflection and starts it from the activity. The application-context fallback does not
		/// resolve StartActivity, so that path fails here.
		/// </summary>
		public bool OpenAppSettings(out string reason)
		{
			reason = null;
			if (!m_android)
			{
				reason = "not-android";
				return false;
			}
			if (!ResolvePermissionObjects() || m_activity == null || m_startActivity == null)
			{
				reason = "android-activity-unavailable: " + m_permissionDetail;
				return false;
			}
			// The package name is filled in by ResolvePackageDeclaration, so it is known only
			// after the activity path has run.
			if (string.IsNullOrEmpty(m_packageName))
			{
				reason = "android-package-name-unavailable";
				return false;
			}
			try
			{
				// Intent(Settings.ACTION_APPLICATION_DETAILS_SETTINGS, Uri.parse("package:" + pkg)).
				FieldInfo actionField = System.Type.GetType("Android.Provider.Settings, Mono.Android")?.GetField("ActionApplicationDetailsSettings", BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic);
				string action = actionField?.GetValue(null) as string;
				if (string.IsNullOrEmpty(action))
				{
					reason = "android-settings-action-unavailable（Android.Provider.Settings.ActionApplicationDetailsSettings 找不到）";
					return false;
				}
				System.Type intentClr = System.Type.GetType("Android.Content.Intent, Mono.Android");
				System.Type uriClr = System.Type.GetType("Android.Net.Uri, Mono.Android");
				ConstructorInfo intentCtor = intentClr?.GetConstructor(new System.Type[] { typeof(string) });
				MethodInfo parse = uriClr?.GetMethod("Parse", BindingFlags.Public | BindingFlags.Static, null, new System.Type[] { typeof(string) }, null);
				MethodInfo setData = intentClr?.GetMethod("SetData", new System.Type[] { uriClr });
				if (intentCtor == null || parse == null || setData == null)
				{
					reason = "android-settings-intent-unavailable（Intent / Uri 绑定缺失）";
					return false;
				}
				// Reflective form of new Intent(action).setData(Uri.parse("package:" + name)).
				object uri = parse.Invoke(null, new object[] { "package:" + m_packageName });
				object intent = intentCtor.Invoke(new object[] { action });
				setData.Invoke(intent, new object[] { uri });
				m_startActivity.Invoke(m_activity, new object[] { intent });
				ModLog.Info("[ZalneRex][voice] Opened the app settings page: " + action + " data=package:" + m_packageName);
				return true;
			}
			catch (Exception ex)
			{
				reason = "android-open-settings-failed: " + ex.GetType().Name + " " + ex.Message;
				return false;
			}
		}

		/// <summary>Resolve the Activity + check/request/rationale methods on the real CLR Activity.</summary>
		private bool ResolvePermissionObjects()
		{
			// Results are cached: once the check, request and start-activity methods are all
			// found, later calls return true without reflection. Until then every call tries the
			// engine's static activity field first and the application context second.
			if (!m_android)
			{
				return false;
			}
			if (m_checkPermission != null && m_requestPermissions != null && m_startActivity != null)
			{
				return true;
			}
			try
			{
				System.Type clr = System.Type.GetType("Engine.EngineActivity, Engine");
				object active = clr?.GetField("m_activity", BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic)?.GetValue(null);
				if (active != null)
				{
					m_activity = active;
					System.Type activityType = active.GetType();
					m_checkPermission = activityType.GetMethod("CheckSelfPermission", new System.Type[] { typeof(string) });
					m_requestPermissions = activityType.GetMethod("RequestPermissions", new System.Type[] { typeof(string[]), typeof(int) });
					m_shouldShowRationale = activityType.GetMethod("ShouldShowRequestPermissionRationale", new System.Type[] { typeof(string) });
					System.Type intentType = System.Type.GetType("Android.Content.Intent, Mono.Android");
					if (intentType != null)
					{
						m_startActivity = activityType.GetMethod("StartActivity", new System.Type[] { intentType });
					}
					// A missing rationale method switches IsPermanentlyDenied to request counting.
					m_rationaleBroken = m_shouldShowRationale == null;
					// The event is looked up on the engine activity type and attached for this
					// instance; TryHookPermissionsChanged returns early once hooked, so repeated
					// resolves do not subscribe twice.
					TryHookPermissionsChanged(clr, active);
					ResolvePackageDeclaration(activityType);
					m_permissionDetail = m_permissionDeclared ? "declared" : "not-declared";
					// This path succeeds with only check and request resolved; a missing
					// StartActivity leaves the cache incomplete, so the next call resolves again.
					return m_checkPermission != null && m_requestPermissions != null;
				}
				// Fallback when the engine has no activity: the application context can check the
				// permission but has no request method, so RequestPermission reports the activity
				// as unavailable.
				System.Type context = System.Type.GetType("Android.App.Application, Mono.Android");
				object appContext = context?.GetProperty("Context", BindingFlags.Public | BindingFlags.Static)?.GetValue(null);
				if (appContext != null)
				{
					m_activity = appContext;
					m_checkPermission = appContext.GetType().GetMethod("CheckSelfPermission", new System.Type[] { typeof(string) });
					m_permissionDetail = "application-context";
					return m_checkPermission != null;
				}
				m_permissionDetail = "engine-activity-null";
				return false;
			}
			catch (Exception ex)
			{
				m_permissionDetail = "resolve-failed: " + ex.GetType().Name + " " + ex.Message;
				return false;
			}
		}

		/// <summary>Subscribe to EngineActivity.PermissionsChanged once.</summary>
		private void TryHookPermissionsChanged(System.Type activityClr, object activity)
		{
			if (m_permissionsHooked)
			{
				return;
			}
			try
			{
				EventInfo evt = activityClr?.GetEvent("PermissionsChanged", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
				// Only an Action<int> event is accepted, matching OnPermissionsChanged; anything
				// else leaves m_permissionsHooked false, so RequestPermission will not show the
				// dialog.
				if (evt == null || evt.EventHandlerType != typeof(Action<int>))
				{
					ModLog.Warn("[ZalneRex][voice] EngineActivity.PermissionsChanged 不可用或签名不是 Action<int> → 收不到录音权限结果（Android 上无法打开语音；其它平台不受影响）");
					m_permissionDetail = "permissions-event-missing";
					return;
				}
				Action<int> handler = OnPermissionsChanged;
				evt.AddEventHandler(activity, handler);
				// The event and delegate are kept so UnhookPermissionsChanged can remove the same
				// handler instance.
				m_permissionsEvent = evt;
				m_permissionsHandler = handler;
				m_permissionsHooked = true;
			}
			catch (Exception ex)
			{
				ModLog.Warn("[ZalneRex][voice] Subscribed to EngineActivity.PermissionsChanged 失败：" + ex.GetType().Name + " " + ex.Message);
				m_permissionDetail = "permissions-hook-failed";
			}
		}

		private void UnhookPermissionsChanged()
		{
			if (!m_permissionsHooked)
			{
				return;
			}
			try
			{
				// A failed removal is logged, and the hooked flag is still cleared afterwards.
				m_permissionsEvent?.RemoveEventHandler(m_activity, m_permissionsHandler);
			}
			catch (Exception ex)
			{
				ModLog.Warn("[ZalneRex][voice] Failed to unsubscribe PermissionsChanged: " + ex.GetType().Name + " " + ex.Message);
			}
			m_permissionsHooked = false;
			m_permissionsHandler = null;
		}

		/// <summary>Reads whether the APK declares RECORD_AUDIO. If the declaration
		/// can't be read we don't claim "not declared" (no false deny).</summary>
		private void ResolvePackageDeclaration(System.Type activityClr)
		{
			try
			{
				PropertyInfo packageNameProp = activityClr.GetProperty("PackageName");
				PropertyInfo packageManagerProp = activityClr.GetProperty("PackageManager");
				m_packageName = packageNameProp?.GetValue(m_activity) as string;
				m_packageManager = packageManagerProp?.GetValue(m_activity);
				// Without a package manager or package name, the declaration stays assumed true.
				if (m_packageManager == null || string.IsNullOrEmpty(m_packageName))
				{
					return;
				}
				System.Type flagsType = System.Type.GetType("Android.Content.PM.PackageInfoFlags, Mono.Android");
				if (flagsType == null || !flagsType.IsEnum)
				{
					return;
				}
				// The flag value is parsed by name so no compile-time reference to Mono.Android is
				// needed.
				object permissionsFlag = System.Enum.Parse(flagsType, "Permissions");
				m_getPackageInfo = m_packageManager.GetType().GetMethod("GetPackageInfo", new System.Type[] { typeof(string), flagsType });
				if (m_getPackageInfo == null)
				{
					return;
				}
				object pkgInfo = m_getPackageInfo.Invoke(m_packageManager, new object[] { m_packageName, permissionsFlag });
				object requested = pkgInfo?.GetType().GetProperty("RequestedPermissions")?.GetValue(pkgInfo);
				// If the requested list cannot be read as a string array, the default stays; only
				// a readable list can set the flag to false.
				if (!(requested is string[] list))
				{
					return;
				}
				// Example: a list holding only INTERNET and CAMERA leaves the flag false, while
				// RECORD_AUDIO anywhere in the list sets it true; names are compared ordinally.
				m_permissionDeclared = false;
				for (int i = 0; i < list.Length; i++)
				{
					if (string.Equals(list[i], RecordAudioPermission, StringComparison.Ordinal))
					{
						m_permissionDeclared = true;
						break;
					}
				}
			}
			catch (Exception ex)
			{
				ModLog.Warn("[ZalneRex][voice] Failed to read the APK RequestedPermissions: " + ex.GetType().Name + " " + ex.Message);
			}
		}

		/// <summary>Call Activity.CheckSelfPermission("android.permission.RECORD_AUDIO") reflectively.</summary>
		private int CheckRecordAudio()
		{
			// Returns the raw CheckSelfPermission value, or -1 when nothing is resolved, the call
			// throws or the result is null; callers only test for 0.
			if (m_checkPermission == null || m_activity == null)
			{
				return -1;
			}
			try
			{
				object result = m_checkPermission.Invoke(m_activity, new object[] { RecordAudioPermission });
				// A boxed int is returned as is; any other non-null result, such as an enum value,
				// is converted to its integer value.
				return result is int state ? state : (result == null ? -1 : Convert.ToInt32(result, CultureInfo.InvariantCulture));
			}
			catch (Exception ex)
			{
				m_permissionDetail = "check-permission-failed: " + ex.GetType().Name + " " + ex.Message;
				return -1;
			}
		}
	}
}
