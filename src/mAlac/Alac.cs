using System;

/**
 * @type mAlac.Alac
 * @implements System.IDisposable
 */
namespace mAlac {
    public class Alac : IDisposable {
        /// <summary>
        /// Decoder state made once in the constructor and passed to every decode_frame call.
        /// </summary>
        private alac_file mAlacFile;
        private int mSamplesPerFrame;
        /// <summary>
        /// Bytes per sample across all channels, integer division first, so 16-bit stereo gives
        /// 2*2=4 and 20-bit mono truncates to 2.
        /// </summary>
        private int mBytesPerSample;

        /**
         * @param {int} samplesize
         * @param {int} numchannels
         * @param {int} samples_per_frame
         */
        public Alac(int samplesize, int numchannels, int samples_per_frame) {
            /** @type int */
            this.mSamplesPerFrame = samples_per_frame;
            /** @type int */
            this.mBytesPerSample = samplesize / 8 * numchannels;
            /** @type alac_file */
            this.mAlacFile = Module.create_alac(samplesize, numchannels, samples_per_frame);
        }

        /**
         * @param {byte[]} inBuffer
         * @returns {byte[]}
         */
        public byte[] DecodeFrame(byte[] inBuffer) {
            /** @type byte[] */
            return Module.decode_frame(this.mAlacFile, inBuffer);
        }

        /**
         * @param {bool} disposing
         */
        protected virtual void Dispose(bool disposing) {
        }

        public void Dispose() {
            // Subclasses release their resources by overriding Dispose(bool).
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
