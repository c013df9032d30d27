using System.IO;
using System.Text;

namespace BrireTo.SelmeVex.LDCommon.Core
{
    public static class WaveAudio
    {
        public const int HeaderSize = 44;

        // The 44-byte RIFF/WAVE header of PCM data: RIFF chunk, 16-byte fmt chunk, data chunk header.
        public static void WriteHeader(BinaryWriter writer, int sampleRate, int channels, int bitsPerSample, int dataSize)
        {
            int blockAlign = channels * bitsPerSample / 8;
            writer.Write(Encoding.ASCII.GetBytes("RIFF"));
            writer.Write(HeaderSize - 8 + dataSize);
            writer.Write(Encoding.ASCII.GetBytes("WAVE"));
            writer.Write(Encoding.ASCII.GetBytes("fmt "));
            writer.Write(16);
            writer.Write((short)1);
            writer.Write((short)channels);
            writer.Write(sampleRate);
            writer.Write(sampleRate * blockAlign);
            writer.Write((short)blockAlign);
            writer.Write((short)bitsPerSample);
            writer.Write(Encoding.ASCII.GetBytes("data"));
            writer.Write(dataSize);
        }

        public static void ReadHeader(BinaryReader reader, out int sampleRate, out int channels, out int bitsPerSample, out int dataSize)
        {
            reader.ReadBytes(22);           // RIFF, size, WAVE, fmt, fmt size, format tag
            channels = reader.ReadInt16();
            sampleRate = reader.ReadInt32();
            reader.ReadBytes(6);            // byte rate, block align
            bitsPerSample = reader.ReadInt16();
            reader.ReadBytes(4);            // data
            dataSize = reader.ReadInt32();
        }

        // Copies numSamples 16-bit samples.
        public static void PipeData(BinaryReader reader, BinaryWriter writer, int numSamples)
        {
            writer.Write(reader.ReadBytes(numSamples * sizeof(short)));
            writer.Flush();
        }

        // The data may hold pre-record samples beyond numSamples, so the header counts all of it.
        public static MemoryStream Create(int sampleRate, int channels, int numSamples, int bitsPerSample, byte[] data)
        {
            var ms = new MemoryStream(HeaderSize + data.Length);
            var writer = new BinaryWriter(ms);
            WriteHeader(writer, sampleRate, channels, bitsPerSample, data.Length);
            writer.Write(data);
            writer.Flush();
            ms.Position = 0;
            return ms;
        }
    }
}
