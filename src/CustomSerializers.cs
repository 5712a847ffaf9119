/*
 * Hand-written serializers for the radio's five broadcast types. Each Write is paired with a Read
 * that takes the same fields in the same order, so changing one side alone misreads every later
 * field. The upload and play chunk messages share one layout: track id, chunk index, total chunks,
 * then a size-prefixed byte array.
 */
using FishNet.Serializing;

namespace CustomRadioFramework
{
    /// <summary>
    /// Writes and reads the radio's broadcasts field by field, in declaration order; a null byte
    /// array or id list stays null.
    /// </summary>
    public static class CustomSerializers
    {
        public static void WriteUploadChunk(Writer writer, RadioUploadChunkMsg msg)
        {
            writer.WriteInt32(msg.trackId);
            writer.WriteInt32(msg.chunkIndex);
            writer.WriteInt32(msg.totalChunks);
            writer.WriteBytesAndSize(msg.data);
        }

        /// <summary>
        /// Object initializers run in the order written, so the fields are read in the same order
        /// WriteUploadChunk wrote them.
        /// </summary>
        public static RadioUploadChunkMsg ReadUploadChunk(Reader reader) => new RadioUploadChunkMsg { trackId = reader.ReadInt32(), chunkIndex = reader.ReadInt32(), totalChunks = reader.ReadInt32(), data = reader.ReadBytesAndSizeAllocated() };

        public static void WritePlayChunk(Writer writer, RadioPlayChunkMsg msg)
        {
            writer.WriteInt32(msg.trackId);
            writer.WriteInt32(msg.chunkIndex);
            writer.WriteInt32(msg.totalChunks);
            writer.WriteBytesAndSize(msg.data);
        }

        public static RadioPlayChunkMsg ReadPlayChunk(Reader reader) => new RadioPlayChunkMsg { trackId = reader.ReadInt32(), chunkIndex = reader.ReadInt32(), totalChunks = reader.ReadInt32(), data = reader.ReadBytesAndSizeAllocated() };

        public static void WriteControl(Writer writer, RadioControlMsg msg)
        {
            writer.WriteBoolean(msg.isPaused);
            writer.WriteSingle(msg.timePosition);
        }

        public static RadioControlMsg ReadControl(Reader reader) => new RadioControlMsg { isPaused = reader.ReadBoolean(), timePosition = reader.ReadSingle() };

        public static void WriteVolume(Writer writer, RadioVolumeMsg msg) => writer.WriteSingle(msg.volume);

        public static RadioVolumeMsg ReadVolume(Reader reader) => new RadioVolumeMsg { volume = reader.ReadSingle() };

        public static void WriteSyncRoles(Writer writer, SyncRolesMsg msg)
        {
            // A null list is sent as count -1, apart from an empty list, which sends 0; for
            // example, {3, 7} writes 2, 3, 7.
            writer.WriteInt32(msg.modIds == null ? -1 : msg.modIds.Length);
            if (msg.modIds == null) return;
            foreach (int id in msg.modIds) writer.WriteInt32(id);
        }

        public static SyncRolesMsg ReadSyncRoles(Reader reader)
        {
            int count = reader.ReadInt32();
            // Any negative count reads back as null, so null survives the round trip.
            if (count < 0) return new SyncRolesMsg { modIds = null };
            int[] modIds = new int[count];
            for (int i = 0; i < count; i++) modIds[i] = reader.ReadInt32();
            return new SyncRolesMsg { modIds = modIds };
        }
    }
}
