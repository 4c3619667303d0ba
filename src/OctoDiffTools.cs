using System.Collections.Generic;
using System.IO;
using UnityEngine;

/// <summary>
/// A delta holds the new file as copies of ranges of the old file plus inserted bytes. Both
/// methods report failure by returning false after logging, never by throwing.
/// </summary>
public static class OctoDiffTools
{
    // Delta layout: DeltaMagic, the old file length (long), then commands up to CommandEnd:
    // CommandCopy with offset and length in the old file (long, long), or CommandInsert with a
    // length (int) and the bytes.
    const int DeltaMagic = 0x31544C44; // "DLT1"
    const byte CommandEnd = 0;
    const byte CommandCopy = 1;
    const byte CommandInsert = 2;

    // Old file blocks of this size are indexed; a copy starts wherever a whole block matches.
    const int BlockSize = 512;
    const uint HashMultiplier = 16777619;

    public static bool CreateDeltaFile(string oldFilePath, string newFilePath, string deltaOutputPath)
    {
        try
        {
            byte[] oldData = File.ReadAllBytes(oldFilePath);
            byte[] newData = File.ReadAllBytes(newFilePath);

            // Each old block's hash maps to its first offset; later blocks with the same hash
            // are left out.
            Dictionary<uint, int> blocks = new Dictionary<uint, int>();
            for (int offset = 0; offset + BlockSize <= oldData.Length; offset += BlockSize)
            {
                uint blockHash = HashBlock(oldData, offset);
                if (!blocks.ContainsKey(blockHash))
                {
                    blocks.Add(blockHash, offset);
                }
            }

            // Multiplier to the power BlockSize - 1, to take the leaving byte out of the
            // rolling hash.
            uint outFactor = 1;
            for (int i = 1; i < BlockSize; i++)
            {
                outFactor = unchecked(outFactor * HashMultiplier);
            }

            using (var outputFile = new FileStream(deltaOutputPath, FileMode.Create, FileAccess.Write))
            using (var writer = new BinaryWriter(new BufferedStream(outputFile, 20480)))
            {
                writer.Write(DeltaMagic);
                writer.Write((long)oldData.Length);

                int insertStart = 0;
                int position = 0;
                uint hash = newData.Length >= BlockSize ? HashBlock(newData, 0) : 0;

                while (position + BlockSize <= newData.Length)
                {
                    int oldOffset;
                    if (blocks.TryGetValue(hash, out oldOffset) && BlockEquals(oldData, oldOffset, newData, position))
                    {
                        // Extend the match backward into bytes waiting to be inserted, then
                        // forward as far as both files agree.
                        int start = position;
                        while (start > insertStart && oldOffset > 0 && oldData[oldOffset - 1] == newData[start - 1])
                        {
                            start--;
                            oldOffset--;
                        }

                        int length = position - start + BlockSize;
                        while (oldOffset + length < oldData.Length && start + length < newData.Length && oldData[oldOffset + length] == newData[start + length])
                        {
                            length++;
                        }

                        WriteInsert(writer, newData, insertStart, start - insertStart);
                        writer.Write(CommandCopy);
                        writer.Write((long)oldOffset);
                        writer.Write((long)length);

                        position = start + length;
                        insertStart = position;
                        if (position + BlockSize <= newData.Length)
                        {
                            hash = HashBlock(newData, position);
                        }
                    }
                    else
                    {
                        if (position + BlockSize < newData.Length)
                        {
                            hash = unchecked((hash - newData[position] * outFactor) * HashMultiplier + newData[position + BlockSize]);
                        }
                        position++;
                    }
                }

                WriteInsert(writer, newData, insertStart, newData.Length - insertStart);
                writer.Write(CommandEnd);
            }

            return true;
        }
        catch (System.Exception exception)
        {
            Debug.LogException(exception);
        }

        return false;
    }

    public static bool ApplyDeltaFile(string basisFilePath, string deltaFilePath, string outputFilePath)
    {
        try
        {
            // File.Create overwrites any existing output; on failure a partial output file may
            // stay on disk.
            using (var basisFile = File.OpenRead(basisFilePath))
            using (var reader = new BinaryReader(new BufferedStream(File.OpenRead(deltaFilePath), 20480)))
            using (var outputFile = File.Create(outputFilePath))
            {
                if (reader.ReadInt32() != DeltaMagic)
                {
                    throw new InvalidDataException("Not a delta file: " + deltaFilePath);
                }

                if (reader.ReadInt64() != basisFile.Length)
                {
                    throw new InvalidDataException("The delta was not made from this file: " + basisFilePath);
                }

                byte[] buf = new byte[20480];
                byte command;
                while ((command = reader.ReadByte()) != CommandEnd)
                {
                    if (command == CommandCopy)
                    {
                        basisFile.Seek(reader.ReadInt64(), SeekOrigin.Begin);
                        long remaining = reader.ReadInt64();
                        while (remaining > 0)
                        {
                            int readSize = basisFile.Read(buf, 0, (int)System.Math.Min(buf.Length, remaining));
                            if (readSize == 0)
                            {
                                throw new EndOfStreamException("Copy past the end of: " + basisFilePath);
                            }
                            outputFile.Write(buf, 0, readSize);
                            remaining -= readSize;
                        }
                    }
                    else if (command == CommandInsert)
                    {
                        int length = reader.ReadInt32();
                        byte[] bytes = reader.ReadBytes(length);
                        if (bytes.Length != length)
                        {
                            throw new EndOfStreamException("Insert past the end of: " + deltaFilePath);
                        }
                        outputFile.Write(bytes, 0, length);
                    }
                    else
                    {
                        throw new InvalidDataException("Unknown delta command " + command + " in: " + deltaFilePath);
                    }
                }
            }

            return true;
        }
        catch (System.Exception exception)
        {
            Debug.LogException(exception);
        }

        return false;
    }

    static void WriteInsert(BinaryWriter writer, byte[] data, int offset, int length)
    {
        if (length > 0)
        {
            writer.Write(CommandInsert);
            writer.Write(length);
            writer.Write(data, offset, length);
        }
    }

    static uint HashBlock(byte[] data, int offset)
    {
        uint hash = 0;
        for (int i = 0; i < BlockSize; i++)
        {
            hash = unchecked(hash * HashMultiplier + data[offset + i]);
        }
        return hash;
    }

    static bool BlockEquals(byte[] oldData, int oldOffset, byte[] newData, int newOffset)
    {
        for (int i = 0; i < BlockSize; i++)
        {
            if (oldData[oldOffset + i] != newData[newOffset + i])
            {
                return false;
            }
        }
        return true;
    }
}
