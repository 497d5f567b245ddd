/*
 * Declares the callbacks raised by the RTP connections: a control connection's play timestamp with
 * its time, a timing connection's delta, and an audio connection's new sequence numbers with the
 * missing range or its old ones.
 */
using System;
using AirfoilServer.AirTunes.RTP;
using AirfoilServer.ApplicationSupport;

namespace AirfoilServer.AirTunes.RTP {
	internal delegate void PlayTimestampTimeEventHandler(AFSRTPControlConnection sender,
		ulong timestamp,
		TimeSpan atTime);
	internal delegate void TimingDeltaEventHandler(AFSRTPTimingConnection connection, double delta);
}

namespace AirfoilServer.AirTunes.RTP.Audio {
	internal delegate void ReceivedNewSequenceNumberEventHandler(AFSRTPAudioConnection sender,
		ushort seqNum, AFSRTPResendRange missingSequenceRange);
	internal delegate void ReceivedOldSequenceNumberEventHandler(AFSRTPAudioConnection sender, ushort seqNum);
}
