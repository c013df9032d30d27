/*
 * Holds a session's voice recordings, audio recordings and run records in three lists that the
 * constructor creates empty. AddRunRecord appends to RunRecords with no check, so duplicates are
 * kept.
 */
using System.Collections.Generic;

namespace BrireTo.SelmeVex.LDCommon.Legacy
{
    public class SessionLogInfo
    {
        public List<SoundRecord> VoiceData { get; set; }
        public List<SoundRecord> AudioData { get; set; }
        public List<SessionLog_t> RunRecords { get; set; }

        public SessionLogInfo()
        {
            VoiceData = new List<SoundRecord>();
            AudioData = new List<SoundRecord>();
            RunRecords = new List<SessionLog_t>();
        }

        public void AddRunRecord(SessionLog_t log)
        {
            RunRecords.Add(log);
        }
    }

    public class SoundRecord
    {
        public int Id { get; set; }
        public int Type { get; set; }
        public AudioFormat Format { get; set; }
        public int SampleRate { get; set; }
        /// <summary>
        /// The defaults are one channel and 16 bits per sample, the sample width that
        /// WaveAudio.PipeData copies.
        /// </summary>
        public int Channels { get; set; } = 1;
        public int NumBitsPerSample { get; set; } = 16;
        public int NumSamples { get; set; }
        public int PreRecord { get; set; }
        public float Gain { get; set; }
        public int DataOffset { get; set; }
        public int DataSize { get; set; }
        public byte[] Data { get; set; }
    }
}
