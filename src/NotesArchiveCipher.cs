using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

/// <summary>
/// The password-encrypted backup file. After a header with the format mark, a random salt and the
/// PBKDF2 cost, each entry is a record with its name, a fresh IV, the AES-256-CBC cipher and an
/// HMAC-SHA256 over all of it and the entry's position; a closing record with the entry count ends
/// the file, so a cut file or a removed entry is noticed.
/// </summary>
internal sealed class NotesArchiveCipher : IDisposable
{
    private static readonly byte[] Mark = Encoding.ASCII.GetBytes("NotesInbox-backup-1");
    private const int Cost = 600000;
    private const int EntryLimit = 18874368;
    private const byte EntryRecord = 1;
    private const byte ClosingRecord = 2;
    private static readonly Regex EntryName = new Regex(@"\A[a-z0-9-]{1,80}\z");
    private readonly byte[] encryptionKey;
    private readonly byte[] signingKey;
    private int position;

    private NotesArchiveCipher(string password, byte[] salt, int cost)
    {
        byte[] keys;
        using (var derive = new Rfc2898DeriveBytes(password, salt, cost, HashAlgorithmName.SHA256)) keys = derive.GetBytes(64);
        encryptionKey = new byte[32]; signingKey = new byte[32];
        Array.Copy(keys, 0, encryptionKey, 0, 32); Array.Copy(keys, 32, signingKey, 0, 32); Array.Clear(keys, 0, keys.Length);
    }
    /// <summary>
    /// Writing puts a new header with a random salt on the stream; reading takes the header from it.
    /// </summary>
    internal static NotesArchiveCipher Open(Stream stream, string password, bool writing)
    {
        if (writing)
        {
            var salt = new byte[32];
            using (var random = RandomNumberGenerator.Create()) random.GetBytes(salt);
            stream.Write(Mark, 0, Mark.Length); stream.Write(salt, 0, salt.Length); stream.Write(Number(Cost), 0, 4);
            return new NotesArchiveCipher(password, salt, Cost);
        }
        var mark = Take(stream, Mark.Length);
        for (var i = 0; i < Mark.Length; i++) if (mark[i] != Mark[i]) throw new CryptographicException("Dit is geen Notes-back-up.");
        var saved = Take(stream, 32); var cost = Number(Take(stream, 4), 0);
        // The cost is not covered by an HMAC before the keys exist, so only sensible values are
        // derived; any change still fails the first entry's check.
        if (cost < 100000 || cost > 10000000) throw new CryptographicException("Ongeldige back-up.");
        return new NotesArchiveCipher(password, saved, cost);
    }
    internal void Write(Stream stream, string name, byte[] data)
    {
        if (name == null || !EntryName.IsMatch(name)) throw new IOException("Ongeldige naam in de back-up.");
        if (data.Length > EntryLimit) throw new IOException("Een onderdeel van de back-up is te groot.");
        byte[] cipher, iv;
        using (var aes = Aes.Create())
        {
            aes.Key = encryptionKey; aes.GenerateIV(); iv = aes.IV;
            using (var encryptor = aes.CreateEncryptor()) cipher = encryptor.TransformFinalBlock(data, 0, data.Length);
        }
        var nameBytes = Encoding.ASCII.GetBytes(name);
        WriteSigned(stream, Join(new[] { EntryRecord, (byte)nameBytes.Length }, nameBytes, iv, Number(cipher.Length), cipher));
    }
    internal void Finish(Stream stream) { WriteSigned(stream, Join(new[] { ClosingRecord }, Number(position))); }
    private void WriteSigned(Stream stream, byte[] record)
    {
        stream.Write(record, 0, record.Length);
        var mac = Sign(record);
        stream.Write(mac, 0, mac.Length);
    }
    /// <summary>
    /// Hands each entry to found after its HMAC holds, and returns only after the closing record
    /// has confirmed the count; a wrong password, a changed byte or a cut file throws
    /// CryptographicException.
    /// </summary>
    internal void Read(Stream source, Action<string, byte[]> found)
    {
        while (true)
        {
            var kind = Take(source, 1);
            if (kind[0] == ClosingRecord)
            {
                var closing = Join(kind, Take(source, 4));
                Verify(closing, Take(source, 32));
                if (Number(closing, 1) != position - 1 || source.ReadByte() != -1) throw new CryptographicException("De back-up is onvolledig.");
                return;
            }
            if (kind[0] != EntryRecord) throw new CryptographicException("Ongeldige back-up.");
            var nameLength = Take(source, 1);
            var name = Take(source, nameLength[0]); var iv = Take(source, 16); var length = Take(source, 4);
            var cipherLength = Number(length, 0);
            if (cipherLength < 16 || cipherLength % 16 != 0) throw new CryptographicException("Ongeldige back-up.");
            if (cipherLength > EntryLimit + 16) throw new IOException("Een onderdeel van de back-up is te groot.");
            var cipher = Take(source, cipherLength);
            Verify(Join(kind, nameLength, name, iv, length, cipher), Take(source, 32));
            var text = Encoding.ASCII.GetString(name);
            if (!EntryName.IsMatch(text)) throw new IOException("Ongeldige naam in de back-up.");
            byte[] data;
            using (var aes = Aes.Create()) using (var decryptor = aes.CreateDecryptor(encryptionKey, iv)) data = decryptor.TransformFinalBlock(cipher, 0, cipher.Length);
            try { found(text, data); } finally { Array.Clear(data, 0, data.Length); }
        }
    }
    public void Dispose()
    {
        Array.Clear(encryptionKey, 0, encryptionKey.Length); Array.Clear(signingKey, 0, signingKey.Length);
    }
    /// <summary>
    /// The HMAC covers the record and its position, so entries cannot be reordered, dropped or
    /// repeated; the position counts up with each record signed or verified.
    /// </summary>
    private byte[] Sign(byte[] record)
    {
        using (var hmac = new HMACSHA256(signingKey)) return hmac.ComputeHash(Join(Number(position++), record));
    }
    private void Verify(byte[] record, byte[] mac)
    {
        var computed = Sign(record); var difference = 0;
        for (var i = 0; i < computed.Length; i++) difference |= computed[i] ^ mac[i];
        if (difference != 0) throw new CryptographicException("Het wachtwoord of de back-up klopt niet.");
    }
    private static byte[] Take(Stream stream, int count)
    {
        var buffer = new byte[count]; var offset = 0;
        while (offset < count)
        {
            var read = stream.Read(buffer, offset, count - offset);
            if (read == 0) throw new CryptographicException("De back-up is onvolledig.");
            offset += read;
        }
        return buffer;
    }
    private static byte[] Number(int value) { return new[] { (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value }; }
    private static int Number(byte[] data, int offset) { return data[offset] << 24 | data[offset + 1] << 16 | data[offset + 2] << 8 | data[offset + 3]; }
    private static byte[] Join(params byte[][] parts)
    {
        var length = 0; foreach (var part in parts) length += part.Length;
        var result = new byte[length]; var offset = 0;
        foreach (var part in parts) { Buffer.BlockCopy(part, 0, result, offset, part.Length); offset += part.Length; }
        return result;
    }
}
