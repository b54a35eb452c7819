using System.Security.Cryptography;
using System.Text;

namespace ZalleTor.Pdf;

/// <summary>Standard security handler (filter /Standard): RC4 and AES, revisions 2 to 6.</summary>
public sealed class StandardSecurity
{
    /// <summary>
    /// Raw entries from the encrypt dictionary and the first trailer /ID string. Empty arrays stand
    /// for absent values.
    /// </summary>
    public byte[] O = [], U = [], OE = [], UE = [], ID0 = [];
    public int R, V, Length, P;
    public bool EncryptMetadata = true;
    public string StreamMethod = "V2", StringMethod = "V2";
    public byte[]? Key { get; private set; }
    public bool IsOwner { get; private set; }
    public string? RecoveredUserPassword { get; private set; }

    /// <summary>
    /// Returns null when there is no /Encrypt dictionary or its filter is not /Standard. Missing
    /// numbers default to V 0, R 2, Length 40 and P -1.
    /// </summary>
    public static StandardSecurity? From(PdfFile file)
    {
        var enc = file.Dict(file.Trailer["Encrypt"]);
        if (enc == null || enc.NameOf("Filter") != "Standard")
        {
            return null;
        }

        var s = new StandardSecurity
        {
            V = (int)(enc.NumOf("V") ?? 0),
            R = (int)(enc.NumOf("R") ?? 2),
            Length = (int)(enc.NumOf("Length") ?? 40),
            P = (int)(long)(file.Num(enc["P"]) ?? -1),
            O = (file.Resolve(enc["O"]) as PdfString)?.Bytes ?? [],
            U = (file.Resolve(enc["U"]) as PdfString)?.Bytes ?? [],
            OE = (file.Resolve(enc["OE"]) as PdfString)?.Bytes ?? [],
            UE = (file.Resolve(enc["UE"]) as PdfString)?.Bytes ?? [],
            EncryptMetadata = (enc["EncryptMetadata"] as PdfBool)?.Value ?? true
        };
        var id = file.Resolve(file.Trailer["ID"]) as PdfArray;
        if (id != null && id.Count > 0 && file.Resolve(id[0]) is PdfString i0)
        {
            s.ID0 = i0.Bytes;
        }

        // Crypt filters exist only from V 4. Below that, both methods stay "V2", which is RC4.
        var cf = s.V >= 4 ? file.Dict(enc["CF"]) : null;
        if (cf != null)
        {
            string method(string key)
            {
                // An absent StmF or StrF means Identity. A named filter that is missing from /CF,
                // or has no CFM, falls back to V2.
                var n = enc.NameOf(key) ?? "Identity";
                return n == "Identity" ? "Identity" : file.Dict(cf[n])?.NameOf("CFM") ?? "V2";
            }

            s.StreamMethod = method("StmF");
            s.StringMethod = method("StrF");
        }
        else if (s.V == 5)
        {
            s.StreamMethod = s.StringMethod = "AESV3";
        }

        // V 4 (crypt filters, AES-128) keys are 128-bit when /Length is absent.
        if (s.V == 4 && !enc.Has("Length"))
        {
            s.Length = 128;
        }

        // V 1 always uses a 40-bit key, whatever /Length says.
        if (s.V == 1)
        {
            s.Length = 40;
        }

        return s;
    }

    public bool Unsupported => R < 2 || R > 6;

    /// <summary>
    /// Sets Key on success. IsOwner tells which password matched. RecoveredUserPassword is set only
    /// when the owner password matched under R 2 to 4.
    /// </summary>
    public bool Authenticate(string password)
    {
        if (R >= 5)
        {
            var pw = Utf8Password(password);
            // R 5 and 6 keep a 32-byte hash, an 8-byte validation salt and an 8-byte key salt in O
            // and U. Shorter values fail every password.
            if (U.Length >= 48 && O.Length >= 48)
            {
                // The owner hash also takes all 48 bytes of U, so the owner check needs U intact.
                if (Hash(pw, O.AsSpan(32, 8), U.AsSpan(0, 48)).AsSpan().SequenceEqual(O.AsSpan(0, 32)))
                {
                    var key = Hash(pw, O.AsSpan(40, 8), U.AsSpan(0, 48));
                    Key = AesNoPad(key, OE);
                    IsOwner = true;
                    return true;
                }

                if (Hash(pw, U.AsSpan(32, 8), ReadOnlySpan<byte>.Empty).AsSpan().SequenceEqual(U.AsSpan(0, 32)))
                {
                    var key = Hash(pw, U.AsSpan(40, 8), ReadOnlySpan<byte>.Empty);
                    Key = AesNoPad(key, UE);
                    IsOwner = false;
                    return true;
                }
            }

            return false;
        }

        // R 2 to 4 passwords are single bytes. Characters outside Latin-1 are replaced by the
        // encoder and cannot match.
        var p = Latin1Password(password);
        // Owner test first.
        var userFromOwner = UserFromOwner(p);
        if (CheckUser(userFromOwner))
        {
            IsOwner = true;
            // The recovered value is the padded user password; trim the trailing padding.
            var len = userFromOwner.Length;
            for (var i = 0; i < userFromOwner.Length; i++)
            {
                // Finds the first position where the rest equals a prefix of Pad. For example,
                // "ab" followed by 30 pad bytes gives a length of 2.
                if (userFromOwner.AsSpan(i).SequenceEqual(Pad.AsSpan(0, userFromOwner.Length - i)))
                {
                    len = i;
                    break;
                }
            }

            RecoveredUserPassword = Encoding.Latin1.GetString(userFromOwner, 0, len);
            return true;
        }

        if (CheckUser(p))
        {
            IsOwner = false;
            return true;
        }

        return false;
    }

    /// <summary>
    /// The key is 5 bytes for R 2. Otherwise it is Length/8, clamped to 5 to 16. For example,
    /// Length 128 gives 16 bytes.
    /// </summary>
    private int KeyBytes => R == 2 ? 5 : Math.Clamp(Length / 8, 5, 16);

    private byte[] ComputeKey(byte[] password)
    {
        using var md5 = MD5.Create();
        var data = new List<byte>();
        data.AddRange(Padded(password));
        data.AddRange(O.Take(32));
        // P is added as 4 little-endian bytes on little-endian hosts, because BitConverter follows
        // the host's byte order.
        data.AddRange(BitConverter.GetBytes(P));
        data.AddRange(ID0);
        if (R >= 4 && !EncryptMetadata)
        {
            data.AddRange(new byte[] { 0xFF, 0xFF, 0xFF, 0xFF });
        }

        var hash = md5.ComputeHash(data.ToArray());
        var n = KeyBytes;
        if (R >= 3)
        {
            for (var i = 0; i < 50; i++)
            {
                // Each of the 50 rounds rehashes only the first n bytes, not the whole 16-byte
                // digest.
                hash = md5.ComputeHash(hash, 0, n);
            }
        }

        return hash.Take(n).ToArray();
    }

    private bool CheckUser(byte[] password)
    {
        var key = ComputeKey(password);
        byte[] encU;
        if (R == 2)
        {
            // R 2 encrypts Pad directly and compares all 32 bytes of U. R 3 and up compare only
            // the first 16, because the rest of U is arbitrary.
            encU = Rc4(key, Pad);
        }
        else
        {
            using var md5 = MD5.Create();
            encU = md5.ComputeHash(Pad.Concat(ID0).ToArray());
            for (var i = 0; i < 20; i++)
            {
                // Pass i uses the key with every byte XORed with i, for i from 0 to 19.
                encU = Rc4(key.Select(b => (byte)(b ^ i)).ToArray(), encU);
            }
        }

        var cmp = R == 2 ? 32 : 16;
        if (U.Length < cmp || !encU.AsSpan(0, cmp).SequenceEqual(U.AsSpan(0, cmp)))
        {
            return false;
        }

        // Key is assigned only on a match, so a failed check leaves an earlier key in place.
        Key = key;
        return true;
    }

    /// <summary>Recover the padded user password from the O value (owner authentication).</summary>
    private byte[] UserFromOwner(byte[] owner)
    {
        using var md5 = MD5.Create();
        var hash = md5.ComputeHash(Padded(owner));
        var n = KeyBytes;
        if (R >= 3)
        {
            for (var i = 0; i < 50; i++)
            {
                // Unlike ComputeKey, this rehashes the full digest each round. The key is
                // truncated only afterwards.
                hash = md5.ComputeHash(hash);
            }
        }

        var key = hash.Take(n).ToArray();
        var dec = O.Take(32).ToArray();
        if (R == 2)
        {
            return Rc4(key, dec);
        }

        // Runs the 20 XOR-keyed RC4 passes in reverse order, 19 down to 0, to undo the encryption.
        for (var i = 19; i >= 0; i--)
        {
            dec = Rc4(key.Select(b => (byte)(b ^ i)).ToArray(), dec);
        }

        return dec;
    }

    /// <summary>
    /// Truncates to 32 bytes, then fills the rest from Pad. An empty password becomes Pad itself.
    /// </summary>
    private static byte[] Padded(byte[] p) => p.Take(32).Concat(Pad).Take(32).ToArray();

    private static byte[] Latin1Password(string s) => Encoding.Latin1.GetBytes(s);

    private static byte[] Utf8Password(string s)
    {
        // The password is normalized to NFKC and cut to 127 bytes. The cut can split a multi-byte
        // UTF-8 character.
        var b = Encoding.UTF8.GetBytes(s.Normalize(NormalizationForm.FormKC));
        return b.Length > 127 ? b[..127] : b;
    }

    /// <summary>Algorithm 2.B (R6) / SHA-256 (R5).</summary>
    private byte[] Hash(byte[] pw, ReadOnlySpan<byte> salt, ReadOnlySpan<byte> udata)
    {
        var k = new byte[pw.Length + salt.Length + udata.Length];
        pw.CopyTo(k, 0);
        salt.CopyTo(k.AsSpan(pw.Length));
        udata.CopyTo(k.AsSpan(pw.Length + salt.Length));
        var K = SHA256.HashData(k);
        if (R == 5)
        {
            return K;
        }

        // Runs at least 64 rounds. After that, it stops once the last byte of e is at most round
        // minus 32.
        for (var round = 1; ; round++)
        {
            var seqLen = pw.Length + K.Length + udata.Length;
            var k1 = new byte[seqLen * 64];
            for (var i = 0; i < 64; i++)
            {
                pw.CopyTo(k1, i * seqLen);
                K.CopyTo(k1, i * seqLen + pw.Length);
                udata.CopyTo(k1.AsSpan(i * seqLen + pw.Length + K.Length));
            }

            using var aes = Aes.Create();
            aes.Key = K[..16];
            var e = aes.EncryptCbc(k1, K.AsSpan(16, 16), PaddingMode.None);
            // The sum of the first 16 bytes, mod 3, chooses the next hash. Because 256 mod 3 is 1,
            // this equals the 128-bit value mod 3.
            var mod = 0;
            for (var i = 0; i < 16; i++)
            {
                mod += e[i];
            }

            K = (mod % 3) switch
            {
                0 => SHA256.HashData(e),
                1 => SHA384.HashData(e),
                _ => SHA512.HashData(e)
            };
            if (round >= 64 && e[^1] <= round - 32)
            {
                break;
            }
        }

        // SHA-384 and SHA-512 results are cut to 32 bytes.
        return K[..32];
    }

    private static byte[] AesNoPad(byte[] key, byte[] data)
    {
        using var aes = Aes.Create();
        aes.Key = key;
        // Decrypts OE or UE with a zero IV and no padding, which yields the 32-byte file key.
        return aes.DecryptCbc(data.Length >= 32 ? data[..32] : data, new byte[16], PaddingMode.None);
    }

    public static byte[] Rc4(byte[] key, byte[] data)
    {
        var s = new byte[256];
        for (var i = 0; i < 256; i++)
        {
            s[i] = (byte)i;
        }

        for (int i = 0, j = 0; i < 256; i++)
        {
            j = (j + s[i] + key[i % key.Length]) & 255;
            (s[i], s[j]) = (s[j], s[i]);
        }

        var outp = new byte[data.Length];
        int m = 0, n = 0;
        for (var k = 0; k < data.Length; k++)
        {
            m = (m + 1) & 255;
            n = (n + s[m]) & 255;
            (s[m], s[n]) = (s[n], s[m]);
            outp[k] = (byte)(data[k] ^ s[(s[m] + s[n]) & 255]);
        }

        return outp;
    }

    private byte[] ObjectKey(int num, int gen, bool aes)
    {
        if (Key == null)
        {
            throw new InvalidOperationException("not authenticated");
        }

        // R 5 and 6 use the file key for every object, with no per-object derivation.
        if (R >= 5)
        {
            return Key;
        }

        // Only the low 3 bytes of the object number and the low 2 bytes of the generation are
        // used.
        var basis = new List<byte>(Key) { (byte)num, (byte)(num >> 8), (byte)(num >> 16), (byte)gen, (byte)(gen >> 8) };
        if (aes)
        {
            // AES object keys add this 4-byte suffix before hashing.
            basis.AddRange("sAlT"u8.ToArray());
        }

        // The key length is the file key length plus 5, capped at 16. For example, a 5-byte key
        // gives a 10-byte object key.
        return MD5.HashData(basis.ToArray()).Take(Math.Min(Key.Length + 5, 16)).ToArray();
    }

    public byte[] Decrypt(byte[] data, int num, int gen, bool isString)
    {
        var m = isString ? StringMethod : StreamMethod;
        if (m == "Identity" || m == "None")
        {
            return data;
        }

        var aes = m is "AESV2" or "AESV3";
        var key = ObjectKey(num, gen, aes);
        if (!aes)
        {
            return Rc4(key, data);
        }

        // Anything under 16 bytes cannot hold the IV and yields empty output.
        if (data.Length < 32 || data.Length % 16 != 0)
        {
            // Truncated/padded ciphertext: best effort, ignore padding
            return data.Length >= 16 ? TryAes(key, data) : [];
        }

        return TryAes(key, data);
    }

    /// <summary>
    /// The first 16 bytes are the IV. If PKCS7 padding fails, it decrypts the whole blocks without
    /// unpadding. If that also fails, it returns an empty array.
    /// </summary>
    private static byte[] TryAes(byte[] key, byte[] data)
    {
        using var aes = Aes.Create();
        aes.Key = key;
        try
        {
            return aes.DecryptCbc(data.AsSpan(16), data.AsSpan(0, 16), PaddingMode.PKCS7);
        }
        catch
        {
            try
            {
                return aes.DecryptCbc(data.AsSpan(16, (data.Length - 16) / 16 * 16), data.AsSpan(0, 16), PaddingMode.None);
            }
            catch
            {
                return [];
            }
        }
    }

    /// <summary>Cumulative permission flags from the /P int (PDF 32000 table 22).</summary>
    public Permissions Permissions => ZalleTor.Pdf.Permissions.FromBits(P);

    public static byte[] DecryptFile(PdfFile file, StandardSecurity sec)
    {
        // Registers stream decryption on the file so reads through it see plain data.
        file.SetDecryptor((raw, n, g) => sec.Decrypt(raw, n, g, false));

        var up = new PdfUpdate(file);
        var encNum = file.Trailer["Encrypt"]?.Ref?.Num;
        foreach (var num in file.ObjectNumbers)
        {
            // The encrypt dictionary itself is never decrypted.
            if (num == encNum)
            {
                continue;
            }

            var obj = file.Get(num);
            if (obj == null)
            {
                continue;
            }

            var gen = file.GenOf(num);
            if (obj is PdfStream s)
            {
                var type = s.Dict.NameOf("Type");
                if (type == "XRef")
                {
                    // Cross-reference streams are never encrypted.
                    continue; // dropped on rewrite
                }

                var dict = (PdfDict)DecryptStrings(s.Dict, sec, num, gen)!;
                // Metadata streams stay plain when EncryptMetadata is false.
                // Streams with a /Crypt filter keep their raw bytes; the filter entry is removed below.
                var noCrypt = type == "Metadata" && !sec.EncryptMetadata;
                var cryptFilter = file.Resolve(s.Dict["Filter"]) is PdfArray fa && fa.Items.Any(i => i.Name == "Crypt");
                // When neither exception applies, the stream bytes are decrypted with the stream
                // method, and dictionary strings with the string method.
                var raw = noCrypt || cryptFilter ? s.Raw : sec.Decrypt(s.Raw, num, gen, false);
                if (cryptFilter && file.Resolve(s.Dict["Filter"]) is PdfArray fa2)
                {
                    var ci = fa2.Items.FindIndex(i => i.Name == "Crypt");
                    var nf = new PdfArray(fa2.Items.Where((_, i) => i != ci));
                    // Removes the Crypt entry and any DecodeParms at the same index, so the
                    // remaining filters still line up with their parameters.
                    dict["Filter"] = nf.Count == 0 ? null : nf.Count == 1 ? nf[0] : nf;
                    if (dict["DecodeParms"] is PdfArray dp && ci < dp.Count)
                    {
                        var nd = new PdfArray(dp.Items.Where((_, i) => i != ci));
                        dict["DecodeParms"] = nd.Count == 0 ? null : nd;
                    }
                }

                up.Set(num, new PdfStream(dict, raw));
            }
            else
            {
                // Objects inside object streams are already plain.
                if (!IsInObjStm(file, num))
                {
                    up.Set(num, DecryptStrings(obj, sec, num, gen));
                }
                else
                {
                    up.Set(num, obj);
                }
            }
        }

        // The copy is written without encryption, using only the objects set in up.
        return up.ToBytes(true);
    }

    /// <summary>
    /// Objects in object streams always have generation 0, so a non-zero generation rules one out
    /// early.
    /// </summary>
    private static bool IsInObjStm(PdfFile file, int num) => file.GenOf(num) == 0 && file.IsCompressedObject(num);

    /// <summary>
    /// Decrypts strings at any depth with the key of the enclosing object. Other values are
    /// returned unchanged.
    /// </summary>
    private static PdfObj? DecryptStrings(PdfObj? o, StandardSecurity sec, int num, int gen)
    {
        return o switch
        {
            PdfString s => new PdfString(sec.Decrypt(s.Bytes, num, gen, true), s.Hex),
            PdfArray a => new PdfArray(a.Items.Select(i => DecryptStrings(i, sec, num, gen))),
            PdfDict d => MapDict(d, v => DecryptStrings(v, sec, num, gen)),
            _ => o
        };
    }

    private static PdfDict MapDict(PdfDict d, Func<PdfObj?, PdfObj?> f)
    {
        var n = new PdfDict();
        foreach (var kv in d.Entries)
        {
            n[kv.Key] = f(kv.Value);
        }

        return n;
    }

    private static readonly byte[] Pad =
    [
        0x28, 0xBF, 0x4E, 0x5E, 0x4E, 0x75, 0x8A, 0x41, 0x64, 0x00, 0x4E, 0x56, 0xFF, 0xFA, 0x01, 0x08,
        0x2E, 0x2E, 0x00, 0xB6, 0xD0, 0x68, 0x3E, 0x80, 0x2F, 0x0C, 0xA9, 0xFE, 0x64, 0x53, 0x69, 0x7A
    ];
}
