/*
 * Decodes a FLAC byte array into interleaved floats. Open skips an optional ID3v2 tag, checks the
 * fLaC marker and walks the metadata blocks, taking rate, channels, depth and length from
 * STREAMINFO. Stream then decodes one frame at a time into a float buffer: Read drains it, and
 * Seek reaches a sample by decoding from the start. NextFrame parses each frame header, calls
 * Subframe per channel (which calls Residual for predicted shapes), undoes stereo decorrelation
 * and scales to float, all through one Bits cursor. Exceptions from malformed data end the stream
 * instead of escaping.
 */
using System;
using System.Collections.Generic;

/// <summary>Decodes FLAC audio. CRCs are not computed, so corruption is not detected.
/// Handles the independent and stereo channel assignments, the constant, verbatim, fixed
/// and LPC subframes, and both rice residual methods.</summary>
public static class FlacDecoder
{
    /// <summary>Decodes the whole stream to interleaved samples.</summary>
    public static bool Decode( byte[] data, out float[] samples, out int channels
                              ,out int sampleRate )
    {
        // The outputs are assigned first so every failure path leaves them defined.
        samples    = null;
        channels   = 0;
        sampleRate = 0;
        Stream stream = Stream.Open( data );
        if ( stream == null ) return false;
        channels   = stream.Channels;
        sampleRate = stream.SampleRate;
        // TotalSamples counts per-channel samples, so it is multiplied by channels and capped at
        // 1073741823 to fit an int capacity; 0 means unknown and falls back to 1048576. For
        // example, one minute at 44100 Hz in stereo gives 5292000.
        List<float> all = new List<float>( stream.TotalSamples > 0
                                           ? (int)Math.Min( stream.TotalSamples * channels
                                                            ,1073741823L )
                                           : 1048576 );
        // Holds 4096 samples per channel, so each Read returns whole interleaved groups until the
        // stream ends.
        float[] buffer = new float[ 4096 * channels ];
        while ( true )
        {
            int n = stream.Read( buffer, 0, buffer.Length );
            if ( n == 0 ) break;
            for ( int i = 0; i < n; i++ ) all.Add( buffer[i] );
        }
        // A stream with no decodable frames counts as a failure, and samples stays null.
        if ( all.Count == 0 ) return false;
        samples = all.ToArray();
        return true;
    }

    /// <summary>A seekable view over one FLAC stream.</summary>
    public sealed class Stream
    {
        public int    Channels     { get; }
        public int    SampleRate   { get; }
        public long   TotalSamples { get; }

        private readonly byte[] data;
        private readonly int    firstFrame;
        /// <summary>
        /// Per-channel integer scratch, one slot for each of up to eight channels, grown to the
        /// block size on demand and reused across frames.
        /// </summary>
        private readonly int[][] channel = new int[8][];
        private readonly int    bitsPerSample;

        private Bits    bits;
        private bool    ended;
        /// <summary>
        /// The current frame, interleaved and scaled; frameLength is its valid length and frameRead
        /// how much of it Read or Seek has consumed.
        /// </summary>
        private float[] frame = new float[0];
        private int     frameLength;
        private int     frameRead;

        private Stream( byte[] data, int firstFrame, int channels, int sampleRate
                       ,int bitsPerSample, long totalSamples )
        {
            this.data          = data;
            this.firstFrame    = firstFrame;
            this.bitsPerSample = bitsPerSample;
            Channels           = channels;
            SampleRate         = sampleRate;
            TotalSamples       = totalSamples;
            // Rewind needs data and firstFrame, so it must run after they are assigned.
            Rewind();
        }

        /// <summary>Opens the stream, or returns null if the STREAMINFO block is unreadable.</summary>
        public static Stream Open( byte[] data )
        {
            int at = 0;
            // ID3v2 header.
            if ( data.Length >= 10 && data[0] == 'I' && data[1] == 'D' && data[2] == '3' )
            {
                // The ID3v2 size is syncsafe: 7 bits from each of four bytes, excluding the
                // 10-byte header. For example, bytes 00 00 02 01 give 2<<7|1 = 257, so at becomes
                // 267.
                at = 10 + ( ( data[6]&0x7F ) << 21 | ( data[7]&0x7F ) << 14
                           |( data[8]&0x7F ) <<  7 |   data[9]&0x7F );
            }
            if ( data.Length < at+4 || data[at]!='f' || data[at+1]!='L'
              || data[at+2]!='a' || data[at+3]!='C' ) return null;
            at += 4;

            int    sampleRate   = 0;
            int    channels     = 0;
            int    bitsPerSample= 0;
            long   totalSamples = 0;
            bool   last         = false;
            while ( !last )
            {
                // A metadata block header: last flag, type and a 24-bit length.
                if ( at+4 > data.Length ) return null;
                // The high bit marks the last metadata block, which ends the loop; type 0 is
                // STREAMINFO and the length is 24-bit big-endian.
                last = ( data[at]&0x80 ) != 0;
                int type   = data[at] & 0x7F;
                int length = ( data[at+1]<<16 ) | ( data[at+2]<<8 ) | data[at+3];
                at += 4;
                // A block that runs past the data makes the whole stream unreadable.
                if ( at+length > data.Length ) return null;
                if ( type == 0 )
                {
                    // STREAMINFO: rate/channels/depth/length are packed MSB-first.
                    Bits info = new Bits( data, at );
                    info.Read( 16 );                        // Minimum block size.
                    info.Read( 16 );                        // Maximum block size.
                    info.Read( 24 );                        // Minimum frame size.
                    info.Read( 24 );                        // Maximum frame size.
                    sampleRate    = (int)info.Read( 20 );
                    channels      = (int)info.Read(  3 ) + 1;
                    bitsPerSample = (int)info.Read(  5 ) + 1;
                    // The total is 36 bits wide, so the top 4 bits are shifted above the low 32.
                    totalSamples  = ( (long)info.Read( 4 ) << 32 ) | info.Read( 32 );
                }
                // Every block is skipped by its declared length, including STREAMINFO, whose
                // reader does not move at.
                at += length;
            }
            // Zero values here mean STREAMINFO was missing or declared no rate or channels.
            if ( sampleRate == 0 || channels == 0 ) return null;
            // at now points just past the last metadata block, where the first frame begins.
            return new Stream( data, at, channels, sampleRate, bitsPerSample, totalSamples );
        }

        /// <summary>Restarts from the beginning of the stream.</summary>
        public void Rewind()
        {
            // A fresh Bits also resets the bit offset within the byte to 0.
            bits        = new Bits( data, firstFrame );
            ended       = false;
            frameLength = frameRead = 0;
        }

        /// <summary>Decodes frames until the requested sample, leaving the stream so the
        /// next Read yields audio continuing from it.</summary>
        public void Seek( long p_sample )
        {
            Rewind();
            // The count is in interleaved floats. For example, sample 1000 in stereo skips 2000
            // values; with 4096-sample frames (8192 floats), the first frame gets frameRead 2000
            // and the next Read starts there.
            long skip = p_sample * Channels;
            while ( skip > 0 && NextFrame() )
            {
                // When skip exceeds a frame, frameRead equals frameLength, so the frame counts as
                // consumed and the loop decodes the next one; seeking past the end leaves the
                // stream ended.
                int intoFrame = (int)Math.Min( skip, frameLength );
                frameRead = intoFrame;
                skip -= intoFrame;
            }
        }

        /// <summary>Reads interleaved floats; returns the count written (0 once finished).</summary>
        public int Read( float[] buffer, int offset, int count )
        {
            int written = 0;
            while ( written < count )
            {
                // A drained frame is refilled; NextFrame resets frameRead to 0, and failure stops
                // with a short count.
                if ( frameRead == frameLength && !NextFrame() ) break;
                int take = Math.Min( count - written, frameLength - frameRead );
                Array.Copy( frame, frameRead, buffer, offset + written, take );
                frameRead += take;
                written   += take;
            }
            return written;
        }

        private bool NextFrame()
        {
            if ( ended ) return false;
            // Reads past the data raise IndexOutOfRangeException, and Subframe and Residual throw
            // InvalidOperationException; both end the stream while keeping frames already
            // returned.
            try
            {
                // Sync, blocking-strategy, block size, sample rate and channel layout.
                if ( bits.Position+2 >= data.Length || bits.Read( 14 ) != 0x3FFE )
                    return End();
                bits.Read( 2 );                             // Reserved bits.
                int         blockCode   = (int)bits.Read( 4 );
                int         rateCode    = (int)bits.Read( 4 );
                int         assignment  = (int)bits.Read( 4 );
                int         depthCode   = (int)bits.Read( 3 );
                bits.Read( 1 );                             // Reserved bit.

                // UTF-8-style coded frame number; unused when the whole stream is decoded.
                uint lead  = bits.Read( 8 );
                // The lead byte's high bits give the number of continuation bytes, as in UTF-8;
                // for example, 0xE3 is followed by two.
                int  extra = lead<0xC0?0 : lead<0xE0?1 : lead<0xF0?2 : lead<0xF8?3 : lead<0xFC?4 : 5;
                for ( int i = 0; i < extra; i++ ) bits.Read( 8 );

                // Code 1 gives 192, codes 2 to 5 give 576<<(n-2) (code 3 is 1152), and codes 8 to
                // 15 give 256<<(n-8) (code 12 is 4096). Codes 6 and 7 read a stored size minus one
                // after the frame number, so the read order matters. Code 0 gives 0 and ends the
                // stream at the check below.
                int blockSize = (int)( blockCode==1? 192u
                              : blockCode>=2&&blockCode<=5? 576u<<(blockCode-2)
                              : blockCode==6? bits.Read( 8 )+1u
                              : blockCode==7? bits.Read(16)+1u
                              : blockCode>=8? 256u<<(blockCode-8) : 0u );
                // The extra rate bits are skipped; the rate from STREAMINFO is used.
                if      ( rateCode == 12 ) bits.Read( 8 );
                else if ( rateCode == 13 || rateCode == 14 ) bits.Read( 16 );

                // Depth codes 0 and 3 fall back to the STREAMINFO depth.
                int bits2 = depthCode==1? 8 : depthCode==2? 12 : depthCode==4? 16
                           :depthCode==5? 20 : depthCode==6? 24 : depthCode==7? 32
                           : bitsPerSample;

                bits.Read( 8 );                             // CRC-8 of the frame header.
                if ( blockSize == 0 ) return End();

                // Decode each channel's subframe.
                int channels = assignment<8 ? assignment+1 : 2;
                // Assignments 0 to 7 mean 1 to 8 independent channels; any higher value means two
                // channels, decorrelated only for 8, 9 and 10.
                for ( int c = 0; c < channels; c++ )
                {
                    if ( channel[c] == null || channel[c].Length < blockSize )
                        channel[c] = new int[blockSize];
                    // In stereo modes the side channel is the one stored one bit deeper.
                    bool side = ( assignment==8 && c==1 ) || ( assignment==9 && c==0 )
                             || ( assignment==10 && c==1 );
                    // A side channel holds a difference of two channels, which needs one more bit:
                    // channel 1 for left/side and mid/side, and channel 0 for side/right.
                    Subframe( bits, channel[c], blockSize, side ? bits2+1 : bits2 );
                }

                // Subframes end at any bit, but the CRC-16 footer starts on a byte boundary.
                bits.Align();
                bits.Read( 16 );                            // CRC-16 of the frame.

                // Undo the inter-channel decorrelation.
                int[] left = channel[0], right = channel[1];
                // In mono frames the second array may be null; it is only touched for assignments
                // 8 to 10.
                for ( int i = 0; i < blockSize; i++ )
                {
                    switch ( assignment )
                    {
                    // Channel 1 holds left minus right, so right is left minus side; for example,
                    // left 100 and side 30 give right 70.
                    case 8 : right[i] = left[i] - right[i]; break;  // Left/side.
                    case 9 : left[i] = left[i] + right[i]; break;   // Right/side.
                    case 10:                                        // Mid/side.
                    {
                        // Mid was stored as (left+right)>>1, losing its low bit, which equals
                        // side's low bit, so m rebuilds left+right. For example, L=5 and R=2 store
                        // mid 3 and side 3, so m=7, left=(7+3)>>1=5 and right=(7-3)>>1=2.
                        long m = (long)left[i]<<1 | (long)( right[i] & 1 );
                        left[i]  = (int)( ( m + right[i] ) >> 1 );
                        right[i] = (int)( ( m - right[i] ) >> 1 );
                        break;
                    }
                    }
                }

                // Maps full scale at this depth to [-1, 1); at 16 bits it is 1/32768. The long
                // shift keeps 32-bit depth from overflowing.
                float scale = 1f / ( 1L << ( bits2-1 ) );
                // Every frame is laid out with the STREAMINFO channel count: channels the frame
                // lacks become 0, and extra channels are dropped.
                int   outCh = Math.Min( channels, Channels );
                frameLength = blockSize * Channels;
                if ( frame.Length < frameLength ) frame = new float[frameLength];
                int at = 0;
                for ( int i = 0; i < blockSize; i++ )
                    for ( int c = 0; c < Channels; c++ )
                        frame[at++] = c < outCh ? channel[c][i] * scale : 0f;
                frameRead = 0;
                return true;
            }
            catch ( IndexOutOfRangeException ) { return End(); }
            catch ( InvalidOperationException ) { return End(); }
        }

        /// <summary>
        /// Zeroing the counters makes Read return 0, and ended blocks further decoding until
        /// Rewind.
        /// </summary>
        private bool End() { ended = true; frameLength = frameRead = 0; return false; }
    }

    // A subframe is one channel's worth of the frame's samples in one of four shapes.
    private static void Subframe( Bits bits, int[] samples, int blockSize, int depth )
    {
        // A subframe header starts with a zero bit.
        if ( bits.Read( 1 ) != 0 ) throw new InvalidOperationException( "FLAC subframe padding" );
        // 0 is constant, 1 is verbatim, 8 to 12 are fixed predictors of order 0 to 4, and 32 and
        // up are LPC of order 1 to 32; anything else throws.
        int type = (int)bits.Read( 6 );
        int wasted = 0;
        // Wasted bits are stripped before decoding and shifted back at the end; for example, depth
        // 16 with 2 wasted bits decodes at 14 and then shifts left by 2.
        if ( bits.Read( 1 ) != 0 ) wasted = bits.Unary() + 1;
        depth -= wasted;
        // Signed reads at most 32 bits.
        if ( depth > 32 ) throw new InvalidOperationException( "FLAC sample depth" );

        if ( type == 0 )                                    // Constant.
        {
            int value = bits.Signed( depth );
            for ( int i = 0; i < blockSize; i++ ) samples[i] = value;
        }
        else if ( type == 1 )                               // Verbatim.
        {
            for ( int i = 0; i < blockSize; i++ ) samples[i] = bits.Signed( depth );
        }
        else if ( type >= 8 && type <= 12 )                 // Fixed predictor.
        {
            // Types 8 to 12 give orders 0 to 4.
            int order = type & 7;
            for ( int i = 0; i < order; i++ ) samples[i] = bits.Signed( depth );
            // Residual fills samples from index order onward, after the warm-up samples.
            Residual( bits, samples, blockSize, order );
            for ( int i = order; i < blockSize; i++ )
            {
                long d;
                // Each slot holds its residual, to which a polynomial prediction from earlier
                // samples is added; for example, order 2 with 10 and 12 before it and residual 1
                // gives 2*12-10+1=15. Order 0 adds nothing.
                switch ( order )
                {
                case 1: d =  samples[i-1];                                       break;
                case 2: d =  2L*samples[i-1] -    samples[i-2];                  break;
                case 3: d =  3L*samples[i-1] - 3L*samples[i-2] +    samples[i-3];   break;
                case 4: d =  4L*samples[i-1] - 6L*samples[i-2] + 4L*samples[i-3] -   samples[i-4];  break;
                default: d = 0;                                                  break;
                }
                samples[i] = (int)( d + samples[i] );
            }
        }
        else if ( type >= 32 )                              // LPC.
        {
            // Types 32 to 63 give orders 1 to 32.
            int order = ( type & 31 ) + 1;
            for ( int i = 0; i < order; i++ ) samples[i] = bits.Signed( depth );
            int precision = (int)bits.Read( 4 ) + 1;
            // A stored precision field of 15 (16 after adding one) is rejected.
            if ( precision == 16 ) throw new InvalidOperationException( "FLAC LPC precision" );
            int shift = bits.Signed( 5 );
            int[] coeff = new int[order];
            for ( int i = 0; i < order; i++ ) coeff[i] = bits.Signed( precision );
            Residual( bits, samples, blockSize, order );
            for ( int i = order; i < blockSize; i++ )
            {
                long sum = 0;
                // coeff[0] weights the most recent sample; long sums keep 32-bit products from
                // overflowing.
                for ( int j = 0; j < order; j++ ) sum += (long)coeff[j] * samples[i-1-j];
                samples[i] = (int)( ( sum >> shift ) + samples[i] );
            }
        }
        else throw new InvalidOperationException( "FLAC subframe type" );

        // Restores the low zero bits removed as wasted.
        if ( wasted > 0 )
            for ( int i = 0; i < blockSize; i++ ) samples[i] <<= wasted;
    }

    // The residual that the subframe's predictor did not capture, sent in rice-coded partitions.
    private static void Residual( Bits bits, int[] samples, int blockSize, int order )
    {
        // Method 0 uses 4-bit rice parameters with escape 15, and method 1 uses 5-bit parameters
        // with escape 31.
        uint    method    = bits.Read( 2 );
        if ( method > 1 ) throw new InvalidOperationException( "FLAC residual method" );
        int     paramBits = method == 0 ? 4 : 5;
        int     escape    = method == 0 ? 0xF : 0x1F;
        // There are 2^parts partitions of blockSize>>parts samples; the first has order fewer, for
        // the warm-up samples. For example, 4096 samples with parts 2 and order 2 gives 1022,
        // 1024, 1024 and 1024.
        int     parts     = (int)bits.Read( 4 );
        int     count     = 1 << parts;
        int     at        = order;
        for ( int part = 0; part < count; part++ )
        {
            int samplesInPart = ( blockSize >> parts ) - ( part == 0 ? order : 0 );
            int param = (int)bits.Read( paramBits );
            if ( param == escape )
            {
                // An escape partition stores its samples verbatim at a fixed width.
                int width = (int)bits.Read( 5 );
                for ( int i = 0; i < samplesInPart; i++ ) samples[at++] = bits.Signed( width );
            }
            else for ( int i = 0; i < samplesInPart; i++ )
            {
                // A rice code: a unary-coded high part, then the low bits.
                uint q = (uint)bits.Unary() << param | bits.Read( param );
                // Even q maps to q/2 and odd q to -(q/2)-1, so 13 becomes 6 ^ -1 = -7.
                samples[at++] = (int)( q>>1 ) ^ -(int)( q&1 );   // Zigzag-decoded.
            }
        }
    }

    // Reads FLAC's big-endian bit stream.
    private sealed class Bits
    {
        /// <summary>
        /// position is the byte index, and bit counts bits already consumed in that byte, from the
        /// most significant.
        /// </summary>
        private readonly byte[] data;
        private          int    position;
        private          int    bit;

        public Bits( byte[] data, int position )
        {
            this.data     = data;
            this.position = position;
        }

        public int Position { get { return position; } }

        /// <summary>
        /// Each pass takes what remains of the current byte, at most count bits, and appends it
        /// MSB-first; for example, with bit 5, Read(6) takes 3 bits here and 3 from the next byte.
        /// A count up to 32 fits the uint, and 0 returns 0 without moving.
        /// </summary>
        public uint Read( int count )
        {
            uint result = 0;
            while ( count > 0 )
            {
                int take = Math.Min( 8-bit, count );
                result = ( result<<take )
                       | ( (uint)( data[position]>>( 8-bit-take ) ) & ( ( 1u<<take )-1 ) );
                bit   += take;
                count -= take;
                if ( bit == 8 ) { bit = 0; position++; }
            }
            return result;
        }

        public int Signed( int count )
        {
            if ( count == 0 ) return 0;
            int x = 32 - count;
            // Shifting the field to the top and arithmetically back sign-extends it; for example,
            // 5 bits holding 30 give -2.
            return (int)Read( count ) << x >> x;
        }

        /// <summary>
        /// Consumed bits are shifted out of the current byte; a nonzero rest has its leading zeros
        /// counted, otherwise the rest is counted and the next byte tried. For example, byte 0x04
        /// with bit 3 counts 2. Running off the data throws IndexOutOfRangeException.
        /// </summary>
        public int Unary()          // Counts the 0 bits before the terminating 1.
        {
            int n = 0;
            for ( ;; )
            {
                int b = ( data[position] << bit ) & 0xFF;
                if ( b != 0 )
                {
                    while ( ( b & 0x80 ) == 0 ) { b <<= 1; n++; bit++; }
                    break;
                }
                n += 8-bit; bit = 0; position++;
            }
            // Consumes the terminating 1 bit.
            bit++;
            if ( bit == 8 ) { bit = 0; position++; }
            return n;
        }

        /// <summary>
        /// Skips the rest of a partly read byte; already aligned, it does nothing.
        /// </summary>
        public void Align()
        {
            if ( bit != 0 ) { bit = 0; position++; }
        }
    }
}
