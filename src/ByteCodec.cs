/*
 * Turns a string into a byte array one character at a time, using a table built once that maps
 * each character of a looked-up sequence to its position in that sequence.
 */
using System;
using System.Collections.Generic;
using System.Linq;

internal static class ByteCodec
{
    static readonly Dictionary<char, byte> CharToByte = StringLookup.yeq(13161).Select((ch, index) => new CharBytePair<char, byte>(ch, (byte)index)).ToDictionary(pair => pair.Char, pair => pair.Value);

    public static byte[] Decode(string text)
    {
        if (text == null)
            return null;

        var result = new byte[text.Length];

        for (int index = ConstantSource.Mix(0); index < result.Length; index += ConstantSource.Mix(1))
        {
            result[index] = DecodeChar(text[index]);
        }

        return result;
    }

    static byte DecodeChar(char ch)
    {
        byte value;
        // Upper-casing first makes letter case irrelevant; a character absent from the table
        // throws instead of yielding a byte.
        if (CharToByte.TryGetValue(char.ToUpper(ch), out value) == false)
            throw new ArgumentException($"Unrecognised character '{ch}'", StringLookup.yeq(13100));

        return value;
    }
}
