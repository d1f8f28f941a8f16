/*
 * Decodes LHA "-lh5-" data: LZ77 matches over an 8 KB window, coded with static Huffman tables
 * rebuilt for each block. LzUnpack resets the shared state and repeatedly calls decode to fill
 * outbuf with up to 8192 bytes, copying each chunk out through DataOut. decode gets symbols from
 * decode_c, which reads a fresh block header and tables when a block ends, and distances from
 * decode_p. Bits arrive through fillbuf and getbits, which pull bytes via DataIn.
 */
using System;
using System.Runtime.CompilerServices;

class LZH
{
    const int BUFSIZE = 4096;	/* lha's read buffer size */

    /* huf.c */
    const byte CHAR_BIT = 8;
    const int UCHAR_MAX = 255;
    const int BITBUFSIZ = 16;

    const byte DICBIT = 13;
    /// <summary>
    /// DICSIZ is 8192, so window positions are masked with 0x1fff; NC is 509 symbols: 256 literals
    /// plus match lengths 3 to 255 (symbol minus 253).
    /// </summary>
    const uint DICSIZ = (1U << DICBIT);
    const int MAXMATCH = 256;
    const byte THRESHOLD = 3;
    const int NC = (UCHAR_MAX + MAXMATCH - THRESHOLD + 1);

    const byte CBIT = 9;
    const byte CODE_BIT = 16;

    const int NP = (DICBIT + 1);
    const int NT = (CODE_BIT + 3);

    const byte PBIT = 4;
    const byte TBIT = 5;
    const int NPT = NT;

    /// <summary>
    /// Set to 1 by a malformed table or too many code lengths; LzUnpack stops after the current
    /// chunk.
    /// </summary>
    private int with_error;

    /// <summary>
    /// bitbuf holds the next 16 unread bits and subbitbuf the current source byte, with bitcount of
    /// its bits unused. decode_j and decode_i carry a match cut off at a chunk end into the next
    /// decode call.
    /// </summary>
    private int fillbufsize, bitbuf, bitcount, subbitbuf, decode_j, blocksize;
    private uint fillbuf_i;
    private long decode_i;

    private int m_srcSize;	// how much of source (compressed) is left in buffer
    private int m_dstSize;	// how much of destination (unpacked data) is left in buffer
    private int m_inIndex;	// index in the source buffer
    private int m_outIndex;	// index in the destination buffer
    private byte[] m_in_buf;
    private byte[] m_out_buf;

    // copy given number of bytes from input to buffer
    private int DataIn(ref byte[] pBuffer, int nBytes)
    {
        int n = nBytes < this.m_srcSize ? nBytes : this.m_srcSize;
        if (n > 0)
        {
            for (int i = 0; i < n; ++i)
                pBuffer[i] = this.m_in_buf[this.m_inIndex++];	// copy from input buffer to output buffer (pBuffer)
            m_srcSize -= n;
        }

        return n;		// return how many bytes was copied to buffer 
    }

    // copy given number of bytes from the unpacked buffer to output buffer
    private int DataOut(ref byte[] pBuffer, int nBytes)
    {
        int n = nBytes < this.m_dstSize ? nBytes : this.m_dstSize;
        if (n > 0)
        {
            for (int i = 0; i < n; ++i)
                this.m_out_buf[this.m_outIndex++] = pBuffer[i];		// copy from buffer (pBuffer) to output buffer
            m_dstSize -= n;
        }

        return n;		// return how many bytes was copied from output buffer
    }

    /// <summary>
    /// Shifts n bits out of bitbuf and feeds new bits in at the bottom. Example: with bitcount 5
    /// and n = 3, the next 3 bits of subbitbuf enter and bitcount becomes 2. Once the source is
    /// exhausted, zero bytes are fed in.
    /// </summary>
    private void fillbuf(int n)
    {
        bitbuf = (bitbuf << n) & 0xffff;
        while (n > bitcount)
        {
            n -= bitcount;
            bitbuf |= subbitbuf << n;
            bitbuf &= 0xffff;
            if (fillbufsize == 0)
            {
                fillbuf_i = 0;
                fillbufsize = this.DataIn(ref buf, 4064);
            }
            if (fillbufsize != 0)
            {
                --fillbufsize;
                subbitbuf = buf[fillbuf_i++];
            }
            else
                subbitbuf = 0;
            bitcount = CHAR_BIT;
        }
        bitcount -= n;
        bitbuf |= subbitbuf >> bitcount;
        bitbuf &= 0xffff;
        return;
    }

    /// <summary>
    /// Returns the top n bits of bitbuf, then consumes them, e.g. n = 4 yields bitbuf &gt;&gt; 12.
    /// </summary>
    private int getbits(int n)
    {
        int x = bitbuf >> (BITBUFSIZ - n); fillbuf(n);
        return x;
    }

    /// <summary>
    /// outbuf is the 8 KB window decode writes into; left and right hold tree nodes for codes
    /// longer than a table's index width (12 bits for c_table, 8 for pt_table).
    /// </summary>
    private byte[] buf = new byte[4096];
    private byte[] outbuf = new byte[8 * 1024];
    private ushort[] left = new ushort[2 * NC - 1];
    private ushort[] right = new ushort[2 * NC - 1];
    private byte[] c_len = new byte[NC];
    private byte[] pt_len = new byte[NPT];
    private ushort[] c_table = new ushort[4096];
    private ushort[] pt_table = new ushort[256];

    /// <summary>
    /// Builds a canonical Huffman decoder from code lengths. It counts codes per length and gives
    /// each length a start code scaled to 16 bits. It rejects lengths over 16 and sets not summing
    /// to exactly 2^16; start[17] wraps to 0 only at 65536. Codes up to tablebits long fill
    /// weight[len] slots with the symbol. Longer ones walk the remaining bits through left/right
    /// nodes numbered from nchar up, so decoders walk while an entry is at least the symbol count.
    /// </summary>
    unsafe private int make_table(int nchar, ref byte[] bitlen, int tablebits, ref ushort[] table)
    {
        ushort[] count = new ushort[17],
                weight = new ushort[17],
                start = new ushort[18];

        for (int i = 1; i <= 16; i++) count[i] = 0;
        for (int i = 0; i < nchar; i++)
        {
            if (bitlen[i] > 16) return 1;
            ++count[bitlen[i]];
        }

        int total = 0;
        start[1] = 0;
        for (int i = 1; i <= 16; i++)
        {
            total += count[i] << (16 - i);
            start[i + 1] = (ushort)(start[i] + (count[i] << (16 - i)));
        }
        if (start[17] != 0 || total > (1 << 16)) return 1;

        uint jutbits = (uint)(BITBUFSIZ - tablebits);
        for (int i = 1; i <= tablebits; i++)
        {
            start[i] >>= (ushort)jutbits;
            weight[i] = (ushort)(1 << (tablebits - i));
        }
        for (int i = tablebits + 1; i <= BITBUFSIZ; i++)
        {
            weight[i] = (ushort)(1 << (BITBUFSIZ - i));
        }

        int firstUnused = start[tablebits + 1] >> (int)jutbits;

        if (firstUnused != 0)
        {
            int k = 1 << tablebits;
            while (firstUnused != k) table[firstUnused++] = 0;
        }

        uint avail = (uint)(nchar);
        // tpos is the bit just below the table index bits, e.g. bit 3 for a 12-bit table, and
        // steers each tree step.
        uint tpos = 1U << (15 - tablebits);
        for (ushort ch = 0; ch < nchar; ch++)
        {
            byte len = bitlen[ch];
            int k;

            if (len == 0) continue;
            k = start[len] + weight[len];
            if (len <= tablebits)
            {
                for (int i = start[len]; i < k; i++) table[i] = ch;
            }
            else
            {
                fixed (ushort* t = &table[0], l = &this.left[0], r = &this.right[0])
                {
                    ushort* p = t + (start[len] >> (int)jutbits);
                    uint code = start[len];
                    int j = len - tablebits;

                    while (j-- != 0)
                    {
                        if (*p == 0)
                        {
                            this.right[avail] = this.left[avail] = 0;
                            *p = (ushort)avail++;

                        }
                        p = (code & tpos) != 0 ? r + (*p) : l + (*p);
                        code <<= 1;
                    }
                    *p = (ushort)ch;
                }
            }
            start[len] = (ushort)k;
        }

        return 0;
    }

    /// <summary>
    /// Reads an nbit count, then that many lengths. Each length is 3 bits; a 7 grows by one per
    /// following 1 bit, e.g. 111 10 gives 8 and consumes 5 bits (c - 3). After i_special entries, 2
    /// bits add up to 3 zero lengths; -1 disables this. A zero count maps every lookup to one
    /// symbol.
    /// </summary>
    private void read_pt_len(int nn, int nbit, int i_special)
    {
        int n = getbits(nbit);
        if (n == 0)
        {
            int c = getbits(nbit);
            for (int i = 0; i < nn; i++) pt_len[i] = 0;
            for (int i = 0; i < 256; i++) pt_table[i] = (ushort)c;
        }
        else
        {
            int i = 0;
            while (i < n)
            {
                if (i >= NPT) { with_error = 1; break; }
                int c = bitbuf >> (BITBUFSIZ - 3);

                if (c == 7)
                {                      /*  (1 << (BITBUFSIZ-4)) */
                    uint mask = 1U << (BITBUFSIZ - 4);
                    while ((mask & bitbuf) != 0) { mask >>= 1; c++; }
                }
                fillbuf((c < 7) ? 3 : (c - 3));                /* lha 1.14 3/30/91 */
                pt_len[i++] = (byte)c;
                if (i == i_special)
                {
                    c = getbits(2);
                    while (--c >= 0 && i < nn) { pt_len[i++] = 0; }
                }
            }
            while (i < nn) pt_len[i++] = 0;
            if (make_table(nn, ref pt_len, 8, ref pt_table) != 0) with_error = 1;
        }
    }

    /// <summary>
    /// Reads the 509 literal/length code lengths via the pt table: 0 means one zero, 1 means 3 to
    /// 18 zeros, 2 means 20 to 531 zeros, any other c means length c - 2.
    /// </summary>
    private void read_c_len()
    {
        int n = getbits(CBIT);
        if (n == 0)
        {
            int c = getbits(CBIT);
            for (int i = 0; i < NC; i++)
                c_len[i] = 0;
            for (int i = 0; i < 4096; i++)
                c_table[i] = (ushort)c;
        }
        else
        {
            int i = 0;
            while (i < n)
            {
                if (i >= NC) { with_error = 1; break; }
                int c = pt_table[bitbuf >> (BITBUFSIZ - 8)];
                if (c >= NT)
                {
                    uint mask = 1U << (BITBUFSIZ - 1 - 8);
                    do
                    {
                        c = ((bitbuf & mask) != 0) ? right[c] : left[c];
                        mask >>= 1;
                    } while (c >= NT);
                }
                fillbuf(pt_len[c]);
                if (c <= 2)
                {
                    switch (c)
                    {
                        case 0: c = 1; break;
                        case 1: c = getbits(4) + 3; break;
                        case 2: c = getbits(CBIT) + 20; break;
                    }
                    while (--c >= 0 && i < NC)
                        c_len[i++] = 0;
                }
                else
                    c_len[i++] = (byte)(c - 2);
            }

            while (i < NC)
                c_len[i++] = 0;

            if (make_table(NC, ref c_len, 12, ref c_table) != 0) with_error = 1;

        }
    }

    /// <summary>
    /// The block header starts with a 16-bit symbol count; when it reaches zero a new header is
    /// read. Lookups use the top 12 bits, then walk the tree from bit 3.
    /// </summary>
    private int decode_c()
    {
        if (blocksize == 0)
        { /* read block head */
            blocksize = getbits(BITBUFSIZ); /* read block blocksize */
            read_pt_len(NT, TBIT, 3);
            read_c_len();
            read_pt_len(NP, PBIT, -1);
        }
        --blocksize;
        int j = c_table[bitbuf >> 4];
        if (j >= NC)
        {
            uint mask = 1U << (BITBUFSIZ - 1 - 12);
            do
            {
                j = ((bitbuf & mask) != 0) ? right[j] : left[j];
                mask >>= 1;
            } while (j >= NC);
        }
        fillbuf(c_len[j]);
        return j;
    }

    /// <summary>
    /// Position code 0 gives distance 0; any other j gives 2^(j-1) plus j-1 extra bits, e.g. j = 5
    /// gives 16 to 31.
    /// </summary>
    private ushort decode_p()
    {
        ushort j = pt_table[bitbuf >> (BITBUFSIZ - 8)];
        if (j >= NP)
        {
            uint mask = 1U << (BITBUFSIZ - 1 - 8);
            do
            {
                j = ((bitbuf & mask) != 0) ? right[j] : left[j];
                mask >>= 1;
            } while (j >= NP);
        }
        fillbuf(pt_len[j]);
        if (j != 0)
        {
            j--;
            j = (ushort)((1 << j) + getbits(j));
        }
        return j;
    }

    /// <summary>
    /// Finishes any carried-over match, then emits literals (0 to 255) or copies c - 253 bytes from
    /// (r - distance - 1) mod 8192. r restarts at 0 each call; every chunk but the last is exactly
    /// 8192 bytes, so window offsets stay aligned.
    /// </summary>
    private void decode(uint count, ref byte[] buffer)
    {
        int r = 0;

        while (decode_j-- > 0)
        {   /* decode_j > = 0 */
            buffer[r] = buffer[decode_i];
            decode_i = (decode_i + 1) & 0x1fff;
            if (++r == count) return;
        }
        for (; ; )
        {
            int c = this.decode_c();
            if (c <= UCHAR_MAX)
            {
                buffer[r++] = (byte)c;
                if (r == count) return;
            }
            else
            {
                decode_j = c - (UCHAR_MAX + 1 - THRESHOLD);
                decode_i = (r - this.decode_p() - 1) & 0x1fff;	/* globals r:<0x2000 */
                while (--decode_j >= 0)
                {
                    buffer[r] = buffer[decode_i];
                    decode_i = (decode_i + 1) & 0x1fff;
                    if (++r == count) return;
                }
            }
        }
    }

    /// <summary>
    /// Returns true only if no table error occurred. Source size is clamped to bytes after in_index
    /// and output to out_buf's length, so DataOut stays inside the caller's array. The 16-bit
    /// priming must precede the first decode.
    /// </summary>
    public bool LzUnpack(ref byte[] in_buf, int in_index, int srcSize, ref byte[] out_buf, int dstSize)
    {
        this.with_error = 0;
        if (dstSize < srcSize)
            dstSize = srcSize;
        this.m_inIndex = in_index; this.m_outIndex = 0;
        this.m_srcSize = Math.Max(0, Math.Min(srcSize, in_buf.Length - in_index));
        this.m_dstSize = Math.Min(dstSize, out_buf.Length);
        this.m_in_buf = in_buf;
        this.m_out_buf = out_buf;

        this.bitbuf = this.subbitbuf = this.bitcount = this.fillbufsize = 0;
        this.decode_i = 0;
        this.blocksize = this.decode_j = 0;

        this.fillbuf(BITBUFSIZ);
        long remainingBytes = dstSize;

        while (remainingBytes > 0)
        {
            uint count = (uint)((remainingBytes > DICSIZ) ? DICSIZ : remainingBytes);
            this.decode(count, ref this.outbuf);
            if (with_error > 0)
                break;

            DataOut(ref this.outbuf, (int)count);
            remainingBytes -= count;
            if (with_error > 0)
                break;
        }

        return with_error == 0;
    }
}
