#!/bin/sh
# Regenerates the fixtures in this directory (needs ffmpeg, ffprobe, python3, openssl):
#   tone.wav / tone.frames    1002.27 Hz sine (1000 cycles in 44000 frames) at -6 dBFS, 44100 Hz 16-bit stereo
#   mixed.wav / mixed.frames  correlated stereo, full-scale white noise, silence, a sweep; 22000 frames
# A .frames file holds the ALAC frames in order, each as a 2-byte big-endian length and the frame's bytes.
#
# ffmpeg's ALAC encoder always uses frame_size 4096 (it ignores -frame_size), so each 352-frame chunk is
# encoded on its own. A chunk shorter than 4096 comes out as one frame with the has-size flag and a 32-bit
# sample count; for full 352-frame chunks the flag is cleared and the count dropped, which gives the frame
# an encoder running with frame_size 352 writes. Only a short last chunk keeps the flag.
set -e
cd "$(dirname "$0")"

ffmpeg -hide_banner -loglevel error -y -f lavfi \
    -i 'aevalsrc=0.5*sin(2*PI*1000*n/44000)|0.5*sin(2*PI*1000*n/44000):s=44100' \
    -af atrim=end_sample=44000 -c:a pcm_s16le -fflags +bitexact -map_metadata -1 tone.wav

python3 - <<'PY'
import math, random, struct, wave
rnd = random.Random(352)
clip = lambda v: max(-32768, min(32767, int(round(v))))
frames = []
for n in range(22000):
    t = n / 44100.0
    if n < 8800:      # correlated channels: the encoder mixes them
        l = 14000 * math.sin(2 * math.pi * 440 * t) + 2000 * math.sin(2 * math.pi * 5000 * t)
        r = 12000 * math.sin(2 * math.pi * 440 * t + 0.1) + 2000 * math.sin(2 * math.pi * 5000 * t)
    elif n < 12320:   # full-scale white noise: the encoder writes uncompressed escape frames
        l, r = rnd.randint(-32768, 32767), rnd.randint(-32768, 32767)
    elif n < 15840:   # silence: zero runs
        l = r = 0
    else:             # a decaying sweep, the right channel a quieter copy with a little noise
        l = 20000 * math.exp(-8 * t) * math.sin(2 * math.pi * (200 + 4000 * t) * t)
        r = 0.8 * l + rnd.randint(-300, 300)
    frames.append(struct.pack('<hh', clip(l), clip(r)))
with wave.open('mixed.wav', 'wb') as w:
    w.setnchannels(2); w.setsampwidth(2); w.setframerate(44100)
    w.writeframes(b''.join(frames))
PY

python3 - <<'PY'
import os, subprocess, tempfile, wave
for name in ('tone', 'mixed'):
    with wave.open(name + '.wav') as w:
        total = w.getnframes()
    out = bytearray()
    with tempfile.TemporaryDirectory() as tmp:
        caf = os.path.join(tmp, 'chunk.caf')
        for start in range(0, total, 352):
            end = min(start + 352, total)
            subprocess.run(['ffmpeg', '-hide_banner', '-loglevel', 'error', '-y', '-i', name + '.wav',
                            '-af', 'atrim=start_sample=%d:end_sample=%d' % (start, end),
                            '-c:a', 'alac', caf], check=True)
            probe = subprocess.run(['ffprobe', '-v', 'error', '-show_entries', 'packet=pos,size',
                                    '-of', 'default=nw=1', caf], check=True, capture_output=True, text=True)
            packet = dict(line.split('=') for line in probe.stdout.split())
            pos, size = int(packet['pos']), int(packet['size'])
            frame = open(caf, 'rb').read()[pos:pos + size]
            if end - start == 352:
                # Bits 0-22: element tag, instance tag, 12 unused bits, has-size (bit 19), 2 shift bits,
                # escape flag; bits 23-54: sample count. Clear has-size and remove the count.
                bits = len(frame) * 8
                v = int.from_bytes(frame, 'big')
                assert (v >> (bits - 20)) & 1 and (v >> (bits - 55)) & 0xffffffff == 352
                head = (v >> (bits - 23)) & ~(1 << 3)
                v = (head << (bits - 55)) | (v & ((1 << (bits - 55)) - 1))
                frame = v.to_bytes(len(frame) - 4, 'big')
            out += len(frame).to_bytes(2, 'big') + frame
    open(name + '.frames', 'wb').write(out)
PY

# update.pfx: a self-signed certificate for www.symeza.net with its key, no password, in the PKCS#12 ciphers
# that Mono reads; the update test's proxy serves it over TLS.
openssl req -x509 -newkey rsa:2048 -nodes -days 36500 -subj /CN=www.symeza.net -keyout update.key -out update.crt 2>/dev/null
openssl pkcs12 -export -in update.crt -inkey update.key -out update.pfx -passout pass: -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1
rm update.key update.crt
