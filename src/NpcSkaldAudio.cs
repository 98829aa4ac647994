/*
 * Loads the embedded Skald music WAV into normalized float samples, and reports when an audio
 * GameObject is disabled or destroyed. Load copies the manifest resource into memory in bounded
 * chunks and passes the bytes to Decode. Decode walks the RIFF chunks, requires exactly one fixed
 * format chunk and one exact-length data chunk, and throws rather than return partial audio.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;
using UnityEngine;

namespace RoleplayNPCs;

/// <summary>
/// Unity calls OnDisable before OnDestroy when an enabled object is destroyed, so AudioObjectLost
/// can receive the same GameObject twice.
/// </summary>
internal sealed class NpcSkaldAudioLifetime : MonoBehaviour
{
    private void OnDisable()
    {
        NpcSkaldPresentation.AudioObjectLost(gameObject);
    }

    private void OnDestroy()
    {
        NpcSkaldPresentation.AudioObjectLost(gameObject);
    }
}

// Strict deterministic-format boundary: only the embedded mono 22050 Hz 16-bit PCM
// representation of 90 seconds is accepted. There is no resampling or fallback.
internal sealed class NpcSkaldAudioData
{
    internal const int SampleRate = 22050;
    internal const int Seconds = 90;
    internal const int Frames = SampleRate * Seconds;
    /// <summary>
    /// The PCM payload is 1,984,500 frames times 2 bytes, which is 3,969,000 bytes; the extra 4096
    /// leave room for the RIFF header and other chunks.
    /// </summary>
    internal const int MaximumBytes = Frames * 2 + 4096;
    internal readonly float[] Samples;
    private NpcSkaldAudioData(float[] samples) { Samples = samples; }

    internal static NpcSkaldAudioData Load()
    {
        using (var stream = Assembly.GetExecutingAssembly()
                   .GetManifestResourceStream("RoleplayNPCs.SkaldMusic.wav"))
        {
            if (stream == null)
                throw new IOException("Embedded Skald music is missing");
            using (var memory = new MemoryStream())
            {
                var buffer = new byte[8192];
                int count;
                while ((count = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    // The size is checked before writing, so reading stops as soon as the next
                    // chunk would pass MaximumBytes.
                    if (memory.Length + count > MaximumBytes)
                        throw new FormatException("Skald music exceeds bound");
                    memory.Write(buffer, 0, count);
                }
                return Decode(memory.ToArray());
            }
        }
    }

    internal static NpcSkaldAudioData Decode(byte[] bytes)
    {
        if (bytes == null || bytes.Length < 44 || bytes.Length > MaximumBytes)
            throw new FormatException("Invalid bounded WAV size");
        using (var reader = new BinaryReader(new MemoryStream(bytes)))
        {
            // The RIFF size field counts every byte after its own 8 header bytes, so it must equal
            // the array length minus 8.
            if (Encoding.ASCII.GetString(reader.ReadBytes(4)) != "RIFF" ||
                reader.ReadUInt32() != bytes.Length - 8 ||
                Encoding.ASCII.GetString(reader.ReadBytes(4)) != "WAVE")
                throw new FormatException("Expected complete RIFF/WAVE");
            var format = false;
            var dataOffset = -1;
            while (reader.BaseStream.Position + 8 <= bytes.Length)
            {
                var id = Encoding.ASCII.GetString(reader.ReadBytes(4));
                var size = reader.ReadUInt32();
                var end = reader.BaseStream.Position + size;
                // RIFF pads an odd-sized chunk with one byte, and that byte must also fit in the
                // array.
                if (end > bytes.Length || end + (size & 1) > bytes.Length)
                    throw new FormatException("Truncated WAV chunk");
                if (id == "fmt ")
                {
                    // Fields in order are PCM tag 1, one channel, 22050 Hz, byte rate 44100, block
                    // align 2 and 16 bits. A second fmt chunk also fails.
                    if (format || size != 16 || reader.ReadUInt16() != 1 ||
                        reader.ReadUInt16() != 1 || reader.ReadUInt32() != SampleRate ||
                        reader.ReadUInt32() != SampleRate * 2 || reader.ReadUInt16() != 2 ||
                        reader.ReadUInt16() != 16)
                        throw new FormatException("Expected mono22050Hz16bitPCM");
                    format = true;
                }
                else if (id == "data")
                {
                    if (dataOffset >= 0 || size != Frames * 2)
                        throw new FormatException("Expected one90second PCM payload");
                    dataOffset = (int)reader.BaseStream.Position;
                }
                reader.BaseStream.Position = end + (size & 1);
            }
            // When fewer than 8 bytes are left, the loop ends short of the array end, so those
            // trailing bytes fail here.
            if (!format || dataOffset < 0 || reader.BaseStream.Position != bytes.Length)
                throw new FormatException("Missing/trailing WAV data");
            reader.BaseStream.Position = dataOffset;
            var samples = new float[Frames];
            for (var index = 0; index < samples.Length; index++)
                samples[index] = reader.ReadInt16() / 32768f;
            return new NpcSkaldAudioData(samples);
        }
    }
}
