using mAlac;

namespace AirfoilServer.AirTunes.RTP.Audio {
	/// <summary>
	/// Turns a packet's payload into 16-bit stereo PCM: AES-128-CBC decryption when the session
	/// announced a key, then ALAC.
	/// </summary>
	class AFSAudioDecoder {
		Alac mAlac;
		byte[] mKey;
		byte[] mIV;

		public AFSAudioDecoder(int framesPerPacket) {
			mAlac = new Alac(16, 2, framesPerPacket);
		}

		/// <summary>
		/// A null key leaves the payload unencrypted.
		/// </summary>
		public void SetKey(byte[] key, byte[] iv) {
			mKey = key;
			mIV = iv;
		}

		public byte[] Decode(byte[] payload) {
			if (mKey != null) {
				payload = Decrypter.Decrypt(payload, mKey, mIV);
			}
			return mAlac.DecodeFrame(payload);
		}
	}
}
