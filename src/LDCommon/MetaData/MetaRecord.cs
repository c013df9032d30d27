/*
 * Appends the record's metadata blocks as JSON to the end of a file, each behind a 20-byte header.
 * A manifest block follows that lists the tag, offset and length of each block. An 8-byte trailer
 * then lets the manifest be found from the file's end. Null blocks are skipped, and a block
 * written again replaces its old manifest entry. The manifest then points only at the newest copy,
 * while the older bytes stay in the file because nothing is truncated.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BrireTo.SelmeVex.LDCommon.Legacy;
using Newtonsoft.Json;

namespace BrireTo.SelmeVex.LDCommon.MetaData
{
    public class MetaRecord
    {
        // "MFST": this_prev of the manifest block and the marker in the file's last 8 bytes
        public const uint ManifestMarker = 1296454484;
        /// <summary>
        /// Five uint fields written by WriteBlock ahead of the JSON bytes.
        /// </summary>
        private const int HeaderSize = 20;

        public ManifestMetaBlock ManifestBlock { get; set; } = new ManifestMetaBlock();
        public GeneralMetaBlock GeneralBlock { get; set; }
        public EditBandMetaBlock EditBandBlock { get; set; }
        public ChartMetaBlock ChartBlock { get; set; }
        public SoundRecordMetaBlock SoundRecordBlock { get; set; }
        public bool IsModified { get; set; }

        public void AppendMetaBlocks(FileStream fs)
        {
            var blocks = new List<Tuple<BlockTag, object>>
            {
                Tuple.Create(BlockTag.GeneralMetaBlock_Tag, (object)GeneralBlock),
                Tuple.Create(BlockTag.EditBandsMetaBlock_Tag, (object)EditBandBlock),
                Tuple.Create(BlockTag.ChartMetaBlock_Tag, (object)ChartBlock),
                Tuple.Create(BlockTag.SoundRecordsMetaBlock_Tag, (object)SoundRecordBlock)
            };

            fs.Seek(0, SeekOrigin.End);
            // leaveOpen is true so that disposing the writer does not close the caller's
            // FileStream.
            using (var writer = new BinaryWriter(fs, Encoding.UTF8, true))
            {
                foreach (var block in blocks.Where(x => x.Item2 != null))
                {
                    // ToList takes a copy, so removing entries from BlockList does not change the
                    // sequence being enumerated.
                    foreach (var old in ManifestBlock.BlockList.Where(x => x.BlockTag == block.Item1).ToList())
                    {
                        ManifestBlock.BlockList.Remove(old);
                    }

                    long start = fs.Position;
                    uint length = WriteBlock(writer, block.Item1, 0u, JsonConvert.SerializeObject(block.Item2));
                    ManifestBlock.BlockList.Add(new MetaBlockInfo() { BlockTag = block.Item1, Offset = start, Length = length });
                }

                long manifestPos = fs.Position;
                // Set before serialising, so the manifest's own start position is stored inside
                // its JSON.
                ManifestBlock.NextMetaBlockPos = manifestPos;
                WriteBlock(writer, BlockTag.ManifestBlock_Tag, ManifestMarker, JsonConvert.SerializeObject(ManifestBlock));

                // Distance from the end of the 8-byte trailer back to the manifest, always
                // negative. For example, a manifest at 1000 that is 300 bytes long ends at 1300,
                // the trailer ends at 1308, and the offset is -308. If the trailer is the last
                // thing in the file, adding this offset to the file length gives the manifest's
                // start.
                int manifestOffset = (int)(manifestPos - (fs.Position + 2 * sizeof(int)));
                writer.Write(ManifestMarker);
                writer.Write(manifestOffset);
                writer.Flush();
            }
        }

        private static uint WriteBlock(BinaryWriter writer, BlockTag tag, uint thisPrev, string json)
        {
            byte[] data = Encoding.UTF8.GetBytes(json);
            // The stored length covers the header plus the UTF-8 JSON bytes, so the next block
            // starts at offset plus length.
            uint length = (uint)(HeaderSize + data.Length);

            // BlockHeader_t: length, this_prev, tag, records, ver
            writer.Write(length);
            writer.Write(thisPrev);
            writer.Write((uint)tag);
            // The records and version fields are always written as 1.
            writer.Write(1u);
            writer.Write(1u);
            writer.Write(data);
            return length;
        }
    }
}
