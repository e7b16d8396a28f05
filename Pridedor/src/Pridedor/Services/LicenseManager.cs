/*
 * Validates 16-character license keys by reading the cleaned text as an 80-bit base-32 number and
 * splitting it into a 20-bit HMAC-SHA256 tag and two 30-bit fields. Only when the tag matches are
 * the NIP and the month count taken from those fields.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Numerics;
using System.Text.RegularExpressions;

namespace Pridedor.Services;

public class LicenseManager
{
    /// <summary>
    /// Base-32 alphabet: a character's index is its 5-bit digit value, so 16 characters carry 80
    /// bits.
    /// </summary>
    private const string Charset = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
    private readonly string _secretKey;

    public LicenseManager(string secretKey)
    {
        _secretKey = secretKey;
    }

    public bool TryValidate(string licenseKey, out long nip, out int monthsValid)
    {
        nip = 0;
        monthsValid = 0;

        // 1. Sprzątanie tekstu
        var cleanInput = Regex.Replace(licenseKey.ToUpper(), "[^A-Z2-9]", "");
        if (cleanInput.Length != 16) return false;

        try
        {
            // 2. Dekodowanie Base32
            BigInteger totalValue = Decode(cleanInput);

            // 3. Rozbijanie bitowe (Bit-Unpacking)
            // Checksum: najniższe 20 bitów
            int receivedChecksum = (int)(totalValue & 0xFFFFF);

            // Dane: reszta bitów
            BigInteger shiftedValue = totalValue >> 20;

            // Rest1: 30 bitów
            int p2 = (int)(shiftedValue & 0x3FFFFFFF);

            // Rest2: pozostałe bity
            int p1 = (int)(shiftedValue >> 30);

            // 4. Weryfikacja podpisu (HMAC)
            int calculatedChecksum = CalculateChecksum(p1, p2);
            // The 20-bit tag covers both fields, so changing p1 or p2 makes the key fail here.
            if (calculatedChecksum != receivedChecksum) return false;

            // 5. Odkodowanie wartości logicznych
            // w p2: 8 bitów miesięcy od bitu 18
            monthsValid = (p2 >> 18) & 0xFF; 

            // Składanie NIP: Rest2 + bity p2 od przesunięcia 26
            int nipEnd = p2 >> 26;
            // The parts are joined as decimal text, not added: p1 = 123456789 and nipEnd = 5 give
            // 1234567895, and nipEnd has only 4 bits (0–15).
            nip = long.Parse(p1.ToString() + nipEnd.ToString());

            return true;
        }
        catch { return false; }
    }

    private int CalculateChecksum(int p1, int p2)
    {
        using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(_secretKey)))
        {
            byte[] buffer = new byte[8];
            // The bytes follow BitConverter's platform byte order, with p1 in bytes 0–3 and p2 in
            // bytes 4–7, and whatever issues keys must pack them the same way.
            Buffer.BlockCopy(BitConverter.GetBytes(p1), 0, buffer, 0, 4);
            Buffer.BlockCopy(BitConverter.GetBytes(p2), 0, buffer, 4, 4);
            byte[] hash = hmac.ComputeHash(buffer);
            return BitConverter.ToInt32(hash, 0) & 0xFFFFF; // 20 bitów
        }
    }

    private BigInteger Decode(string input)
    {
        BigInteger value = 0;
        // Walking from the end makes the first character the least significant digit, so "AB"
        // gives 1*32 + 0 = 32.
        for (int i = input.Length - 1; i >= 0; i--)
        {
            value = value * 32 + Charset.IndexOf(input[i]);
        }
        return value;
    }
}
