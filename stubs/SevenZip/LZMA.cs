// Stand-in for the LZMA SDK's CoderPropID, ICodeProgress and LZMA Encoder/Decoder: the coding is handed on to
// SharpCompress's LzmaStream (lc/lp/pb and match finder are its fixed 3/0/2 and bt4, as src asks).
using System;
using System.IO;
using System.Threading;
using SharpCompress.Compressors.LZMA;

namespace SevenZip
{
    public enum CoderPropID
    {
        DictionarySize,
        PosStateBits,
        LitContextBits,
        LitPosBits,
        Algorithm,
        NumFastBytes,
        MatchFinder,
        EndMarker
    }

    // src always passes null progress.
    public interface ICodeProgress { }
}

namespace SevenZip.Compression.LZMA
{
    static class Chunks
    {
        // Copies up to size bytes (all when size < 0), if asked yielding the CPU between chunks.
        internal static void Copy(Stream from, Stream to, long size, bool sleep)
        {
            byte[] buf = new byte[1 << 16];
            long done = 0;
            int n;
            while ((size < 0 || done < size) && (n = from.Read(buf, 0, size < 0 ? buf.Length : (int)Math.Min(buf.Length, size - done))) > 0)
            {
                to.Write(buf, 0, n);
                done += n;
                if (sleep) Thread.Sleep(1);
            }
        }
    }

    public class Encoder
    {
        int m_dictionarySize = 1 << 22;
        int m_numFastBytes = 32;
        bool m_endMarker;

        public void SetCoderProperties(CoderPropID[] propIDs, object[] properties)
        {
            for (int i = 0; i < propIDs.Length; i++)
            {
                // Only dictionary size, fast bytes and end marker are used, unchecked; the SDK's
                // encoder also applies the other IDs and rejects invalid values.
                if (propIDs[i] == CoderPropID.DictionarySize) m_dictionarySize = (int)properties[i];
                else if (propIDs[i] == CoderPropID.NumFastBytes) m_numFastBytes = (int)properties[i];
                else if (propIDs[i] == CoderPropID.EndMarker) m_endMarker = (bool)properties[i];
            }
        }

        public void WriteCoderProperties(Stream outStream)
        {
            byte[] props = { (2 * 5 + 0) * 9 + 3, 0, 0, 0, 0 };
            BitConverter.TryWriteBytes(new Span<byte>(props, 1, 4), m_dictionarySize);
            outStream.Write(props, 0, 5);
        }

        public void Code(Stream inStream, Stream outStream, long inSize, long outSize, ICodeProgress progress, bool sleep)
        {
            using (LzmaStream lzma = new LzmaStream(new LzmaEncoderProperties(m_endMarker, m_dictionarySize, m_numFastBytes), false, outStream))
                Chunks.Copy(inStream, lzma, inSize, sleep);
        }
    }

    public class Decoder
    {
        byte[] m_properties;

        public void SetDecoderProperties(byte[] properties)
        {
            m_properties = (byte[])properties.Clone();
        }

        public void Code(Stream inStream, Stream outStream, long inSize, long outSize, ICodeProgress progress, bool sleep)
        {
            using (LzmaStream lzma = new LzmaStream(m_properties, inStream, inSize, outSize))
                Chunks.Copy(lzma, outStream, outSize, sleep);
        }
    }
}
