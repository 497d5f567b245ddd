using System;
using System.IO;

/**
 * ALAC (Apple Lossless) frame decoder for the frames an AirTunes (RAOP) sender puts in each RTP packet.
 * The bitstream follows Apple's open ALAC specification: a frame is a list of channel elements
 * (SCE: one channel, CPE: a channel pair) ended by ID_END, each coded as adaptive Golomb-Rice
 * residuals through an adaptive FIR predictor, or as uncompressed "escape" samples.
 */
namespace mAlac {
    /// <summary>
    /// Decoder state: the stream parameters the sender announces and the per-channel work buffers.
    /// </summary>
    public class alac_file {
        internal int samplesize;
        internal int numchannels;
        internal int setinfo_max_samples_per_frame;
        internal int setinfo_rice_historymult;
        internal int setinfo_rice_initialhistory;
        internal int setinfo_rice_kmodifier;
        /// <summary>Announced by the sender; decoding does not need it.</summary>
        internal int setinfo_max_run;

        internal int[][] predicterror_buffer;
        internal int[][] outputsamples_buffer;
        internal int[][] extrabits_buffer;

        /// <summary>The frame being decoded and the read position in it, in bits.</summary>
        internal byte[] input_buffer;
        internal int input_bitpos;
    }

    public static class Module {
        private const int ID_SCE = 0;
        private const int ID_CPE = 1;
        private const int ID_END = 7;

        /**
         * @param {int} samplesize      bits per sample (16)
         * @param {int} numchannels
         * @param {int} samples_per_frame  frames in a packet whose header carries no sample count
         * @returns {alac_file}
         */
        public static alac_file create_alac(int samplesize, int numchannels, int samples_per_frame) {
            alac_file alac = new alac_file {
                samplesize = samplesize,
                numchannels = numchannels,
                setinfo_max_samples_per_frame = samples_per_frame,
                setinfo_rice_historymult = 40,
                setinfo_rice_initialhistory = 10,
                setinfo_rice_kmodifier = 14,
                setinfo_max_run = 255,
                predicterror_buffer = new int[numchannels][],
                outputsamples_buffer = new int[numchannels][],
                extrabits_buffer = new int[numchannels][]
            };
            for (int ch = 0; ch < numchannels; ch++) {
                alac.predicterror_buffer[ch] = new int[samples_per_frame];
                alac.outputsamples_buffer[ch] = new int[samples_per_frame];
                alac.extrabits_buffer[ch] = new int[samples_per_frame];
            }
            return alac;
        }

        /**
         * Decodes one ALAC frame to interleaved little-endian 16-bit PCM.
         * @param {alac_file} alac
         * @param {byte[]} inbuffer
         * @returns {byte[]}  decoded frames * channels * 2 bytes
         * @throws {InvalidDataException} the frame is truncated or malformed
         */
        public static byte[] decode_frame(alac_file alac, byte[] inbuffer) {
            alac.input_buffer = inbuffer;
            alac.input_bitpos = 0;
            try {
                int channel = 0, frames = 0;
                int tag;
                while ((tag = (int)readbits(alac, 3)) != ID_END) {
                    int channels = tag == ID_SCE ? 1 : tag == ID_CPE ? 2 : 0;
                    if (channels == 0) throw new InvalidDataException("unsupported ALAC element " + tag);
                    if (channel + channels > alac.numchannels) throw new InvalidDataException("ALAC frame has too many channels");
                    int n = decode_element(alac, channel, channels);
                    if (channel > 0 && n != frames) throw new InvalidDataException("ALAC elements differ in length");
                    frames = n;
                    channel += channels;
                }
                if (channel != alac.numchannels) throw new InvalidDataException("ALAC frame has too few channels");

                byte[] output = new byte[frames * alac.numchannels * 2];
                int o = 0;
                for (int i = 0; i < frames; i++) {
                    for (int ch = 0; ch < alac.numchannels; ch++) {
                        int sample = alac.outputsamples_buffer[ch][i];
                        output[o++] = (byte)sample;
                        output[o++] = (byte)(sample >> 8);
                    }
                }
                return output;
            } finally {
                alac.input_buffer = null;
            }
        }

        /// <summary>
        /// Decodes an SCE or CPE element (after its tag) into outputsamples_buffer[first..first+channels-1];
        /// returns its sample count.
        /// </summary>
        private static int decode_element(alac_file alac, int first, int channels) {
            readbits(alac, 4);  // element instance tag
            readbits(alac, 12); // unused
            bool hassize = readbits(alac, 1) != 0;
            int extrabits = (int)readbits(alac, 2) * 8; // low bytes of each sample sent uncoded
            bool isnotcompressed = readbits(alac, 1) != 0;

            int outputsamples = alac.setinfo_max_samples_per_frame;
            if (hassize) {
                uint size = readbits(alac, 32);
                if (size == 0 || size > (uint)outputsamples) throw new InvalidDataException("invalid ALAC sample count " + size);
                outputsamples = (int)size;
            }

            if (isnotcompressed) {
                for (int i = 0; i < outputsamples; i++) {
                    for (int ch = 0; ch < channels; ch++) {
                        alac.outputsamples_buffer[first + ch][i] = sign_extend((int)readbits(alac, alac.samplesize), alac.samplesize);
                    }
                }
                return outputsamples;
            }

            // Bits per residual sample: the side channel of a pair needs one more.
            int bps = alac.samplesize - extrabits + channels - 1;
            if (bps < 1) throw new InvalidDataException("invalid ALAC shift");
            int mixbits = (int)readbits(alac, 8);
            int mixres = (sbyte)readbits(alac, 8);
            if (channels == 2 && mixres != 0 && mixbits > 31) throw new InvalidDataException("invalid ALAC mix shift");

            int[] mode = new int[channels], quant = new int[channels], ricemodifier = new int[channels];
            short[][] coefs = new short[channels][];
            for (int ch = 0; ch < channels; ch++) {
                mode[ch] = (int)readbits(alac, 4);
                quant[ch] = (int)readbits(alac, 4);
                ricemodifier[ch] = (int)readbits(alac, 3);
                coefs[ch] = new short[readbits(alac, 5)];
                for (int j = 0; j < coefs[ch].Length; j++) {
                    coefs[ch][j] = (short)readbits(alac, 16);
                }
                if (quant[ch] == 0 && coefs[ch].Length > 0 && coefs[ch].Length < 31) throw new InvalidDataException("invalid ALAC prediction shift");
            }

            if (extrabits != 0) {
                for (int i = 0; i < outputsamples; i++) {
                    for (int ch = 0; ch < channels; ch++) {
                        alac.extrabits_buffer[first + ch][i] = (int)readbits(alac, extrabits);
                    }
                }
            }

            for (int ch = 0; ch < channels; ch++) {
                int[] error = alac.predicterror_buffer[first + ch];
                rice_decompress(alac, error, outputsamples, bps, ricemodifier[ch] * alac.setinfo_rice_historymult / 4);
                if (mode[ch] != 0) {
                    // Any mode but 0 first runs the first-order predictor over the residuals in place.
                    unpredict(error, error, outputsamples, bps, null, 31, 0);
                }
                unpredict(error, alac.outputsamples_buffer[first + ch], outputsamples, bps, coefs[ch], coefs[ch].Length, quant[ch]);
            }

            if (channels == 2 && mixres != 0) {
                int[] u = alac.outputsamples_buffer[first], v = alac.outputsamples_buffer[first + 1];
                for (int i = 0; i < outputsamples; i++) {
                    int left = u[i] + v[i] - ((mixres * v[i]) >> mixbits);
                    u[i] = left;
                    v[i] = left - v[i];
                }
            }

            if (extrabits != 0) {
                for (int ch = first; ch < first + channels; ch++) {
                    for (int i = 0; i < outputsamples; i++) {
                        alac.outputsamples_buffer[ch][i] = (alac.outputsamples_buffer[ch][i] << extrabits) | alac.extrabits_buffer[ch][i];
                    }
                }
            }
            return outputsamples;
        }

        /// <summary>
        /// Adaptive Golomb-Rice decode of n residuals: the parameter k follows a running mean ("history")
        /// of the values, and a low mean switches to coding the length of a run of zeros.
        /// </summary>
        private static void rice_decompress(alac_file alac, int[] output, int n, int bps, int historymult) {
            uint mult = (uint)historymult;
            uint history = (uint)alac.setinfo_rice_initialhistory;
            uint sign_modifier = 0;
            for (int i = 0; i < n; i++) {
                int k = Math.Min(log2((history >> 9) + 3), alac.setinfo_rice_kmodifier);
                uint x = read_scalar(alac, k, bps);
                uint value = x + sign_modifier;
                sign_modifier = 0;
                output[i] = (int)(value >> 1) ^ -(int)(value & 1);

                history = x > 0xffff ? 0xffff : history + value * mult - ((history * mult) >> 9);

                if (history < 128 && i + 1 < n) {
                    k = Math.Min(7 - log2(history) + (int)((history + 16) >> 6), alac.setinfo_rice_kmodifier);
                    uint run = read_scalar(alac, k, 16);
                    if (run >= (uint)(n - i)) throw new InvalidDataException("ALAC zero run past the end of the frame");
                    Array.Clear(output, i + 1, (int)run);
                    i += (int)run;
                    if (run < 0xffff) sign_modifier = 1;
                    history = 0;
                }
            }
        }

        /// <summary>
        /// One Rice-coded value with parameter k: a unary prefix q of up to 8 ones and a zero, then
        /// q * (2^k - 1) plus a k-bit remainder sent in k-1 bits when it is 0 or 1. Nine ones
        /// escape to the value in escapebits plain bits.
        /// </summary>
        private static uint read_scalar(alac_file alac, int k, int escapebits) {
            int q = 0;
            while (q < 9 && readbits(alac, 1) != 0) q++;
            if (q == 9) return readbits(alac, escapebits);

            uint x = (uint)((q << k) - q);
            uint high = readbits(alac, k - 1);
            if (high != 0) x += ((high << 1) | readbits(alac, 1)) - 1;
            return x;
        }

        /// <summary>
        /// Undoes the adaptive FIR prediction: output = error + prediction from the previous 'order'
        /// samples, with coefs[0] weighting the newest; after each sample the coefficients move by one
        /// step towards shrinking the error. Order 0 copies; order 31 is a plain running sum.
        /// </summary>
        private static void unpredict(int[] error, int[] output, int n, int bps, short[] coefs, int order, int quant) {
            output[0] = error[0];
            if (order == 0) {
                Array.Copy(error, 1, output, 1, n - 1);
                return;
            }
            int i = 1;
            for (; i < n && (order == 31 || i <= order); i++) {
                output[i] = sign_extend(output[i - 1] + error[i], bps);
            }
            for (; i < n; i++) {
                int top = output[i - order - 1];
                int sum = 0;
                for (int j = 0; j < order; j++) {
                    sum += coefs[j] * (output[i - 1 - j] - top);
                }
                int err = error[i];
                output[i] = sign_extend(top + err + ((sum + (1 << (quant - 1))) >> quant), bps);

                int sign = Math.Sign(err);
                for (int j = order - 1; j >= 0 && err * sign > 0; j--) {
                    int diff = top - output[i - 1 - j];
                    int step = Math.Sign(diff) * sign;
                    coefs[j] = (short)(coefs[j] - step);
                    err -= ((diff * step) >> quant) * (order - j);
                }
            }
        }

        private static int sign_extend(int value, int bits) {
            int shift = 32 - bits;
            return (value << shift) >> shift;
        }

        /// <summary>Floor of log2(v); -1 for 0.</summary>
        private static int log2(uint v) {
            int r = -1;
            for (; v != 0; v >>= 1) r++;
            return r;
        }

        /// <summary>Reads n (0..32) bits, most significant first.</summary>
        private static uint readbits(alac_file alac, int n) {
            if (n == 0) return 0;
            int pos = alac.input_bitpos;
            if (pos + n > alac.input_buffer.Length * 8) throw new InvalidDataException("truncated ALAC frame");
            int end = (pos + n + 7) >> 3;
            ulong bits = 0;
            for (int b = pos >> 3; b < end; b++) bits = (bits << 8) | alac.input_buffer[b];
            alac.input_bitpos = pos + n;
            return (uint)((bits >> (end * 8 - pos - n)) & (ulong.MaxValue >> (64 - n)));
        }
    }
}
